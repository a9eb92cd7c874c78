/*
 * Converts content documents to and from JSON with one shared option set. Names are camelCase but
 * read case-insensitively, nulls are left out on write, comments and trailing commas are accepted
 * on read, and enums are strings. Deserialize parses into a mutable JsonObject and lets
 * CreatorSchema.Migrate rewrite it up to the latest schema before binding the typed document.
 * Summarize reads only the header fields into a private DTO, with no migration.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Melreren.Creator.Domain;

namespace Melreren.Creator.Serialization;

/// <summary>
/// JSON (de)serialization for content documents. Deserialize always runs
/// <see cref="CreatorSchema.Migrate"/> first, so older files come out
/// current-shaped; newer schemaVersion values are a hard error, never a
/// silent default.
/// </summary>
public static class CreatorJson
{
    public static readonly JsonSerializerOptions Options = new JsonSerializerOptions
    {
        PropertyNamingPolicy        = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition      = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented               = true,
        ReadCommentHandling         = JsonCommentHandling.Skip,
        AllowTrailingCommas         = true,
        Converters                  = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };

    public static string Serialize<T>(T document) where T : ContentDocument
        => JsonSerializer.Serialize(document, Options);

    public static T Deserialize<T>(string json) where T : ContentDocument
    {
        // Parsing into a JsonObject first lets migration edit raw fields before they are bound to
        // record shapes. A bare JSON null throws here.
        JsonObject root = JsonSerializer.Deserialize<JsonObject>(json, Options)
            ?? throw new InvalidDataException("Content payload is empty.");

        // Migrate edits root in place and throws UnsupportedSchemaException for a newer schema
        // version.
        CreatorSchema.Migrate(root);

        return root.Deserialize<T>(Options)
            ?? throw new InvalidDataException("Could not materialize content document.");
    }

    /// <summary>Pulls the header fields out without committing to a full document type.</summary>
    public static ContentSummary Summarize(string json)
    {
        SummaryDto dto = JsonSerializer.Deserialize<SummaryDto>(json, Options)
            ?? throw new InvalidDataException("Content payload is empty.");

        // A missing id binds to Guid.Empty, so both cases are rejected here.
        if (dto.Id == Guid.Empty)
        {
            throw new InvalidDataException("Content is missing its id.");
        }

        if (!Enum.IsDefined(dto.Type))
        {
            throw new InvalidDataException($"Unknown content type '{dto.Type}'.");
        }

        return new ContentSummary(dto.Id, dto.Type, dto.Name ?? "",
            dto.SchemaVersion, dto.ModifiedUtc);
    }

    private sealed class SummaryDto
    {
        public Guid Id { get; set; }
        public CreatorContentType Type { get; set; }
        public string? Name { get; set; }
        /// <summary>
        /// Defaults to 1 when the field is absent, which matches the version Migrate assumes.
        /// </summary>
        public int SchemaVersion { get; set; } = 1;
        public DateTime ModifiedUtc { get; set; }
    }
}
