using System.Text.Json;
using System.Text.Json.Nodes;

namespace Melreren.Creator.Serialization;

/// <summary>
/// A content file written by a newer creator build.
/// </summary>
public sealed class UnsupportedSchemaException : Exception
{
    public UnsupportedSchemaException(int version)
        : base($"Content uses schema version {version}, newer than this creator supports.")
    {
        FileVersion = version;
        SupportedVersion = CreatorSchema.LatestVersion;
    }

    public int FileVersion { get; }
    public int SupportedVersion { get; }
}

/// <summary>
/// Version-aware migration chain. Every file is loaded as raw JSON and
/// walked forward one version at a time before matching the current record
/// shapes, so older schema versions never reinterpret fields silently.
/// </summary>
public static class CreatorSchema
{
    /// <summary>Current schema. V3 adds room-hosted liquid payloads.</summary>
    public const int LatestVersion = 3;

    /// <summary>
    /// Each entry upgrades from FromVersion to FromVersion + 1. The chain must cover every version
    /// from 1 up to LatestVersion - 1, or Migrate throws.
    /// </summary>
    private static readonly Migration[] Migrations =
    {
        new Migration(1, MigrateV1ToV2),
        new Migration(2, MigrateV2ToV3),
    };

    /// <summary>
    /// V1 rooms were bespoke records: a fixed 134x60 grid with a stone floor
    /// row and a fixed spawn point. V2 stores the same geometry as an
    /// explicit cell map, so the migrated flow is identical by construction.
    /// </summary>
    private static void MigrateV1ToV2(JsonObject root)
    {
        string type = "";

        if (root.TryGetPropertyValue("type", out JsonNode? typeNode) && typeNode is not null)
        {
            // Round-tripping through JsonElement exposes ValueKind, so a non-string "type" is
            // treated as no type and the file is left untouched.
            JsonElement typeValue =
                JsonSerializer.SerializeToElement(typeNode, options: null);

            if (typeValue.ValueKind == JsonValueKind.String)
            {
                type = typeValue.GetString() ?? "";
            }
        }

        if (!string.Equals(type, "room", StringComparison.Ordinal))
        {
            return;
        }

        const int columns = 134;
        const int rows    = 60;

        // Overwrites any existing geometry fields; v1 rooms carried none of their own.
        root["columns"] = columns;
        root["rows"]    = rows;
        root["spawnX"]  = 140f;
        root["spawnY"]  = 640f;

        JsonArray cells = new JsonArray();

        // 134 * 60 = 8040 cells, row-major. Only the last row (indices 7906 to 8039) is stone;
        // every other cell is null, meaning empty.
        for (int index = 0; index < columns * rows; index++)
        {
            cells.Add(index >= (rows - 1) * columns
                ? JsonValue.Create("stone")
                : null);
        }

        root["cells"] = cells;
    }

    /// <summary>
    /// V2 rooms have no liquid fields. V3 reads the same geometry with empty
    /// liquid lists, preserving every v2 flow by construction: a room without
    /// liquids simulates exactly as before.
    /// </summary>
    private static void MigrateV2ToV3(JsonObject root)
    {
        string type = "";

        if (root.TryGetPropertyValue("type", out JsonNode? typeNode) && typeNode is not null)
        {
            JsonElement typeValue =
                JsonSerializer.SerializeToElement(typeNode, options: null);

            if (typeValue.ValueKind == JsonValueKind.String)
            {
                type = typeValue.GetString() ?? "";
            }
        }

        if (!string.Equals(type, "room", StringComparison.Ordinal))
        {
            return;
        }

        foreach (string field in new[] { "liquidRegions", "liquidSources",
                                         "liquidDrains", "liquidCurrents" })
        {
            // Only missing lists are added, so liquid fields already present in a v2 file are
            // kept.
            if (!root.TryGetPropertyValue(field, out _))
            {
                root[field] = new JsonArray();
            }
        }
    }

    public static void Migrate(JsonObject root)
    {
        int version = 1;

        // An absent, null, non-numeric or non-int32 schemaVersion falls back to version 1 and is
        // migrated from the start.
        if (root.TryGetPropertyValue("schemaVersion", out JsonNode? versionNode)
            && versionNode is not null)
        {
            JsonElement node =
                JsonSerializer.SerializeToElement(versionNode, options: null);

            if (node.ValueKind == JsonValueKind.Number && node.TryGetInt32(out int parsed))
            {
                version = parsed;
            }
        }

        // Checked before any step runs, so a newer file is rejected without modification.
        if (version > LatestVersion)
        {
            throw new UnsupportedSchemaException(version);
        }

        while (version < LatestVersion)
        {
            // Steps are looked up by source version, so the array order does not matter.
            Migration? step = Migrations.FirstOrDefault(m => m.FromVersion == version);

            if (step is null)
            {
                throw new InvalidOperationException(
                    $"No migration path from schema version {version}.");
            }

            step.Apply(root);
            version++;
            // The version is written back after each step so the JSON always records the shape it
            // now has.
            root["schemaVersion"] = version;
        }
    }
}
