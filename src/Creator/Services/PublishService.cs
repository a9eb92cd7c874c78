/*
 * Publishes local content drafts (enemies, rooms, encounters and runs) to the content API. Each
 * public publish method loads its draft from the local repository and validates it locally. It
 * then builds a canonical JSON string and a request body through the matching mapper and hands
 * both to a shared core. That core skips unchanged content by hash, checks connectivity, creates
 * or updates the item, and then publishes it. Encounters need their room's remote id from the sync
 * store, and runs first publish every room and then every encounter in the order the dependency
 * resolver returns. The sync store is the shared state, recording each draft's remote id, version
 * and last published hash.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using Microsoft.Xna.Framework.Graphics;
using Melreren.Creator.Api;
using Melreren.Creator.Api.Dtos;
using Melreren.Creator.Auth;
using Melreren.Creator.Domain;
using Melreren.Creator.Mapping;
using Melreren.Creator.Materials;
using Melreren.Creator.Persistence;
using Melreren.Creator.Serialization;

namespace Melreren.Creator.Services
{
    /// <summary>Orchestrates publishing a content draft to the server: dedup, normalize, create-or-update, publish.</summary>
    public sealed class PublishService
    {
        private readonly LocalContentRepository _drafts;
        private readonly CreatorApiClient _client;
        private readonly CreatorAuthService _auth;
        private readonly ContentSyncStore _sync;
        private readonly ConnectivityService _connectivity;
        /// <summary>
        /// Step text for a multi-step run publish; it is volatile so a reader on another thread
        /// sees the latest value. Only PublishRunAsync sets it, and each of its returns after the
        /// dependency loops begin resets it to null.
        /// </summary>
        private volatile string? _progress;
        public string? Progress => _progress;

        public PublishService(LocalContentRepository drafts, CreatorApiClient client,
            CreatorAuthService auth, ContentSyncStore sync, ConnectivityService connectivity)
        { _drafts = drafts; _client = client; _auth = auth; _sync = sync; _connectivity = connectivity; }

        /// <summary>
        /// Enemies have no dependencies, so after local validation the draft goes straight to the
        /// shared publish path.
        /// </summary>
        public async Task<PublishResult> PublishEnemyAsync(Guid localId, CancellationToken ct = default)
        {
            var doc = _drafts.Load<EnemyDocument>(CreatorContentType.Enemy, localId);
            if (doc == null) return Fail("That enemy draft no longer exists.");
            var problem = Validate(doc);
            if (problem != null) return Fail(problem);

            // The canonical string is only hashed for change detection; the JsonElement built from
            // the same document is what is actually sent.
            var canonical = EnemyApiMapper.CanonicalBodyJson(doc);
            return await PublishCoreAsync(CreatorContentType.Enemy, localId, canonical, EnemyApiMapper.BodyElement(doc), ct).ConfigureAwait(false);
        }

        /// <summary>Publish a room as its own content item. Its remote id is what an encounter's room_id
        /// must reference, so room-using content depends on this succeeding first.</summary>
        public async Task<PublishResult> PublishRoomAsync(Guid localId, CancellationToken ct = default)
        {
            var doc = _drafts.Load<RoomDocument>(CreatorContentType.Room, localId);
            if (doc == null) return Fail("That room draft no longer exists.");
            var problem = ValidateRoom(doc);
            if (problem != null) return Fail(problem);

            var canonical = RoomApiMapper.CanonicalBodyJson(doc);
            return await PublishCoreAsync(CreatorContentType.Room, localId, canonical,
                RoomApiMapper.BodyElement(doc), ct).ConfigureAwait(false);
        }

        /// <summary>Publish an encounter. Its room_id must reference an already-published room, so this
        /// fails with a message when the room has no remote id yet.</summary>
        public async Task<PublishResult> PublishEncounterAsync(Guid localId, CancellationToken ct = default)
        {
            var doc = _drafts.Load<EncounterDocument>(CreatorContentType.Encounter, localId);
            if (doc == null) return Fail("That encounter draft no longer exists.");
            var problem = ValidateEncounter(doc);
            if (problem != null) return Fail(problem);

            // The room's remote id is read from the sync store, not from the draft. Guid.Empty
            // counts as never published, so a room that was saved but never successfully published
            // blocks the encounter.
            var roomMeta = _sync.Load(CreatorContentType.Room, doc.RoomId);
            if (roomMeta == null || roomMeta.RemoteContentId == Guid.Empty)
                return Fail("Publish the room this encounter uses first.");

            // The remote room id is passed to both mapper calls, so the hashed text and the sent
            // body carry the same room reference.
            var canonical = EncounterApiMapper.CanonicalBodyJson(doc, roomMeta.RemoteContentId);
            return await PublishCoreAsync(CreatorContentType.Encounter, localId, canonical,
                EncounterApiMapper.BodyElement(doc, roomMeta.RemoteContentId), ct).ConfigureAwait(false);
        }

        /// <summary>Publish a speedrun and, first, every room and encounter it depends on.</summary>
        public async Task<PublishResult> PublishRunAsync(Guid localId, CancellationToken ct = default)
        {
            var doc = _drafts.Load<RunDocument>(CreatorContentType.Run, localId);
            if (doc == null) return Fail("That run draft no longer exists.");
            var problem = ValidateRun(doc);
            if (problem != null) return Fail(problem);
            // This is checked here as well as in PublishCoreAsync, so a signed-out user is told
            // before any dependency is resolved or published.
            if (!_auth.HasSession) return Fail("Sign in to publish. Use the Account menu in the Creator hub.");

            // Resolve every dependency BEFORE publishing anything, so a bad stage fails cleanly with
            // no partial publish behind it. The resolver walks encounter -> room itself.
            var (roomIds, encounterIds, resolveProblem) = RunDependencyResolver.Resolve(doc, _drafts);
            if (resolveProblem != null) return Fail(resolveProblem);

            // The extra one is for the run itself. For example, 2 distinct rooms and 3 distinct
            // encounters give 6, so progress reads room 1/6 and 2/6, encounter 3/6 to 5/6, then
            // run 6/6.
            var totalDeps = (roomIds?.Count ?? 0) + (encounterIds?.Count ?? 0) + 1;
            var step = 0;

            foreach (var roomId in roomIds)
            {
                _progress = $"Publishing room {++step}/{totalDeps}...";
                // Each dependency goes through the full publish path, so one whose canonical hash
                // matches its last publish returns success without any request. A failure stops
                // before the run is sent, but dependencies already published stay published.
                var roomResult = await PublishRoomAsync(roomId, ct).ConfigureAwait(false);
                if (!roomResult.Ok)
                {
                    _progress = null;
                    return Fail("Could not publish the run's dependency: " + roomResult.Message);
                }
            }
            foreach (var encounterId in encounterIds)
            {
                _progress = $"Publishing encounter {++step}/{totalDeps}...";
                var encResult = await PublishEncounterAsync(encounterId, ct).ConfigureAwait(false);
                if (!encResult.Ok)
                {
                    _progress = null;
                    return Fail("Could not publish the run's dependency: " + encResult.Message);
                }
            }

            // Every dependency is now published, so each stage encounter has a remote id.
            var stageRemoteIds = new List<Guid>(doc.StageIds.Count);
            // This iterates StageIds rather than the deduplicated list, so stageRemoteIds stays
            // parallel to the stages, including an encounter repeated in several stages.
            foreach (var encounterId in doc.StageIds)
            {
                var meta = _sync.Load(CreatorContentType.Encounter, encounterId);
                if (meta == null || meta.RemoteContentId == Guid.Empty)
                {
                    _progress = null;
                    return Fail("A stage encounter could not be published.");
                }
                stageRemoteIds.Add(meta.RemoteContentId);
            }

            // The run body is built from remote encounter ids, not local ones, which is why it
            // must come after all dependency publishes.
            _progress = $"Publishing run {++step}/{totalDeps}...";
            var canonical = RunApiMapper.CanonicalBodyJson(doc, stageRemoteIds);
            var result = await PublishCoreAsync(CreatorContentType.Run, localId, canonical,
                RunApiMapper.BodyElement(doc, stageRemoteIds), ct).ConfigureAwait(false);
            _progress = null;
            return result;
        }

        private async Task<PublishResult> PublishCoreAsync(CreatorContentType type, Guid localId,
            string canonicalJson, JsonElement body, CancellationToken ct)
        {
            if (!_auth.HasSession)
                return Fail("Sign in to publish. Use the Account menu in the Creator hub.");

            // This hash is compared with the one stored at the last successful publish, so
            // unchanged content is skipped without touching the network.
            var hash = canonicalJson.GetSha256Hex();

            var meta = _sync.Load(type, localId);
            // A hash match returns success with the stored remote id and version, before any
            // connectivity check or request.
            if (meta != null && meta.LastPublishedHash == hash)
                return new PublishResult(true, "Already published - no changes.",
                    meta.RemoteContentId, meta.LastRemoteVersionNumber);

            // Fail fast with a readable message when the server is unreachable - without this a
            // dead network read as an opaque "request timed out".
            if (_connectivity.State is CreatorConnectionState.Unknown
                || _connectivity.State is CreatorConnectionState.Offline or CreatorConnectionState.Checking
                || _connectivity.IsStale)
            {
                // The check runs only when the last known state is unknown, offline or checking,
                // or is stale. The publish stops only if the state is still offline or checking
                // after the check; any other state, including unknown, lets it go ahead.
                await _connectivity.CheckAsync(ct).ConfigureAwait(false);
                if (_connectivity.State is CreatorConnectionState.Offline or CreatorConnectionState.Checking)
                    return Fail("The MelreRen service is unreachable right now. Your draft is saved locally.");
            }

            // The path segment comes from the enum name; for example, Encounter becomes encounter.
            var kind = type.ToString().ToLowerInvariant();
            // An existing remote id means the item was created before, so it is updated with PUT.
            // With no meta, or an empty id, a new item is created with POST.
            var apiResp = meta != null && meta.RemoteContentId != Guid.Empty
                ? await _client.SendAsync(HttpMethod.Put, $"/api/v1/content/{kind}/{meta.RemoteContentId}", body, requiresAuthentication: true, ct).ConfigureAwait(false)
                : await _client.SendAsync(HttpMethod.Post, $"/api/v1/content/{kind}", body, requiresAuthentication: true, ct).ConfigureAwait(false);

            if (apiResp.Error != null) return Fail(ApiMessages.Friendly(apiResp.Error));

            // The create or update response must carry the item and its current version, because
            // their ids are needed for the publish call and the sync record.
            var item = ParseItem(apiResp.Root);
            if (item?.CurrentVersion == null) return Fail("The server response was missing the published version.");

            // Creating or updating and publishing are separate requests, and the publish request
            // targets the id returned by the server.
            var pub = await _client.SendAsync(HttpMethod.Post, $"/api/v1/content/{kind}/{item.Id}/publish", null, requiresAuthentication: true, ct).ConfigureAwait(false);
            if (pub.Error != null) return Fail(ApiMessages.Friendly(pub.Error));

            // Sync meta is written only after both requests succeed. After a failure the stored
            // hash is still the old one, so the next attempt is not skipped as unchanged.
            _sync.Save(type, localId, new ContentSyncMeta(item.Id, item.CurrentVersion.Id,
                item.CurrentVersion.VersionNumber, hash, DateTime.UtcNow, "published"));

            // No prior meta means a first publish, which is reported by item name; otherwise the
            // new version number is reported.
            var message = meta == null
                ? "Published " + item.Name + "."
                : $"Published version {item.CurrentVersion.VersionNumber}.";
            return new PublishResult(true, message, item.Id, item.CurrentVersion.VersionNumber);
        }

        /// <summary>
        /// Returns the first problem as a user-facing message, or null when the draft is
        /// publishable. Checks run in order, so name problems are reported before range problems.
        /// </summary>
        private static string? Validate(EnemyDocument doc)
        {
            if (string.IsNullOrWhiteSpace(doc.Name)) return "Give the enemy a name before publishing.";
            if (doc.Name.Length > 32) return "Names are limited to 32 characters.";
            // Only codes 32 to 126 (space through tilde) are allowed; a tab (9) or an accented
            // letter such as é (233) is rejected.
            foreach (var c in doc.Name) if (c < 32 || c > 126) return "Names can only use basic ASCII characters.";
            if (doc.Description.Length > 500) return "Descriptions are limited to 500 characters.";
            if (EnemyArchetypes.TryGet(doc.ArchetypeId) == null) return "Unknown enemy type '" + doc.ArchetypeId + "'.";
            // These ranges are inclusive: 0.25 and 4 pass, while 0.2 fails.
            if (doc.HpScale < 0.25f || doc.HpScale > 4f) return "HP scale is outside the allowed range.";
            if (doc.SpeedScale < 0.25f || doc.SpeedScale > 2f) return "Speed scale is outside the allowed range.";
            if (doc.EssenceValue < 1 || doc.EssenceValue > 20) return "Essence value is outside the allowed range.";
            return null;
        }

        private static string? ValidateRoom(RoomDocument doc)
        {
            if (string.IsNullOrWhiteSpace(doc.Name)) return "Give the room a name before publishing.";
            if (doc.Name.Length > 32) return "Names are limited to 32 characters.";
            foreach (var c in doc.Name) if (c < 32 || c > 126) return "Names can only use basic ASCII characters.";
            if (doc.Description.Length > 500) return "Descriptions are limited to 500 characters.";
            // Both bounds are inclusive, so the largest grid is 256 by 128 and the smallest is 1
            // by 1.
            if (doc.Columns < 1 || doc.Columns > 256 || doc.Rows < 1 || doc.Rows > 128)
                return "The room is outside the allowed size range.";
            // A room doc's cell array must hold one entry per cell; anything else is internally
            // inconsistent and would publish a half-formed grid.
            if (doc.Cells.Length != doc.CellCount)
                return "The room grid does not match its size. Save after painting, then try again.";
            // Every cell reference must resolve to a real material. Catching it here gives a clear
            // error instead of a round-trip rejection for content that was never going to publish.
            foreach (var material in doc.Cells)
                if (material != null && CreatorMaterials.TryGet(material) == null)
                    return "Unknown material '" + material + "' in the room grid.";
            if (doc.SpawnX < 0f || doc.SpawnY < 0f) return "The spawn point must be inside the room.";
            // Liquid rules are delegated, and their first error message, if any, is returned as
            // is.
            var liquidError = LiquidValidator.FirstError(doc);
            if (liquidError != null) return liquidError;
            return null;
        }

        private static string? ValidateEncounter(EncounterDocument doc)
        {
            if (string.IsNullOrWhiteSpace(doc.Name)) return "Give the encounter a name before publishing.";
            if (doc.Name.Length > 32) return "Names are limited to 32 characters.";
            foreach (var c in doc.Name) if (c < 32 || c > 126) return "Names can only use basic ASCII characters.";
            if (doc.Description.Length > 500) return "Descriptions are limited to 500 characters.";
            // The server rejects more than this many placements; catching it here gives a clear message
            // instead of a round-trip failure.
            if (doc.Placements.Count > 64)
                return $"An encounter can place at most {64} enemies.";
            // Each placement is checked against the same ranges as a standalone enemy draft, and
            // the first bad placement ends validation.
            foreach (var placement in doc.Placements)
            {
                if (EnemyArchetypes.TryGet(placement.ArchetypeId) == null)
                    return "Unknown enemy type '" + placement.ArchetypeId + "'.";
                if (placement.HpScale < 0.25f || placement.HpScale > 4f) return "HP scale is outside the allowed range.";
                if (placement.SpeedScale < 0.25f || placement.SpeedScale > 2f) return "Speed scale is outside the allowed range.";
                if (placement.EssenceValue < 1 || placement.EssenceValue > 20) return "Essence value is outside the allowed range.";
                if (placement.X < 0f || placement.Y < 0f) return "Enemy positions must be inside the room.";
            }
            return null;
        }

        private static string? ValidateRun(RunDocument doc)
        {
            if (string.IsNullOrWhiteSpace(doc.Name)) return "Give the run a name before publishing.";
            if (doc.Name.Length > 32) return "Names are limited to 32 characters.";
            foreach (var c in doc.Name) if (c < 32 || c > 126) return "Names can only use basic ASCII characters.";
            if (doc.Description.Length > 500) return "Descriptions are limited to 500 characters.";
            // Stage *resolution* problems (missing encounter/room) are not checked here - they are
            // reported by RunDependencyResolver.Resolve, which PublishRunAsync runs before publishing anything.
            if (doc.StageIds.Count > 32)
                return $"A run can have at most {32} stages.";
            // An empty stage list passes here, and the resolver then returns empty room and
            // encounter lists for it.
            return null;
        }

        /// <summary>Upload a thumbnail to an already-published content item (POST).</summary>
        public async Task<PublishResult> UploadThumbnailAsync(CreatorContentType type, Guid remoteContentId, byte[] pngBytes, CancellationToken ct = default)
        {
            // Unlike publishing, an upload checks neither connectivity nor the sync store; the
            // caller supplies the remote id.
            if (!_auth.HasSession) return Fail("Sign in to upload thumbnails.");
            if (pngBytes.Length == 0) return Fail("The thumbnail is empty.");
            // 5 MiB is 5,242,880 bytes, and a file of exactly that size is accepted.
            if (pngBytes.Length > 5 * 1024 * 1024) return Fail("Thumbnails must be 5 MiB or smaller.");

            // Any type not listed falls back to the run path segment.
            var kind = type switch
            {
                CreatorContentType.Run => "run",
                CreatorContentType.Room => "room",
                CreatorContentType.Enemy => "enemy",
                CreatorContentType.Encounter => "encounter",
                _ => "run",
            };
            // The N format writes the id as 32 hex digits without hyphens.
            var path = $"/api/v1/content/{kind}/{remoteContentId:N}/thumbnail";

            var apiResp = await _client.SendBinaryAsync(HttpMethod.Post, path, pngBytes, authenticated: true, ct).ConfigureAwait(false);
            if (apiResp.Error != null) return Fail(ApiMessages.Friendly(apiResp.Error));

            // A missing or unparseable id in the response still counts as success, with a null id.
            Guid? uploadedId = null;
            if (apiResp.Root is { ValueKind: JsonValueKind.Object } root
                && root.TryGetProperty("id", out var idProp)
                && Guid.TryParse(idProp.GetString(), out var id))
            {
                uploadedId = id;
            }
            return new PublishResult(true, "Thumbnail uploaded.", uploadedId, null);
        }

        /// <summary>
        /// Returns null for a missing or non-object root or for JSON that fails to deserialize. The
        /// caller reports that as a missing version.
        /// </summary>
        private static ContentItemDto? ParseItem(JsonElement? root)
        {
            if (root is not { ValueKind: JsonValueKind.Object }) return null;
            try { return JsonSerializer.Deserialize<ContentItemDto>(root.Value.GetRawText()); }
            catch (JsonException) { return null; }
        }

        /// <summary>
        /// Failures carry no remote id or version.
        /// </summary>
        private static PublishResult Fail(string message) => new(false, message, null, null);
    }

    static class Sha256HexExtensions
    {
        /// <summary>
        /// The input is hashed as UTF-8 bytes with SHA-256 and rendered as 64 lowercase hex digits,
        /// the form stored as LastPublishedHash. Changing the case or encoding would make every
        /// stored hash mismatch once.
        /// </summary>
        public static string GetSha256Hex(this string input) =>
            Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(input)))
                   .ToLowerInvariant();
    }
}
