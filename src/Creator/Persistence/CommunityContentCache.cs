/*
 * Caches downloaded community content on disk under a root folder, with one subfolder per content
 * type and then content-id and version-id folders. Each version folder holds item.json plus an
 * item.sha256 sidecar containing the lowercase hex SHA-256 of the body bytes. Writes go to a
 * uniquely named temp file first and are then replaced or moved into place. Reads go through
 * LoadRawItem, which checks the body against its sidecar with VerifyItem and deletes both files on
 * a mismatch, so LatestPerContent only parses bodies that pass. Binary assets sit flat under an
 * Assets folder, and their ids are checked to resolve inside it.
 */
using System.Linq;
using Melreren.Creator.Domain;
using System.Security.Cryptography;
using System.Text;

namespace Melreren.Creator.Persistence;

public sealed class CommunityContentCache
{
    /// <summary>
    /// FolderFor looks types up here with First, so a content type missing from this table throws
    /// InvalidOperationException from every path helper.
    /// </summary>
    private static readonly (CreatorContentType Type, string Folder)[] Folders =
    {
        (CreatorContentType.Run, "Runs"),
        (CreatorContentType.Room, "Rooms"),
        (CreatorContentType.Enemy, "Enemies"),
        (CreatorContentType.Encounter, "Encounters"),
    };

    private readonly string _root;

    public CommunityContentCache(string? root = null)
    {
        // With no root given, the cache lives under the user's Documents folder. All four type
        // folders are created up front, but the Assets folder is not; SaveAsset creates it.
        _root = root ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "Melreren", "Creator", "Cache");

        foreach (var (_, folder) in Folders)
        {
            Directory.CreateDirectory(Path.Combine(_root, folder));
        }
    }

    public string TypeDirectory(CreatorContentType type) => Path.Combine(_root, FolderFor(type));

    private static string FolderFor(CreatorContentType type) => Folders.First(f => f.Type == type).Folder;

    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens, which ListVersions parses back out of
    /// the folder names with Guid.TryParse.
    /// </summary>
    public string ItemPath(CreatorContentType type, Guid contentId, Guid versionId) =>
        Path.Combine(TypeDirectory(type), $"{contentId:N}", $"{versionId:N}", "item.json");

    private string HashPath(CreatorContentType type, Guid contentId, Guid versionId) =>
        Path.Combine(TypeDirectory(type), $"{contentId:N}", $"{versionId:N}", "item.sha256");

    /// <summary>
    /// Store a raw canonical item JSON body + sha256 sidecar atomically.
    /// Verbatim input; not round-tripped.
    /// </summary>
    public void SaveItem(CreatorContentType type, Guid contentId, Guid versionId, string rawJson)
    {
        var dest = ItemPath(type, contentId, versionId);
        Directory.CreateDirectory(Path.GetDirectoryName(dest)!);

        // No byte-order mark is emitted, so the digest is computed over exactly the bytes written
        // to item.json.
        var bytes = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false).GetBytes(rawJson);
        var digest = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

        // The random suffix keeps concurrent saves from sharing a temp file. The body is flushed
        // to disk before the swap, so dest holds either the whole old body or the whole new one.
        var tempPath = dest + ".tmp-" + Guid.NewGuid().ToString("N");
        using (var fs = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            fs.Write(bytes);
            fs.Flush(flushToDisk: true);
        }

        // File.Replace needs an existing destination, so the first save of a version uses
        // File.Move instead.
        if (File.Exists(dest))
        {
            File.Replace(tempPath, dest, destinationBackupFileName: null);
        }
        else
        {
            File.Move(tempPath, dest);
        }

        // The sidecar is written after the body. If the process stops between the two steps,
        // VerifyItem later either finds the old hash and deletes both files, or finds no sidecar
        // and records a fresh one.
        var shaPath = HashPath(type, contentId, versionId);
        var shaTemp = shaPath + ".tmp-" + Guid.NewGuid().ToString("N");
        File.WriteAllText(shaTemp, digest);
        if (File.Exists(shaPath))
        {
            File.Replace(shaTemp, shaPath, destinationBackupFileName: null);
        }
        else
        {
            File.Move(shaTemp, shaPath);
        }
    }

    /// <summary>
    /// This checks only that the body exists; it does not check the hash.
    /// </summary>
    public bool HasVersion(CreatorContentType type, Guid contentId, Guid versionId) =>
        File.Exists(ItemPath(type, contentId, versionId));

    /// <summary>
    /// Verify the versioned item body against its sidecar hash.
    /// Returns true if the hash is correct; false and deletes both files if corrupted.
    /// </summary>
    public bool VerifyItem(CreatorContentType type, Guid contentId, Guid versionId)
    {
        var itemPath = ItemPath(type, contentId, versionId);
        if (!File.Exists(itemPath))
        {
            return false;
        }

        var shaPath = HashPath(type, contentId, versionId);
        // A body without a sidecar counts as valid, and its hash is recorded. A failed sidecar
        // write is ignored, and the method still returns true.
        if (!File.Exists(shaPath))
        {
            // No sidecar yet; calculate and save it so future verifications can compare.
            var raw = File.ReadAllBytes(itemPath);
            var digest = Convert.ToHexString(SHA256.HashData(raw)).ToLowerInvariant();
            try { File.WriteAllText(shaPath, digest); } catch { }
            return true;
        }

        var bytes = File.ReadAllBytes(itemPath);
        var actualHash = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        // Trim drops surrounding whitespace such as a trailing newline, and the case-insensitive
        // compare also accepts an uppercase hex sidecar.
        var expectedHash = File.ReadAllText(shaPath).Trim();

        // On a mismatch both files are removed, so HasVersion returns false for this version
        // afterwards.
        if (!string.Equals(actualHash, expectedHash, StringComparison.OrdinalIgnoreCase))
        {
            try { File.Delete(itemPath); } catch { }
            try { File.Delete(shaPath); } catch { }
            return false;
        }

        return true;
    }

    /// <summary>
    /// Delete a specific cached version on disk.
    /// </summary>
    public void DeleteItem(CreatorContentType type, Guid contentId, Guid versionId)
    {
        var itemPath = ItemPath(type, contentId, versionId);
        if (File.Exists(itemPath)) File.Delete(itemPath);
        var shaPath = HashPath(type, contentId, versionId);
        if (File.Exists(shaPath)) File.Delete(shaPath);
    }

    /// <summary>
    /// This walks two directory levels. It skips folders whose names are not GUIDs and version
    /// folders without item.json, and it returns an empty list if the type folder is missing. The
    /// order follows directory enumeration.
    /// </summary>
    public IReadOnlyList<(Guid ContentId, Guid VersionId)> ListVersions(CreatorContentType type)
    {
        var container = TypeDirectory(type);
        var results = new List<(Guid, Guid)>();
        if (!Directory.Exists(container))
        {
            return results;
        }

        foreach (var contentDir in Directory.EnumerateDirectories(container))
        {
            if (!Guid.TryParse(Path.GetFileName(contentDir), out var contentId))
            {
                continue;
            }

            foreach (var versionDir in Directory.EnumerateDirectories(contentDir))
            {
                if (!Guid.TryParse(Path.GetFileName(versionDir), out var versionId))
                {
                    continue;
                }

                if (!File.Exists(Path.Combine(versionDir, "item.json")))
                {
                    continue;
                }

                results.Add((contentId, versionId));
            }
        }

        return results;
    }

    /// <summary>
    /// Latest cached version per content (by versionNumber inside the body).
    /// Bodies that fail to parse are skipped silently.
    /// </summary>
    public IReadOnlyList<(Guid ContentId, Guid VersionId, int VersionNumber)> LatestPerContent(CreatorContentType type)
    {
        // Holds the highest versionNumber per content id. For example, if the bodies report 2, 5
        // and 3, version 5 is kept; on a tie, the first one seen stays.
        var best = new Dictionary<Guid, (Guid VersionId, int VersionNumber)>();
        foreach (var (contentId, versionId) in ListVersions(type))
        {
            // Because LoadRawItem verifies first, a corrupt body is deleted here as a side effect
            // and then skipped.
            var raw = LoadRawItem(type, contentId, versionId);
            if (raw is null)
            {
                continue;
            }

            try
            {
                using var doc = System.Text.Json.JsonDocument.Parse(raw);
                // The body needs currentVersion.versionNumber as a 32-bit integer; anything else
                // is skipped without raising.
                if (!doc.RootElement.TryGetProperty("currentVersion", out var currentVersion)
                    || !currentVersion.TryGetProperty("versionNumber", out var vn)
                    || !vn.TryGetInt32(out var versionNumber))
                {
                    continue;
                }

                if (!best.TryGetValue(contentId, out var existing) || versionNumber > existing.VersionNumber)
                {
                    best[contentId] = (versionId, versionNumber);
                }
            }
            catch (System.Text.Json.JsonException)
            {
                // Skip corrupt items silently.
            }
        }

        // The result follows dictionary enumeration order and is not sorted by content or version.
        return best
            .Select(kv => (ContentId: kv.Key, VersionId: kv.Value.VersionId, VersionNumber: kv.Value.VersionNumber))
            .ToList();
    }

    public string? LoadRawItem(CreatorContentType type, Guid contentId, Guid versionId)
    {
        var path = ItemPath(type, contentId, versionId);
        if (!File.Exists(path))
        {
            return null;
        }

        // Automatically verify the item's hash before serving it.
        if (!VerifyItem(type, contentId, versionId))
        {
            return null; // Hash mismatch — file deleted; caller should treat as absent.
        }

        // The body is read a second time here, after VerifyItem has hashed it.
        return File.ReadAllText(path);
    }

    private string AssetDir => Path.Combine(_root, "Assets");

    public string AssetPath(string assetId)
    {
        // The prefix ends in a separator so that a sibling folder such as "Assets2" cannot pass
        // the ordinal StartsWith check. For example, assetId "../x" resolves outside the base
        // folder and throws.
        var baseDir = Path.GetFullPath(AssetDir);
        var prefix = Path.EndsInDirectorySeparator(baseDir) ? baseDir : baseDir + Path.DirectorySeparatorChar;
        var full = Path.GetFullPath(Path.Combine(baseDir, assetId));
        if (!full.StartsWith(prefix, StringComparison.Ordinal))
        {
            throw new ArgumentException("Asset id must resolve to a file inside the asset folder.", nameof(assetId));
        }

        // Once the check passes, the combined path is returned as is, not the normalized full
        // path.
        return Path.Combine(AssetDir, assetId);
    }

    public void SaveAsset(string assetId, byte[] data)
    {
        Directory.CreateDirectory(AssetDir);
        var dest = AssetPath(assetId);
        var tempPath = dest + ".tmp-" + Guid.NewGuid().ToString("N");
        // This uses the same temp-then-replace swap as SaveItem, but with no disk flush and no
        // hash sidecar.
        File.WriteAllBytes(tempPath, data);
        if (File.Exists(dest))
        {
            File.Replace(tempPath, dest, destinationBackupFileName: null);
        }
        else
        {
            File.Move(tempPath, dest);
        }
    }

    /// <summary>
    /// Returns null when the asset is absent; the bytes are returned without any integrity check.
    /// </summary>
    public byte[]? LoadAsset(string assetId)
    {
        var path = AssetPath(assetId);
        if (!File.Exists(path))
        {
            return null;
        }
        return File.ReadAllBytes(path);
    }

    public bool HasAsset(string assetId) => File.Exists(AssetPath(assetId));
}
