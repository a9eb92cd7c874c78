using System.Text.Json;
using System.Text.Json.Serialization;
using Melreren.Creator.Api.Dtos;
using Melreren.Creator.Domain;
using Melreren.Enemies;

namespace Melreren.Creator.Mapping;

/// <summary>
/// EncounterDocument &lt;-&gt; API items. The room is referenced by its remote id: the caller
/// resolves it on publish, and a materialized encounter's RoomId is that remote id.
/// </summary>
public static class EncounterApiMapper
{
    /// <summary>An encounter may place at most this many enemies.</summary>
    public const int MaxPlacements = 64;

    private static readonly JsonSerializerOptions Wire = new()
    {
        PropertyNamingPolicy = null,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = false,
    };

    private sealed class EncounterBodyDto
    {
        [JsonPropertyName("name")] public string Name { get; set; } = "";
        [JsonPropertyName("description")] public string? Description { get; set; }
        [JsonPropertyName("schemaVersion")] public int SchemaVersion { get; set; }
        [JsonPropertyName("roomId")] public string RoomId { get; set; } = "";
        [JsonPropertyName("placements")] public List<PlacementBodyDto>? Placements { get; set; }
        [JsonPropertyName("actions")] public List<ActionBodyDto>? Actions { get; set; }
    }

    private sealed class PlacementBodyDto
    {
        [JsonPropertyName("archetypeId")] public string ArchetypeId { get; set; } = "";
        [JsonPropertyName("sizeClass")] public string SizeClass { get; set; } = "";
        [JsonPropertyName("hpScale")] public float HpScale { get; set; }
        [JsonPropertyName("speedScale")] public float SpeedScale { get; set; }
        [JsonPropertyName("essenceValue")] public int EssenceValue { get; set; }
        [JsonPropertyName("x")] public float X { get; set; }
        [JsonPropertyName("y")] public float Y { get; set; }
    }

    private sealed class ActionBodyDto
    {
        [JsonPropertyName("time")] public float Time { get; set; }
        [JsonPropertyName("actionId")] public string ActionId { get; set; } = "";
        [JsonPropertyName("targetId")] public string TargetId { get; set; } = "";
        [JsonPropertyName("value")] public float Value { get; set; }
    }

    public static string CanonicalBodyJson(EncounterDocument doc, Guid remoteRoomId) => JsonSerializer.Serialize(new EncounterBodyDto
    {
        Name = doc.Name,
        Description = doc.Description.Length > 0 ? doc.Description : null,
        SchemaVersion = doc.SchemaVersion,
        RoomId = remoteRoomId.ToString(),
        Placements = doc.Placements.Select(p => new PlacementBodyDto
        {
            ArchetypeId = p.ArchetypeId, SizeClass = p.SizeClass.ToString(), HpScale = p.HpScale,
            SpeedScale = p.SpeedScale, EssenceValue = p.EssenceValue, X = p.X, Y = p.Y,
        }).ToList(),
        Actions = doc.Actions.Select(a => new ActionBodyDto
        {
            Time = a.Time, ActionId = a.ActionId, TargetId = a.TargetId, Value = a.Value,
        }).ToList(),
    }, Wire);

    /// <summary>The body as a JsonElement, ready to set as a mutation's definition.</summary>
    public static JsonElement BodyElement(EncounterDocument doc, Guid remoteRoomId) =>
        JsonSerializer.Deserialize<JsonElement>(CanonicalBodyJson(doc, remoteRoomId));

    /// <summary>Materializes an API item as an encounter: the room id must parse, and every
    /// placement must name a known archetype with tuning in range.</summary>
    public static (EncounterDocument? doc, string? error) TryMaterialize(ContentItemDto item)
    {
        var version = item.CurrentVersion;
        if (version is null || version.Definition.ValueKind != JsonValueKind.Object)
            return (null, "That content has no readable definition.");

        EncounterBodyDto definition;
        try
        {
            definition = JsonSerializer.Deserialize<EncounterBodyDto>(version.Definition, Wire)
                ?? throw new JsonException("empty definition");
        }
        catch (JsonException)
        {
            return (null, "That content's definition is malformed.");
        }

        if (!Guid.TryParse(definition.RoomId, out var roomId))
            return (null, "That encounter references a room this game cannot find.");
        var placements = definition.Placements ?? new List<PlacementBodyDto>();
        if (placements.Count > MaxPlacements)
            return (null, $"That encounter places too many enemies ({placements.Count}).");

        var doc = new EncounterDocument
        {
            Id = item.Id,
            Name = item.Name,
            Description = item.Description ?? "",
            SchemaVersion = version.SchemaVersion,
            CreatedUtc = item.CreatedAt,
            ModifiedUtc = item.UpdatedAt,
            RoomId = roomId,
        };
        foreach (var p in placements)
        {
            if (EnemyArchetypes.TryGet(p.ArchetypeId) is null)
                return (null, $"This game does not know the enemy type '{p.ArchetypeId}'.");
            if (!Enum.TryParse(p.SizeClass, out SludgeEnemy.SizeClass size))
                return (null, $"This game does not know the size '{p.SizeClass}'.");
            if (!EnemyApiMapper.TuningInRange(p.HpScale, p.SpeedScale, p.EssenceValue))
                return (null, "That encounter has an enemy tuned outside the supported range.");
            doc.Placements.Add(new EnemyPlacement
            {
                ArchetypeId = p.ArchetypeId, SizeClass = size, HpScale = p.HpScale,
                SpeedScale = p.SpeedScale, EssenceValue = p.EssenceValue, X = p.X, Y = p.Y,
            });
        }
        foreach (var a in definition.Actions ?? new List<ActionBodyDto>())
            doc.Actions.Add(new EncounterActionData { Time = a.Time, ActionId = a.ActionId, TargetId = a.TargetId, Value = a.Value });
        return (doc, null);
    }
}
