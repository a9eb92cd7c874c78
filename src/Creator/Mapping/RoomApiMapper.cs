/*
 * Turns a RoomDocument into the compact JSON body sent to the API, and turns an API item back into
 * a RoomDocument after validating it. ToBody copies the document into the private wire classes
 * below: an empty description becomes null and is dropped, each drain's accepted ids go into a new
 * list, and the Cells array is assigned as-is. CanonicalBodyJson serializes that with Wire, and
 * BodyElement parses the string back into a JsonElement. TryMaterialize reads the current
 * version's definition into RoomDefinitionDto, runs its checks in a fixed order and returns the
 * first failure as a message with a null document, or a document with a null error. Id, name,
 * description and timestamps come from the item itself, not from the definition's fields.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Melreren.Creator.Api.Dtos;
using Melreren.Creator.Domain;
using Melreren.Creator.Materials;
using Melreren.Liquids;

namespace Melreren.Creator.Mapping;

/// <summary>
/// RoomDocument &lt;-&gt; API items, with the authored body's wire shape and the
/// validation boundary applied when an item is materialized.
/// </summary>
public static class RoomApiMapper
{
    /// <summary>
    /// Upper bounds for TryMaterialize's size check, with 1 as the lower bound, so a valid grid has
    /// at most 256 * 128 = 32768 cells and Columns * Rows cannot overflow once the check passes.
    /// </summary>
    public const int MaxColumns = 256;
    public const int MaxRows = 128;

    // Wire options: property names come from the attributes, nulls are dropped, compact output.
    private static readonly JsonSerializerOptions Wire = new()
    {
        PropertyNamingPolicy = null,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = false,
    };

    /// <summary>
    /// The wire shape of a room's definition body. One serializer (Wire) shapes
    /// every room body, and only nulls (an empty description, a missing trigger)
    /// are dropped on write; empty collections and false flags are written as-is.
    /// The definition's trailing lists carry the room's liquid hazards.
    /// </summary>
    private sealed class RoomBodyDto
    {
        [JsonPropertyName("name")]
        public string Name { get; set; } = "";

        /// <summary>
        /// Written only when the document's description is non-empty, because ToBody maps "" to
        /// null and Wire drops nulls.
        /// </summary>
        [JsonPropertyName("description")]
        public string? Description { get; set; }

        [JsonPropertyName("schemaVersion")]
        public int SchemaVersion { get; set; }

        [JsonPropertyName("columns")]
        public int Columns { get; set; }

        [JsonPropertyName("rows")]
        public int Rows { get; set; }

        [JsonPropertyName("spawnX")]
        public float SpawnX { get; set; }

        [JsonPropertyName("spawnY")]
        public float SpawnY { get; set; }

        /// <summary>
        /// Null entries are empty cells. WhenWritingNull applies to properties and not to array
        /// elements, so they are still written as JSON null and the array length stays Columns *
        /// Rows.
        /// </summary>
        [JsonPropertyName("cells")]
        public string?[] Cells { get; set; } = System.Array.Empty<string?>();

        [JsonPropertyName("liquidRegions")]
        public List<LiquidRegionBodyDto> LiquidRegions { get; set; } = new();

        [JsonPropertyName("liquidSources")]
        public List<LiquidSourceBodyDto> LiquidSources { get; set; } = new();

        [JsonPropertyName("liquidDrains")]
        public List<LiquidDrainBodyDto> LiquidDrains { get; set; } = new();

        [JsonPropertyName("liquidCurrents")]
        public List<LiquidCurrentBodyDto> LiquidCurrents { get; set; } = new();
    }

    /// <summary>A liquid region's wire data (Melreren.Liquids.LiquidRegionData).</summary>
    private sealed class LiquidRegionBodyDto
    {
        [JsonPropertyName("x")]
        public int X { get; set; }

        [JsonPropertyName("y")]
        public int Y { get; set; }

        [JsonPropertyName("width")]
        public int Width { get; set; }

        [JsonPropertyName("height")]
        public int Height { get; set; }

        [JsonPropertyName("liquidId")]
        public string LiquidId { get; set; } = "";

        [JsonPropertyName("fill")]
        public float Fill { get; set; }
    }

    /// <summary>A liquid source's wire data (Melreren.Liquids.LiquidSourceData):
    /// direction, rate and pressure, infinite flag, volume cap, enabled state and
    /// the trigger's id, which is dropped when null.</summary>
    private sealed class LiquidSourceBodyDto
    {
        [JsonPropertyName("id")]
        public string Id { get; set; } = "";

        [JsonPropertyName("liquidId")]
        public string LiquidId { get; set; } = "";

        [JsonPropertyName("cellX")]
        public int CellX { get; set; }

        [JsonPropertyName("cellY")]
        public int CellY { get; set; }

        [JsonPropertyName("directionX")]
        public float DirectionX { get; set; }

        [JsonPropertyName("directionY")]
        public float DirectionY { get; set; }

        [JsonPropertyName("emissionRate")]
        public float EmissionRate { get; set; }

        [JsonPropertyName("pressure")]
        public float Pressure { get; set; }

        [JsonPropertyName("infinite")]
        public bool Infinite { get; set; }

        [JsonPropertyName("maxVolume")]
        public float MaxVolume { get; set; }

        [JsonPropertyName("startEnabled")]
        public bool StartEnabled { get; set; }

        /// <summary>
        /// Dropped from the output when null, like Description; every other field of a source is
        /// always written.
        /// </summary>
        [JsonPropertyName("triggerId")]
        public string? TriggerId { get; set; }
    }

    /// <summary>A liquid drain's wire data (Melreren.Liquids.LiquidDrainData): rect,
    /// the accepted-liquid ids (a copy per call), the drain rate, the enabled
    /// state and the trigger's id, which is dropped when null.</summary>
    private sealed class LiquidDrainBodyDto
    {
        [JsonPropertyName("id")]
        public string Id { get; set; } = "";

        [JsonPropertyName("x")]
        public int X { get; set; }

        [JsonPropertyName("y")]
        public int Y { get; set; }

        [JsonPropertyName("width")]
        public int Width { get; set; }

        [JsonPropertyName("height")]
        public int Height { get; set; }

        /// <summary>
        /// ToBody fills this with a new list, so the body does not share the document's list.
        /// </summary>
        [JsonPropertyName("acceptedLiquidIds")]
        public List<string> AcceptedLiquidIds { get; set; } = new();

        [JsonPropertyName("drainRate")]
        public float DrainRate { get; set; }

        [JsonPropertyName("startEnabled")]
        public bool StartEnabled { get; set; }

        [JsonPropertyName("triggerId")]
        public string? TriggerId { get; set; }
    }

    /// <summary>A liquid current's wire data (Melreren.Liquids.LiquidCurrentData):
    /// rect, direction, strength and affect flags.</summary>
    private sealed class LiquidCurrentBodyDto
    {
        [JsonPropertyName("id")]
        public string Id { get; set; } = "";

        [JsonPropertyName("x")]
        public int X { get; set; }

        [JsonPropertyName("y")]
        public int Y { get; set; }

        [JsonPropertyName("width")]
        public int Width { get; set; }

        [JsonPropertyName("height")]
        public int Height { get; set; }

        [JsonPropertyName("directionX")]
        public float DirectionX { get; set; }

        [JsonPropertyName("directionY")]
        public float DirectionY { get; set; }

        [JsonPropertyName("strength")]
        public float Strength { get; set; }

        [JsonPropertyName("affectLiquid")]
        public bool AffectLiquid { get; set; }

        [JsonPropertyName("affectPlayer")]
        public bool AffectPlayer { get; set; }

        [JsonPropertyName("affectEnemies")]
        public bool AffectEnemies { get; set; }
    }

    /// <summary>The authored body's wire shape -- the same one every
    /// room body serializes to (see <see cref="RoomBodyDto"/>).</summary>
    private static RoomBodyDto ToBody(RoomDocument doc) => new()
    {
        Name = doc.Name,
        Description = doc.Description.Length > 0 ? doc.Description : null,
        SchemaVersion = doc.SchemaVersion,
        Columns = doc.Columns,
        Rows = doc.Rows,
        SpawnX = doc.SpawnX,
        SpawnY = doc.SpawnY,
        Cells = doc.Cells,
        LiquidRegions = doc.LiquidRegions.Select(r => new LiquidRegionBodyDto
        {
            X = r.X,
            Y = r.Y,
            Width = r.Width,
            Height = r.Height,
            LiquidId = r.LiquidId,
            Fill = r.Fill,
        }).ToList(),
        LiquidSources = doc.LiquidSources.Select(s => new LiquidSourceBodyDto
        {
            Id = s.Id,
            LiquidId = s.LiquidId,
            CellX = s.CellX,
            CellY = s.CellY,
            DirectionX = s.DirectionX,
            DirectionY = s.DirectionY,
            EmissionRate = s.EmissionRate,
            Pressure = s.Pressure,
            Infinite = s.Infinite,
            MaxVolume = s.MaxVolume,
            StartEnabled = s.StartEnabled,
            TriggerId = s.TriggerId,
        }).ToList(),
        LiquidDrains = doc.LiquidDrains.Select(d => new LiquidDrainBodyDto
        {
            Id = d.Id,
            X = d.X,
            Y = d.Y,
            Width = d.Width,
            Height = d.Height,
            DrainRate = d.DrainRate,
            AcceptedLiquidIds = new List<string>(d.AcceptedLiquidIds),
            StartEnabled = d.StartEnabled,
            TriggerId = d.TriggerId,
        }).ToList(),
        LiquidCurrents = doc.LiquidCurrents.Select(c => new LiquidCurrentBodyDto
        {
            Id = c.Id,
            X = c.X,
            Y = c.Y,
            Width = c.Width,
            Height = c.Height,
            DirectionX = c.DirectionX,
            DirectionY = c.DirectionY,
            Strength = c.Strength,
            AffectLiquid = c.AffectLiquid,
            AffectPlayer = c.AffectPlayer,
            AffectEnemies = c.AffectEnemies,
        }).ToList(),
    };

    /// <summary>
    /// Canonical serialization of the authored body.
    /// </summary>
    public static string CanonicalBodyJson(RoomDocument doc) =>
        JsonSerializer.Serialize(ToBody(doc), Wire);

    /// <summary>The body as a JsonElement, ready to set as a mutation's definition.</summary>
    public static JsonElement BodyElement(RoomDocument doc) =>
        JsonSerializer.Deserialize<JsonElement>(CanonicalBodyJson(doc))!;

    /// <summary>
    /// Materializes an API item as a room: deserializes the current version's
    /// definition object and runs the bounds (1..256 x 1..128,
    /// cells == Columns * Rows), the material check -- every non-empty cell
    /// must be a material this game knows -- and the liquid hazard checks.
    /// </summary>
    public static (RoomDocument? doc, string? error) TryMaterialize(ContentItemDto item)
    {
        // The definition of the current version is the only one read; no other versions of the
        // item are looked at.
        var version = item.CurrentVersion;
        // A missing version and a non-object definition (array, string, null) get the same
        // message, before any deserialization is tried.
        if (version is null || version.Definition.ValueKind != JsonValueKind.Object)
            return (null, "That content has no readable definition.");

        RoomDefinitionDto definition;
        try
        {
            // The definition is already known to be an object, so a null result is not expected.
            // The throw sends that case into the same catch, so every deserialize failure gives
            // one message.
            definition = JsonSerializer.Deserialize<RoomDefinitionDto>(version.Definition, Wire)
                ?? throw new JsonException("empty definition");
        }
        catch (JsonException)
        {
            return (null, "That content's definition is malformed.");
        }

        // Both dimensions are checked before Cells, so the product in the grid check uses values
        // of at most 256 and 128. For example, a 300x10 room is rejected here with "(300x10)" in
        // the message.
        if (definition.Columns < 1 || definition.Columns > MaxColumns
            || definition.Rows < 1 || definition.Rows > MaxRows)
        {
            return (null, $"This room is outside the supported size range "
                + $"({definition.Columns}x{definition.Rows}).");
        }

        // A 4x3 room needs exactly 12 entries. A missing cells array is rejected the same way as a
        // wrong length.
        if (definition.Cells is null || definition.Cells.Length != definition.Columns * definition.Rows)
            return (null, "That room's cell grid does not match its dimensions.");

        foreach (var cell in definition.Cells)
        {
            // Null cells are empty and skipped. Every other cell must resolve through
            // CreatorMaterials, and the first unknown id is named in the error.
            if (cell is not null && CreatorMaterials.TryGet(cell) is null)
                return (null, $"This game does not know the material '{cell}'.");
        }

        // Only negative spawn coordinates are rejected here; the spawn is not compared against
        // Columns or Rows.
        if (definition.SpawnX < 0f || definition.SpawnY < 0f)
            return (null, "That room has a spawn point outside its bounds.");

        // Each trailing hazard list must fit the grid and carry known liquids;
        // the first entry that does not rejects the whole room.
        var liquidRegions = new List<LiquidRegionData>();
        // A missing list is treated as empty, so bodies without hazard lists still materialize
        // with empty lists.
        foreach (var r in definition.LiquidRegions ?? new List<LiquidRegionDefinitionDto>())
        {
            // The liquid id is checked before the rectangle, so a region with both an unknown
            // liquid and bad bounds reports the liquid.
            if (LiquidCatalog.TryGet(r.LiquidId) is null)
                return (null, $"This game does not know the liquid '{r.LiquidId}'.");
            // The rectangle must lie fully inside the grid. With 10 columns, X = 7 and Width = 3
            // ends at 10 and passes, while Width = 4 ends at 11 and fails.
            if (r.Width < 1 || r.Height < 1 || r.X < 0 || r.Y < 0
                || r.X + r.Width > definition.Columns || r.Y + r.Height > definition.Rows)
            {
                return (null, "That room has a liquid region outside its grid.");
            }
            // Accepted entries are copied into LiquidRegionData field by field, with Fill passed
            // through unchanged.
            liquidRegions.Add(new LiquidRegionData
            {
                X = r.X, Y = r.Y, Width = r.Width, Height = r.Height,
                LiquidId = r.LiquidId, Fill = r.Fill,
            });
        }

        var liquidSources = new List<LiquidSourceData>();
        // A missing list is read as empty, the same as for regions.
        foreach (var s in definition.LiquidSources ?? new List<LiquidSourceDefinitionDto>())
        {
            // As with regions, the liquid is checked first, before the cell position.
            if (LiquidCatalog.TryGet(s.LiquidId) is null)
                return (null, $"This game does not know the liquid '{s.LiquidId}'.");
            // A source sits on one cell, so its coordinates must be valid indices: 0..Columns-1
            // and 0..Rows-1. On a 10-column grid, CellX = 10 is rejected.
            if (s.CellX < 0 || s.CellY < 0 || s.CellX >= definition.Columns || s.CellY >= definition.Rows)
                return (null, "That room has a liquid source outside its grid.");
            // Direction, rate, pressure, volume and the trigger id are copied without further
            // checks.
            liquidSources.Add(new LiquidSourceData
            {
                Id = s.Id, LiquidId = s.LiquidId, CellX = s.CellX, CellY = s.CellY,
                DirectionX = s.DirectionX, DirectionY = s.DirectionY, EmissionRate = s.EmissionRate,
                Pressure = s.Pressure, Infinite = s.Infinite, MaxVolume = s.MaxVolume,
                StartEnabled = s.StartEnabled, TriggerId = s.TriggerId,
            });
        }

        var liquidDrains = new List<LiquidDrainData>();
        // A missing list is read as empty.
        foreach (var d in definition.LiquidDrains ?? new List<LiquidDrainDefinitionDto>())
        {
            // For drains the rectangle is checked before the liquid ids, the reverse of the order
            // used for regions and sources, so bad bounds are reported first.
            if (d.Width < 1 || d.Height < 1 || d.X < 0 || d.Y < 0
                || d.X + d.Width > definition.Columns || d.Y + d.Height > definition.Rows)
            {
                return (null, "That room has a liquid drain outside its grid.");
            }
            // A missing accepted list counts as empty, so it passes with no ids to check. Each
            // present id must be known to LiquidCatalog.
            foreach (var id in d.AcceptedLiquidIds ?? new List<string>())
            {
                if (LiquidCatalog.TryGet(id) is null)
                    return (null, $"This game does not know the liquid '{id}'.");
            }
            // The accepted ids are copied into a new list, with a missing list becoming an empty
            // one, so the result does not share the deserialized list.
            liquidDrains.Add(new LiquidDrainData
            {
                Id = d.Id, X = d.X, Y = d.Y, Width = d.Width, Height = d.Height,
                DrainRate = d.DrainRate,
                AcceptedLiquidIds = new List<string>(d.AcceptedLiquidIds ?? new List<string>()),
                StartEnabled = d.StartEnabled, TriggerId = d.TriggerId,
            });
        }

        var liquidCurrents = new List<LiquidCurrentData>();
        // A missing list is read as empty. Currents carry no liquid id, so only their rectangle is
        // checked.
        foreach (var c in definition.LiquidCurrents ?? new List<LiquidCurrentDefinitionDto>())
        {
            // The same grid-fit rule as regions and drains: width and height of at least 1, origin
            // at 0 or more, and the far edges no farther than Columns and Rows.
            if (c.Width < 1 || c.Height < 1 || c.X < 0 || c.Y < 0
                || c.X + c.Width > definition.Columns || c.Y + c.Height > definition.Rows)
            {
                return (null, "That room has a liquid current outside its grid.");
            }
            // Direction, strength and the three affect flags are copied without checks.
            liquidCurrents.Add(new LiquidCurrentData
            {
                Id = c.Id, X = c.X, Y = c.Y, Width = c.Width, Height = c.Height,
                DirectionX = c.DirectionX, DirectionY = c.DirectionY, Strength = c.Strength,
                AffectLiquid = c.AffectLiquid, AffectPlayer = c.AffectPlayer, AffectEnemies = c.AffectEnemies,
            });
        }

        // Built only after every check has passed. Cells is the array that was deserialized, and
        // the four hazard lists are the ones just validated.
        var doc = new RoomDocument
        {
            Id = item.Id,
            Name = item.Name,
            Description = item.Description ?? "",
            SchemaVersion = version.SchemaVersion,
            CreatedUtc = item.CreatedAt,
            ModifiedUtc = item.UpdatedAt,
            Columns = definition.Columns,
            Rows = definition.Rows,
            SpawnX = definition.SpawnX,
            SpawnY = definition.SpawnY,
            Cells = definition.Cells,
            LiquidRegions = liquidRegions,
            LiquidSources = liquidSources,
            LiquidDrains = liquidDrains,
            LiquidCurrents = liquidCurrents,
        };
        // A successful result always has a null error, and every failure path above returns a null
        // document with a message.
        return (doc, null);
    }
}
