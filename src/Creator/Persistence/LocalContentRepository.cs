using System.Text;
using Melreren.Creator.Domain;
using Melreren.Creator.Serialization;

namespace Melreren.Creator.Persistence
{
    /// <summary>
    /// The creator's local drafts: one JSON file per document at
    /// &lt;root&gt;/Drafts/&lt;typeFolder&gt;/&lt;id:N&gt;.json, beside (never inside) the Sync and
    /// Cache trees. Files go through <see cref="CreatorJson"/>, so loads migrate older schemas.
    /// </summary>
    public sealed class LocalContentRepository
    {
        private static readonly (CreatorContentType Type, string Folder)[] Folders =
        {
            (CreatorContentType.Run, "runs"),
            (CreatorContentType.Room, "rooms"),
            (CreatorContentType.Enemy, "enemies"),
            (CreatorContentType.Encounter, "encounters"),
        };

        private readonly string _root;

        public LocalContentRepository(string? root = null)
        {
            _root = root ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                "Melreren", "Creator", "Drafts");

            foreach (var (_, folder) in Folders)
            {
                Directory.CreateDirectory(Path.Combine(_root, folder));
            }
        }

        public string DraftPath(CreatorContentType type, Guid id) =>
            Path.Combine(_root, FolderFor(type), $"{id:N}.json");

        private static string FolderFor(CreatorContentType type) => Folders.First(f => f.Type == type).Folder;

        /// <summary>Summaries of every readable draft of a type; unreadable files are skipped.</summary>
        public IReadOnlyList<ContentSummary> List(CreatorContentType type)
        {
            var result = new List<ContentSummary>();
            var dir = Path.Combine(_root, FolderFor(type));
            if (!Directory.Exists(dir))
            {
                return result;
            }

            foreach (var path in Directory.EnumerateFiles(dir, "*.json"))
            {
                try
                {
                    var summary = CreatorJson.Summarize(File.ReadAllText(path));
                    if (summary.Type == type)
                    {
                        result.Add(summary);
                    }
                }
                catch (Exception ex) when (ex is System.Text.Json.JsonException or InvalidDataException or IOException)
                {
                    // A damaged draft is left where it is and simply not listed.
                }
            }
            return result;
        }

        /// <summary>
        /// The draft, migrated to the current schema; null when it is missing, unreadable, or
        /// written by a newer creator (that file is left untouched).
        /// </summary>
        public T? Load<T>(CreatorContentType type, Guid id) where T : ContentDocument
        {
            var path = DraftPath(type, id);
            if (!File.Exists(path))
            {
                return null;
            }

            try
            {
                return CreatorJson.Deserialize<T>(File.ReadAllText(path));
            }
            catch (Exception ex) when (ex is System.Text.Json.JsonException or InvalidDataException
                or UnsupportedSchemaException or IOException or NotSupportedException)
            {
                return null;
            }
        }

        public void Save(RoomDocument doc) => Write(doc);
        public void Save(EnemyDocument doc) => Write(doc);
        public void Save(EncounterDocument doc) => Write(doc);
        public void Save(RunDocument doc) => Write(doc);

        public void Delete(CreatorContentType type, Guid id)
        {
            var path = DraftPath(type, id);
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }

        /// <summary>
        /// Generic over the concrete type so CreatorJson serializes every field of it; stamps
        /// ModifiedUtc, then writes through a temp file and swaps it in.
        /// </summary>
        private void Write<T>(T doc) where T : ContentDocument
        {
            ArgumentNullException.ThrowIfNull(doc);
            doc.ModifiedUtc = DateTime.UtcNow;
            var dest = DraftPath(doc.Type, doc.Id);
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            var tempPath = dest + ".tmp-" + Guid.NewGuid().ToString("N");
            File.WriteAllText(tempPath, CreatorJson.Serialize(doc), new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
            if (File.Exists(dest))
            {
                File.Replace(tempPath, dest, destinationBackupFileName: null);
            }
            else
            {
                File.Move(tempPath, dest);
            }
        }
    }
}
