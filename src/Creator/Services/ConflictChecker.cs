using System.Net.Http;
using System.Text.Json;
using Melreren.Creator.Api;
using Melreren.Creator.Domain;
using Melreren.Creator.Persistence;

namespace Melreren.Creator.Services;

/// <summary>
/// Message is set only for RemoteNewer and Unknown.
/// </summary>
public sealed record ConflictResult(ConflictStatus Status, string? Message = null)
{
    public static ConflictResult NeverPublished => new(ConflictStatus.NeverPublished);
    public static ConflictResult UpToDate => new(ConflictStatus.UpToDate);

    public static ConflictResult RemoteNewer(int localVersion, int remoteVersion) =>
        new(ConflictStatus.RemoteNewer, $"Server has version {remoteVersion}; your copy is at version {localVersion}.");

    public static ConflictResult Unknown(string message) => new(ConflictStatus.Unknown, message);
}

/// <summary>
/// Pull-based conflict detection (Phase 2B): compares the last version this machine published against
/// the version the server currently has. There is no push/realtime — the button that calls this is
/// the entire detection mechanism, and the designer re-calls it before Publish rather than trusting
/// a result minutes old.
/// </summary>
public sealed class ConflictChecker
{
    private readonly CreatorApiClient _client;
    private readonly ContentSyncStore _syncStore;

    public ConflictChecker(CreatorApiClient client, ContentSyncStore syncStore)
    {
        _client = client;
        _syncStore = syncStore;
    }

    /// <summary>
    /// The local draft id is only a key into the sync store. The server is queried by the stored
    /// RemoteContentId.
    /// </summary>
    public async Task<ConflictResult> CheckAsync(CreatorContentType type, Guid localDraftId, CancellationToken ct = default)
    {
        var meta = _syncStore.Load(type, localDraftId);
        // With no sync record there is nothing to compare against, so no request is made.
        if (meta is null)
        {
            return ConflictResult.NeverPublished;
        }

        var path = $"{CreatorApiClient.Prefix}/content/{CommunityService.WireType(type)}/{meta.RemoteContentId}";
        var response = await _client.SendAsync(HttpMethod.Get, path, ct: ct).ConfigureAwait(false);
        if (response.Error is { } error)
        {
            return ConflictResult.Unknown(ApiMessages.Friendly(error));
        }

        if (response.Root is not { ValueKind: JsonValueKind.Object } root)
        {
            return ConflictResult.Unknown("The server response was malformed.");
        }

        // A missing or null currentVersion, a missing versionNumber, or a number that isn't a
        // 32-bit integer all end up here.
        if (!root.TryGetProperty("currentVersion", out var current)
            || current.ValueKind != JsonValueKind.Object
            || !current.TryGetProperty("versionNumber", out var verEl)
            || !verEl.TryGetInt32(out var remoteVersion))
        {
            return ConflictResult.Unknown("That content has no published version yet.");
        }

        // Only a strictly higher remote number counts as newer. For example, remote 5 against
        // local 4 is RemoteNewer, while 4 against 4, or 3 against 4, is UpToDate.
        return remoteVersion > meta.LastRemoteVersionNumber
            ? ConflictResult.RemoteNewer(meta.LastRemoteVersionNumber, remoteVersion)
            : ConflictResult.UpToDate;
    }
}
