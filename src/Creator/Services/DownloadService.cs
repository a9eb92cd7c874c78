using System.Text.Json;
using Melreren.Creator.Api;
using Melreren.Creator.Api.Dtos;
using Melreren.Creator.Domain;
using Melreren.Creator.Mapping;
using Melreren.Creator.Persistence;

namespace Melreren.Creator.Services;

/// <summary>
/// The game client's read path: fetch a published content item, validate it, and cache it for
/// offline use.
/// </summary>
public sealed class DownloadService
{
    private readonly CreatorApiClient _client;
    private readonly CommunityContentCache _cache;

    public DownloadService(CreatorApiClient client, CommunityContentCache cache)
    {
        _client = client;
        _cache = cache;
    }

    /// <summary>Fire-and-forget: ticks the catalog's download count without failing the download.</summary>
    private void TrackDownload(string wireType, Guid contentId)
    {
        // This is not awaited and takes no cancellation token, so the download result never waits
        // on it or fails because of it. The id is formatted with "N" (32 hex digits, no hyphens),
        // unlike the GET routes, which use the default hyphenated form.
        _ = Task.Run(async () =>
        {
            try
            {
                await _client.SendAsync(HttpMethod.Post, $"/api/v1/content/{wireType}/{contentId:N}/download").ConfigureAwait(false);
            }
            catch
            {
                // Analytics never surfaces to the player.
            }
        });
    }

    /// <summary>Shared fetch-and-unwrap used by all the Fetch*Async methods.
    /// Returns the parsed item and raw JSON only when the envelope is well-formed, has a published
    /// version, and the schema is in range. Otherwise returns null + the error message to surface.</summary>
    private async Task<(ContentItemDto Item, string Raw, string ErrorMessage)> FetchPublishedAsync(
        string kind, Guid contentId, CancellationToken ct)
    {
        ApiResponse response = await _client.SendAsync(HttpMethod.Get, $"/api/v1/content/{kind}/{contentId}", ct: ct).ConfigureAwait(false);
        if (response.Error is not null)
        {
            // The tuple slots are null placeholders on failure; callers must test the error before
            // touching Item or Raw.
            return (null!, null!, ApiMessages.Friendly(response.Error));
        }

        ContentItemDto? item = ParseItem(response.Root);
        if (item is null)
        {
            return (null!, null!, "The server response was malformed.");
        }
        if (item.CurrentVersion is null)
        {
            return (null!, null!, "That content has no published version yet.");
        }
        // Schema versions up to and including 3 are accepted; anything higher is refused before
        // any mapping is attempted, so a newer format never reaches a mapper.
        if (item.CurrentVersion.SchemaVersion > 3)
        {
            return (null!, null!, $"This content needs a newer game (schema {item.CurrentVersion.SchemaVersion}).");
        }

        // Root is non-null here because ParseItem only returns an item for a present JSON object.
        // The whole envelope is kept as the raw text, which the List and LoadCached methods later
        // reparse as a ContentItemDto.
        return (item, response.Root!.Value.GetRawText(), null!);
    }

    /// <summary>
    /// Fetches a published enemy definition: version → schema check → materialize → cache. Nothing is
    /// cached until it has passed every check.
    /// </summary>
    public async Task<DownloadResult> FetchEnemyAsync(Guid contentId, CancellationToken ct = default)
    {
        (ContentItemDto? item, string? raw, string? error) = await FetchPublishedAsync("enemy", contentId, ct).ConfigureAwait(false);
        // The error is normally set whenever item or raw is null. The fallback message covers the
        // case where it is not.
        if (error is not null || item is null || raw is null)
        {
            return Fail(error ?? "The server response was malformed.");
        }

        (EnemyDocument? document, string? parseError) = EnemyApiMapper.TryMaterialize(item);
        if (parseError is not null)
        {
            return Fail(parseError);
        }

        // This is reached only after the version, schema and mapping checks, so an invalid
        // definition is never cached.
        _cache.SaveItem(CreatorContentType.Enemy, item.Id, item.CurrentVersion!.Id, raw);
        TrackDownload("enemy", contentId);
        return new DownloadResult(true, $"Downloaded {item.Name} (v{item.CurrentVersion.VersionNumber}).", document, null!, null!, null!);
    }

    /// <summary>
    /// Fetches a published room template.
    /// </summary>
    public async Task<DownloadResult> FetchRoomAsync(Guid contentId, CancellationToken ct = default)
    {
        (ContentItemDto? item, string? raw, string? error) = await FetchPublishedAsync("room", contentId, ct).ConfigureAwait(false);
        if (error is not null || item is null || raw is null)
        {
            return Fail(error ?? "The server response was malformed.");
        }

        (RoomDocument? document, string? parseError) = RoomApiMapper.TryMaterialize(item);
        if (parseError is not null)
        {
            return Fail(parseError);
        }

        _cache.SaveItem(CreatorContentType.Room, item.Id, item.CurrentVersion!.Id, raw);
        TrackDownload("room", contentId);
        return new DownloadResult(true, $"Downloaded {item.Name} (v{item.CurrentVersion.VersionNumber}).", null!, document, null!, null!);
    }

    /// <summary>
    /// Fetches a published encounter and the room it is built on, so both are playable offline. The
    /// encounter's own version is checked first; the room is fetched as its own read afterwards.
    /// </summary>
    public async Task<DownloadResult> FetchEncounterAsync(Guid contentId, CancellationToken ct = default)
    {
        (EncounterDocument? document, ContentItemDto? item, string? raw, RoomDocument? roomDocument, ContentItemDto? roomItem, string? roomRaw, string? error) = await FetchEncounterAndRoomAsync(contentId, ct).ConfigureAwait(false);
        // The room slots are checked as well, because FetchEncounterAndRoomAsync only succeeds
        // when the encounter and its room both pass.
        if (error is not null || document is null || item is null || raw is null || roomItem is null || roomRaw is null)
        {
            return Fail(error ?? "The server response was malformed.");
        }

        // Both rows are written only after both fetches and both mappings have succeeded. The room
        // is saved second, under its own content and version ids.
        _cache.SaveItem(CreatorContentType.Encounter, item.Id, item.CurrentVersion!.Id, raw);
        _cache.SaveItem(CreatorContentType.Room, roomItem.Id, roomItem.CurrentVersion!.Id, roomRaw);
        TrackDownload("encounter", contentId);
        return new DownloadResult(true, $"Downloaded {item.Name} (v{item.CurrentVersion.VersionNumber}).", null!, roomDocument!, document, null!);
    }

    /// <summary>
    /// Downloads a published run manifest and every encounter and room it references as one unit.
    /// The manifest arrives with referenced content already resolved, so a single call covers the
    /// whole run. Nothing is cached until the manifest and every item in it have passed their checks.
    /// </summary>
    public async Task<DownloadResult> FetchRunAsync(Guid contentId, CancellationToken ct = default)
    {
        ApiResponse response = await _client.SendAsync(HttpMethod.Get, $"/api/v1/content/run/{contentId}/manifest", ct: ct).ConfigureAwait(false);
        if (response.Error is not null)
        {
            return Fail(ApiMessages.Friendly(response.Error));
        }

        JsonElement root = response.Root!.Value;
        // The manifest must carry an "items" array. A missing or non-array value is treated as
        // malformed rather than as an empty run.
        if (!root.TryGetProperty("items", out JsonElement itemsElement) || itemsElement.ValueKind != JsonValueKind.Array)
        {
            return Fail("The server response was malformed.");
        }
        // A non-empty `missing` list means some referenced content could not be resolved.
        if (root.TryGetProperty("missing", out JsonElement missingElement) && missingElement.ValueKind == JsonValueKind.Array && missingElement.GetArrayLength() > 0)
        {
            return Fail("Some of this run's dependencies are no longer available.");
        }

        RunDocument? document = null;
        ContentItemDto? runItemDto = null;
        string? runRaw = null;
        // Dependency writes are only queued here. They run after every item and the run itself
        // have passed, so a rejection part way through the list leaves the cache untouched.
        List<(CreatorContentType Kind, Guid Id, Guid Version, string Raw)> cacheWrites = new();

        foreach (JsonElement itemEl in itemsElement.EnumerateArray())
        {
            ContentItemDto? itemDto = ParseItem(itemEl);
            // A null parse and a missing published version both take this path, so a malformed
            // entry reports "no published version".
            if (itemDto?.CurrentVersion is null)
            {
                return Fail("That content has no published version yet.");
            }
            if (itemDto.CurrentVersion.SchemaVersion > 3)
            {
                return Fail($"This content needs a newer game (schema {itemDto.CurrentVersion.SchemaVersion}).");
            }

            string itemRaw = itemEl.GetRawText();
            // The run is recognised by id, not by type. If the requested id appears more than
            // once, the last occurrence wins.
            if (itemDto.Id == contentId)
            {
                (RunDocument? runDocument, string? runError) = RunApiMapper.TryMaterialize(itemDto);
                if (runError is not null || runDocument is null)
                {
                    return Fail(runError ?? "That content's definition is malformed.");
                }

                document = runDocument;
                runItemDto = itemDto;
                runRaw = itemRaw;
            }
            else if (itemDto.Type == "encounter")
            {
                // Only the error is used here; the mapped encounter is discarded because this pass
                // exists to validate before caching.
                string? encounterError = EncounterApiMapper.TryMaterialize(itemDto).Item2;
                if (encounterError is not null)
                {
                    return Fail(encounterError);
                }
                cacheWrites.Add((CreatorContentType.Encounter, itemDto.Id, itemDto.CurrentVersion.Id, itemRaw));
            }
            else if (itemDto.Type == "room")
            {
                string? roomError = RoomApiMapper.TryMaterialize(itemDto).Item2;
                if (roomError is not null)
                {
                    return Fail(roomError);
                }
                cacheWrites.Add((CreatorContentType.Room, itemDto.Id, itemDto.CurrentVersion.Id, itemRaw));
            }
            else
            {
                // Any type other than the run, encounters and rooms aborts the whole download
                // rather than being skipped.
                return Fail("That run references an unsupported kind of content.");
            }
        }

        // The items array must include the requested run itself. A manifest made only of
        // dependencies is rejected even if every one of them validated.
        if (document is null || runItemDto is null || runRaw is null)
        {
            return Fail("The server response was malformed.");
        }

        // Dependencies are written before the run row. If a write throws, the run is never saved,
        // so a cached run never exists without the writes that came before it.
        foreach ((CreatorContentType kind, Guid id, Guid versionId, string raw) in cacheWrites)
        {
            _cache.SaveItem(kind, id, versionId, raw);
        }
        _cache.SaveItem(CreatorContentType.Run, runItemDto.Id, runItemDto.CurrentVersion!.Id, runRaw);
        TrackDownload("run", contentId);
        return new DownloadResult(true, $"Downloaded {runItemDto.Name} (v{runItemDto.CurrentVersion.VersionNumber}).", null!, null!, null!, document);
    }

    /// <summary>Encounter version, then its room version. An encounter references a room id; both
    /// ride along so the stage is playable offline.</summary>
    private async Task<(EncounterDocument? Doc, ContentItemDto? Item, string? Raw, RoomDocument? RoomDoc, ContentItemDto? RoomItem, string? RoomRaw, string? Error)> FetchEncounterAndRoomAsync(Guid encounterId, CancellationToken ct)
    {
        (ContentItemDto? encItem, string? encRaw, string? encError) = await FetchPublishedAsync("encounter", encounterId, ct).ConfigureAwait(false);
        if (encError is not null || encItem is null || encRaw is null)
        {
            return (null, null, null, null, null, null, encError ?? "The server response was malformed.");
        }

        (EncounterDocument? doc, string? parseError) = EncounterApiMapper.TryMaterialize(encItem);
        if (parseError is not null || doc is null)
        {
            return (null, null, null, null, null, null, parseError ?? "That content's definition is malformed.");
        }

        (ContentItemDto? roomItem, string? roomRaw, string? roomError) = await FetchPublishedAsync("room", doc.RoomId, ct).ConfigureAwait(false);
        if (roomError is not null || roomItem is null || roomRaw is null)
        {
            return (null, null, null, null, null, null, roomError ?? "The server response was malformed.");
        }

        (RoomDocument? roomDoc, string? roomParseError) = RoomApiMapper.TryMaterialize(roomItem);
        // A room mapping error fails the encounter download as a whole; the encounter alone is not
        // returned.
        if (roomParseError is not null)
        {
            return (null, null, null, null, null, null, roomParseError);
        }

        return (doc, encItem, encRaw, roomDoc, roomItem, roomRaw, null);
    }

    /// <summary>Every cached enemy, each reparsed from its raw JSON. An item that no longer parses is
    /// skipped rather than aborting the whole list.</summary>
    public IReadOnlyList<EnemyDocument> ListDownloadedEnemies()
    {
        var documents = new List<EnemyDocument>();
        // LatestPerContent yields one version per content id; the third value is not needed for
        // listing.
        foreach ((Guid contentId, Guid versionId, int _) in _cache.LatestPerContent(CreatorContentType.Enemy))
        {
            // A row without raw text is skipped silently.
            string? raw = _cache.LoadRawItem(CreatorContentType.Enemy, contentId, versionId);
            if (raw is null)
            {
                continue;
            }

            try
            {
                using JsonDocument doc = JsonDocument.Parse(raw);
                // The cached text is the full item envelope stored at download time, so it is
                // deserialized straight into a ContentItemDto.
                ContentItemDto? item = JsonSerializer.Deserialize<ContentItemDto>(doc.RootElement.GetRawText());
                if (item is null)
                {
                    continue;
                }

                (EnemyDocument? document, string? error) = EnemyApiMapper.TryMaterialize(item);
                // A row that now fails mapping is dropped from the list rather than reported.
                if (document is null || error is not null)
                {
                    continue;
                }

                documents.Add(document);
            }
            catch (JsonException)
            {
                // Skip a corrupt row rather than failing the whole list.
            }
        }

        return documents;
    }

    /// <summary>Every cached room template, each reparsed from its raw JSON. An item that no longer
    /// parses is skipped rather than aborting the whole list.</summary>
    public IReadOnlyList<RoomDocument> ListDownloadedRooms()
    {
        var documents = new List<RoomDocument>();
        foreach ((Guid contentId, Guid versionId, int _) in _cache.LatestPerContent(CreatorContentType.Room))
        {
            string? raw = _cache.LoadRawItem(CreatorContentType.Room, contentId, versionId);
            if (raw is null)
            {
                continue;
            }

            try
            {
                using JsonDocument doc = JsonDocument.Parse(raw);
                ContentItemDto? item = JsonSerializer.Deserialize<ContentItemDto>(doc.RootElement.GetRawText());
                if (item is null)
                {
                    continue;
                }

                (RoomDocument? document, string? error) = RoomApiMapper.TryMaterialize(item);
                if (document is null || error is not null)
                {
                    continue;
                }

                documents.Add(document);
            }
            catch (JsonException)
            {
                // Skip a corrupt row rather than failing the whole list.
            }
        }

        return documents;
    }

    /// <summary>Every cached encounter, each reparsed from its raw JSON.</summary>
    public IReadOnlyList<EncounterDocument> ListDownloadedEncounters()
    {
        var documents = new List<EncounterDocument>();
        foreach ((Guid contentId, Guid versionId, int _) in _cache.LatestPerContent(CreatorContentType.Encounter))
        {
            string? raw = _cache.LoadRawItem(CreatorContentType.Encounter, contentId, versionId);
            if (raw is null)
            {
                continue;
            }

            try
            {
                using JsonDocument doc = JsonDocument.Parse(raw);
                ContentItemDto? item = JsonSerializer.Deserialize<ContentItemDto>(doc.RootElement.GetRawText());
                if (item is null)
                {
                    continue;
                }

                (EncounterDocument? document, string? error) = EncounterApiMapper.TryMaterialize(item);
                if (document is null || error is not null)
                {
                    continue;
                }

                documents.Add(document);
            }
            catch (JsonException)
            {
                // Skip a corrupt row rather than failing the whole list.
            }
        }

        return documents;
    }

    /// <summary>Every cached run, each reparsed, then checked for full dependency coverage: a run with
    /// any stage or room no longer in the cache is omitted rather than listed as broken.</summary>
    public IReadOnlyList<RunDocument> ListDownloadedRuns()
    {
        var documents = new List<RunDocument>();
        foreach ((Guid contentId, Guid versionId, int _) in _cache.LatestPerContent(CreatorContentType.Run))
        {
            string? raw = _cache.LoadRawItem(CreatorContentType.Run, contentId, versionId);
            if (raw is null)
            {
                continue;
            }

            try
            {
                using JsonDocument doc = JsonDocument.Parse(raw);
                ContentItemDto? item = JsonSerializer.Deserialize<ContentItemDto>(doc.RootElement.GetRawText());
                if (item is null)
                {
                    continue;
                }

                (RunDocument? document, string? error) = RunApiMapper.TryMaterialize(item);
                if (document is null || error is not null)
                {
                    continue;
                }

                // A run is listed only if every stage's encounter and that encounter's room still
                // load from the cache.
                if (!IsRunFullyCached(document))
                {
                    continue;
                }

                documents.Add(document);
            }
            catch (JsonException)
            {
                // Skip a corrupt row rather than failing the whole list.
            }
        }

        return documents;
    }

    private bool IsRunFullyCached(RunDocument doc)
    {
        // A run with no stages passes this check and is listed.
        foreach (Guid encounterId in doc.StageIds)
        {
            EncounterDocument? encounter = LoadCachedEncounter(encounterId);
            if (encounter is null)
            {
                return false;
            }
            // Each stage needs both its encounter and the room that encounter names; a missing
            // room hides the run just as a missing encounter does.
            if (LoadCachedRoom(encounter.RoomId) is null)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>Loads a previously cached encounter so an offline run can re-derive a stage.</summary>
    public EncounterDocument? LoadCachedEncounter(Guid contentId)
    {
        foreach ((Guid id, Guid versionId, int _) in _cache.LatestPerContent(CreatorContentType.Encounter))
        {
            // Only the first entry matching the id is considered; a missing or unparsable row for
            // it returns null without looking further.
            if (id != contentId)
            {
                continue;
            }

            string? raw = _cache.LoadRawItem(CreatorContentType.Encounter, id, versionId);
            if (raw is null)
            {
                return null;
            }

            try
            {
                using JsonDocument doc = JsonDocument.Parse(raw);
                ContentItemDto? item = JsonSerializer.Deserialize<ContentItemDto>(doc.RootElement.GetRawText());
                if (item is null)
                {
                    return null;
                }

                (EncounterDocument? document, string? error) = EncounterApiMapper.TryMaterialize(item);
                // A mapping error yields null, so callers see an unreadable cached row the same
                // way as an absent one.
                return error is null ? document : null;
            }
            catch (JsonException)
            {
                return null;
            }
        }

        return null;
    }

    /// <summary>Loads a previously cached room template by content id.</summary>
    public RoomDocument? LoadCachedRoom(Guid contentId)
    {
        foreach ((Guid id, Guid versionId, int _) in _cache.LatestPerContent(CreatorContentType.Room))
        {
            if (id != contentId)
            {
                continue;
            }

            string? raw = _cache.LoadRawItem(CreatorContentType.Room, id, versionId);
            if (raw is null)
            {
                return null;
            }

            try
            {
                using JsonDocument doc = JsonDocument.Parse(raw);
                ContentItemDto? item = JsonSerializer.Deserialize<ContentItemDto>(doc.RootElement.GetRawText());
                if (item is null)
                {
                    return null;
                }

                (RoomDocument? document, string? error) = RoomApiMapper.TryMaterialize(item);
                // Same rule as for encounters: a mapping error reads as not cached.
                return error is null ? document : null;
            }
            catch (JsonException)
            {
                return null;
            }
        }

        return null;
    }

    /// <summary>
    /// Fetches a single asset blob and caches the bytes under the path's file name.
    /// </summary>
    public async Task<(bool Ok, byte[]? Bytes, string? Error)> FetchAssetAsync(string assetPath, CancellationToken ct = default)
    {
        // All leading slashes are removed, e.g. "/assets/art/boss.png" becomes
        // "assets/art/boss.png", which is fetched relative to the client.
        string path = assetPath.TrimStart('/');
        (bool ok, byte[]? bytes, string? error) = await _client.FetchBytesAsync(path, ct).ConfigureAwait(false);
        if (!ok || bytes is null)
        {
            return (false, null, error ?? "Asset fetch failed.");
        }

        // The cache key is the file name alone, e.g. "boss.png", so two paths ending in the same
        // file name share one cache entry.
        string assetId = Path.GetFileName(path);
        // A path ending in a slash has an empty file name. The bytes are still returned but are
        // not cached.
        if (assetId.Length > 0)
        {
            _cache.SaveAsset(assetId, bytes);
        }

        return (true, bytes, null);
    }

    /// <summary>Returns a cached asset's bytes, or <see langword="null"/> when it was never fetched.</summary>
    public byte[]? LoadCachedAsset(string assetId) => _cache.LoadAsset(assetId);

    private static ContentItemDto? ParseItem(JsonElement? root)
    {
        // A missing root or any JSON value other than an object counts as malformed, without
        // attempting deserialization.
        if (root is null || root.Value.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<ContentItemDto>(root.Value.GetRawText());
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// A failed result carries no document in any of the four slots.
    /// </summary>
    private static DownloadResult Fail(string message) => new(false, message, null!, null!, null!, null!);
}
