using System.Text.Json;
using System.Text.Json.Serialization;
using Melreren.Creator.Api.Dtos;
using Melreren.Creator.Domain;

namespace Melreren.Creator.Mapping;

/// <summary>
/// RunDocument &lt;-&gt; API items. Stages are referenced by ID: the run
/// definition's stageIds is a plain array of Guid strings.
/// </summary>
public static class RunApiMapper
{
    /// <summary>
    /// A run may list at most this many stage ids; a longer list is rejected on load.
    /// </summary>
    public const int MaxStages = 32;

    // Wire options: property names come from the attributes, nulls are dropped, compact output.
    private static readonly JsonSerializerOptions Wire = new()
    {
        PropertyNamingPolicy = null,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = false,
    };

    /// <summary>
    /// The wire shape of a run's definition body: stageIds' remote Guids are
    /// passed in resolved (see <see cref="CanonicalBodyJson"/>) and written as
    /// a plain array of Guid strings.
    /// </summary>
    private sealed class RunBodyDto
    {
        [JsonPropertyName("name")]
        public string Name { get; set; } = "";

        [JsonPropertyName("description")]
        public string? Description { get; set; }

        [JsonPropertyName("schemaVersion")]
        public int SchemaVersion { get; set; }

        [JsonPropertyName("stageIds")]
        public List<string> StageIds { get; set; } = new();
    }

    /// <summary>
    /// Stage ids are written from the caller's list, not from the document, so the caller decides
    /// both order and count.
    /// </summary>
    private static RunBodyDto ToBody(RunDocument doc, IReadOnlyList<Guid> remoteStageIds) => new()
    {
        Name = doc.Name,
        Description = doc.Description.Length > 0 ? doc.Description : null,
        SchemaVersion = doc.SchemaVersion,
        StageIds = remoteStageIds.Select(id => id.ToString()).ToList(),
    };

    /// <summary>
    /// Canonical serialization of the authored body. The caller resolves each
    /// stage's remote Guid itself -- this method does not validate, it only
    /// serializes the caller-resolved Guids.
    /// </summary>
    public static string CanonicalBodyJson(RunDocument doc, IReadOnlyList<Guid> remoteStageIds) =>
        JsonSerializer.Serialize(ToBody(doc, remoteStageIds), Wire);

    /// <summary>The body as a JsonElement, ready to set as a mutation's definition.</summary>
    public static JsonElement BodyElement(RunDocument doc, IReadOnlyList<Guid> remoteStageIds) =>
        JsonSerializer.Deserialize<JsonElement>(CanonicalBodyJson(doc, remoteStageIds))!;

    /// <summary>
    /// Materializes an API item as a run: deserializes the current version's
    /// definition object and requires every stageIds entry to parse as a Guid
    /// (within MaxStages). Whether the server actually has those stages is not
    /// checked here.
    /// </summary>
    public static (RunDocument? doc, string? error) TryMaterialize(ContentItemDto item)
    {
        var version = item.CurrentVersion;
        if (version is null || version.Definition.ValueKind != JsonValueKind.Object)
            return (null, "That content has no readable definition.");

        RunDefinitionDto definition;
        try
        {
            // A JSON null definition throws here so it reports as malformed rather than as a null
            // run.
            definition = JsonSerializer.Deserialize<RunDefinitionDto>(version.Definition, Wire)
                ?? throw new JsonException("empty definition");
        }
        catch (JsonException)
        {
            return (null, "That content's definition is malformed.");
        }

        // A missing stageIds array loads as a run with no stages.
        var stageIds = definition.StageIds ?? new List<string>();
        // The count is checked before parsing, so an oversized list is rejected even if every
        // entry is a valid Guid.
        if (stageIds.Count > MaxStages)
            return (null, $"That run has too many stages ({stageIds.Count}).");

        var parsed = new List<Guid>(stageIds.Count);
        foreach (var id in stageIds)
        {
            // Any entry that fails to parse rejects the whole run; duplicate Guids are not
            // rejected.
            if (!Guid.TryParse(id, out var guid))
                return (null, "That run references a stage this game cannot find.");
            parsed.Add(guid);
        }

        var doc = new RunDocument
        {
            Id = item.Id,
            Name = item.Name,
            Description = item.Description ?? "",
            SchemaVersion = version.SchemaVersion,
            CreatedUtc = item.CreatedAt,
            ModifiedUtc = item.UpdatedAt,
            StageIds = parsed,
        };
        return (doc, null);
    }
}
