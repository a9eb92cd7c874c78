using System.Text.Json;
using System.Text.Json.Serialization;
using Melreren.Creator.Api.Dtos;
using Melreren.Creator.Domain;
using Melreren.Enemies;

namespace Melreren.Creator.Mapping;

/// <summary>
/// EnemyDocument &lt;-&gt; API items: an archetype id with its tuning, checked against the
/// document's own ranges when an item is materialized.
/// </summary>
public static class EnemyApiMapper
{
    private static readonly JsonSerializerOptions Wire = new()
    {
        PropertyNamingPolicy = null,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = false,
    };

    /// <summary>The wire shape of an enemy's definition body, read and written alike.</summary>
    private sealed class EnemyBodyDto
    {
        [JsonPropertyName("name")] public string Name { get; set; } = "";
        [JsonPropertyName("description")] public string? Description { get; set; }
        [JsonPropertyName("schemaVersion")] public int SchemaVersion { get; set; }
        [JsonPropertyName("archetypeId")] public string ArchetypeId { get; set; } = "";
        [JsonPropertyName("sizeClass")] public string SizeClass { get; set; } = "";
        [JsonPropertyName("hpScale")] public float HpScale { get; set; }
        [JsonPropertyName("speedScale")] public float SpeedScale { get; set; }
        [JsonPropertyName("essenceValue")] public int EssenceValue { get; set; }
    }

    public static string CanonicalBodyJson(EnemyDocument doc) => JsonSerializer.Serialize(new EnemyBodyDto
    {
        Name = doc.Name,
        Description = doc.Description.Length > 0 ? doc.Description : null,
        SchemaVersion = doc.SchemaVersion,
        ArchetypeId = doc.ArchetypeId,
        SizeClass = doc.SizeClass.ToString(),
        HpScale = doc.HpScale,
        SpeedScale = doc.SpeedScale,
        EssenceValue = doc.EssenceValue,
    }, Wire);

    /// <summary>The body as a JsonElement, ready to set as a mutation's definition.</summary>
    public static JsonElement BodyElement(EnemyDocument doc) =>
        JsonSerializer.Deserialize<JsonElement>(CanonicalBodyJson(doc));

    /// <summary>Whether tuning lies in EnemyDocument's ranges; encounter placements share the check.</summary>
    internal static bool TuningInRange(float hpScale, float speedScale, int essenceValue) =>
        hpScale >= EnemyDocument.MinHpScale && hpScale <= EnemyDocument.MaxHpScale
        && speedScale >= EnemyDocument.MinSpeedScale && speedScale <= EnemyDocument.MaxSpeedScale
        && essenceValue >= EnemyDocument.MinEssenceValue && essenceValue <= EnemyDocument.MaxEssenceValue;

    /// <summary>Materializes an API item as an enemy, rejecting unknown archetypes and tuning
    /// outside the document's ranges.</summary>
    public static (EnemyDocument? doc, string? error) TryMaterialize(ContentItemDto item)
    {
        var version = item.CurrentVersion;
        if (version is null || version.Definition.ValueKind != JsonValueKind.Object)
            return (null, "That content has no readable definition.");

        EnemyBodyDto definition;
        try
        {
            definition = JsonSerializer.Deserialize<EnemyBodyDto>(version.Definition, Wire)
                ?? throw new JsonException("empty definition");
        }
        catch (JsonException)
        {
            return (null, "That content's definition is malformed.");
        }

        if (EnemyArchetypes.TryGet(definition.ArchetypeId) is null)
            return (null, $"This game does not know the enemy type '{definition.ArchetypeId}'.");
        if (!Enum.TryParse(definition.SizeClass, out SludgeEnemy.SizeClass size))
            return (null, $"This game does not know the size '{definition.SizeClass}'.");
        if (!TuningInRange(definition.HpScale, definition.SpeedScale, definition.EssenceValue))
            return (null, "That enemy's tuning is outside the supported range.");

        var doc = new EnemyDocument
        {
            Id = item.Id,
            Name = item.Name,
            Description = item.Description ?? "",
            SchemaVersion = version.SchemaVersion,
            CreatedUtc = item.CreatedAt,
            ModifiedUtc = item.UpdatedAt,
            ArchetypeId = definition.ArchetypeId,
            SizeClass = size,
            HpScale = definition.HpScale,
            SpeedScale = definition.SpeedScale,
            EssenceValue = definition.EssenceValue,
        };
        return (doc, null);
    }
}
