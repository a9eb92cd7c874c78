/*
 * Keeps one JSON file per local content item that links it to a remote community item, at
 * Sync/<type>/<localId>.json under the root. Save serializes ContentSyncMeta as camelCase,
 * indented JSON into a temp file, flushes it to disk, and then replaces or moves it into place.
 * Load returns null for a missing file. For a file that fails to parse, it renames the file with a
 * .corrupt- timestamp suffix and returns null, so the item reads as unlinked.
 */
using System.Linq;
using Melreren.Creator.Domain;
using System.Text.Json;
using System.Text;

namespace Melreren.Creator.Persistence
{
    public sealed class ContentSyncStore
    {
        /// <summary>
        /// These lowercase folder names are separate from the cache's table. A type not listed here
        /// throws from First.
        /// </summary>
        private static readonly (CreatorContentType Type, string Folder)[] Folders =
        {
            (CreatorContentType.Run, "runs"),
            (CreatorContentType.Room, "rooms"),
            (CreatorContentType.Enemy, "enemies"),
            (CreatorContentType.Encounter, "encounters"),
        };

        private static readonly JsonSerializerOptions Options = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            WriteIndented = true,
        };

        private readonly string _root;

        public ContentSyncStore(string? root = null)
        {
            // The default root is the Creator folder, one level above the cache's default Cache
            // folder.
            _root = root ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                "Melreren", "Creator");

            foreach (var (_, folder) in Folders)
            {
                Directory.CreateDirectory(Path.Combine(_root, "Sync", folder));
            }
        }

        public string SyncPath(CreatorContentType type, Guid localId) =>
            Path.Combine(_root, "Sync", FolderFor(type), $"{localId:N}.json");

        private static string FolderFor(CreatorContentType type) => Folders.First(f => f.Type == type).Folder;

        /// <summary>
        /// Returns null if the file is missing or corrupt/unreadable.
        /// A corrupt file is quarantined automatically so callers always see an unlinked state.
        /// </summary>
        public ContentSyncMeta? Load(CreatorContentType type, Guid localId)
        {
            var path = SyncPath(type, localId);
            if (!File.Exists(path))
            {
                return null;
            }

            try
            {
                var raw = File.ReadAllText(path);
                // A file containing the JSON literal null deserializes to null and is returned
                // without being quarantined.
                return JsonSerializer.Deserialize<ContentSyncMeta>(raw, Options);
            }
            catch (Exception ex) when (ex is JsonException or InvalidDataException)
            {
                // Corrupt sync file — quarantine and treat as unlinked.
                Quarantine(path, ex);
                return null;
            }
        }

        public void Save(CreatorContentType type, Guid localId, ContentSyncMeta meta)
        {
            ArgumentNullException.ThrowIfNull(meta);

            var dest = SyncPath(type, localId);
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            var json = JsonSerializer.Serialize(meta, Options);
            var tempPath = dest + ".tmp-" + Guid.NewGuid().ToString("N");
            using (var fs = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
            using (var sw = new StreamWriter(fs, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false)))
            {
                sw.Write(json);
                // Flushing the writer first pushes its buffered characters into fs; otherwise the
                // disk flush would not cover them.
                sw.Flush();
                fs.Flush(flushToDisk: true);
            }

            if (File.Exists(dest))
            {
                File.Replace(tempPath, dest, destinationBackupFileName: null);
            }
            else
            {
                File.Move(tempPath, dest);
            }
        }

        public void Delete(CreatorContentType type, Guid localId)
        {
            var path = SyncPath(type, localId);
            // Removing the file unlinks the item, and a missing file is a no-op.
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }

        private static void Quarantine(string path, Exception reason)
        {
            // Best-effort: move the file so future loads don't keep throwing.
            var stamp = DateTime.UtcNow.ToString("yyyyMMddHHmmssfff");
            // The millisecond UTC stamp keeps repeated quarantines of one path apart. If the move
            // fails, the next Load meets the same corrupt file again.
            var quarantined = $"{path}.corrupt-{stamp}";
            try { File.Move(path, quarantined); }
            catch { /* ignore; caller already returns null */ }
        }
    }
}
