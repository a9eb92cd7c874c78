using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Melreren.Creator.Api;
using Melreren.Creator.Api.Dtos;
using Melreren.Creator.Auth;
using Melreren.Creator.Domain;

namespace Melreren.Creator.Services;

public sealed record CommunityPage(IReadOnlyList<CommunityItemDto> Items, bool HasMore, string? Error);

public sealed record CommunityTagsResult(IReadOnlyList<TagCountDto> Tags, string? Error);

/// <summary>Outcome of a community action (favorite/report) — friendly text from the shared mapping.</summary>
public sealed record CommunityActionResult(bool Ok, string Message);

public sealed record FavoritesResult(bool Ok, string? Error, IReadOnlySet<Guid> FavoriteIds);

/// <summary>Report reasons — must match <c>Melreren.Server.Application.Community.ReportReasons.Values</c>.
/// A drifting wire token would 422 (server allow-list), so keep these identical.</summary>
public static class ReportReasons
{
    /// <summary>
    /// The first item of each pair is the wire token sent as "reason", and the second is display
    /// text only.
    /// </summary>
    public static readonly (string Value, string Label)[] All =
    {
        ("inappropriate_name", "Inappropriate name"),
        ("inappropriate_content", "Inappropriate content"),
        ("harassment", "Harassment"),
        ("spam", "Spam"),
        ("broken_content", "Broken content"),
        ("other", "Other"),
    };
}

/// <summary>
/// Community behaviors. The server is authoritative — this class only maps the UI's typed queries
/// onto the wire, sends them through the Phase-2A transport, and turns envelopes into friendly
/// results. It never decides what is visible or sorted: those come back from the server.
/// </summary>
public sealed class CommunityService
{
    private readonly CreatorApiClient _client;
    private readonly CreatorAuthService _auth;

    public CommunityService(CreatorApiClient client, CreatorAuthService auth)
    {
        _client = client;
        _auth = auth;
    }

    /// <summary>Url segment for a <see cref="CreatorContentType"/>. The enum's numbers never go on
    /// the wire — these named tokens do, matching the server's <c>ContentTypes</c> allow-list.
    /// A drifting wire name 422s server-side.</summary>
    public static string WireType(CreatorContentType type) => type switch
    {
        CreatorContentType.Run => "run",
        CreatorContentType.Room => "room",
        CreatorContentType.Enemy => "enemy",
        CreatorContentType.Encounter => "encounter",
        _ => "?",
    };

    /// <summary>
    /// Inverse of WireType. On an unknown or null token it returns false but still sets type to
    /// Run, so callers must check the return value before using type.
    /// </summary>
    public static bool TryFromWire(string? wire, out CreatorContentType type)
    {
        switch (wire)
        {
            case "run": type = CreatorContentType.Run; return true;
            case "room": type = CreatorContentType.Room; return true;
            case "enemy": type = CreatorContentType.Enemy; return true;
            case "encounter": type = CreatorContentType.Encounter; return true;
            default: type = CreatorContentType.Run; return false;
        }
    }

    /// <summary>
    /// Never throws for server or parse failures: an error envelope, a non-object root or bad JSON
    /// all come back as an empty page with Error set and HasMore false.
    /// </summary>
    public async Task<CommunityPage> BrowseAsync(CommunityQuery query, CancellationToken ct = default)
    {
        var response = await _client.SendAsync(HttpMethod.Get, BuildBrowsePath(query), ct: ct).ConfigureAwait(false);
        if (response.Error is { } error)
        {
            return new CommunityPage(Array.Empty<CommunityItemDto>(), HasMore: false, ApiMessages.Friendly(error));
        }

        if (response.Root is not { ValueKind: JsonValueKind.Object } root)
        {
            return new CommunityPage(Array.Empty<CommunityItemDto>(), false, "The server response was malformed.");
        }

        try
        {
            var page = JsonSerializer.Deserialize<CommunityListDto>(root.GetRawText());
            var items = page?.Items ?? new List<CommunityItemDto>();
            // This mirrors the clamp in BuildBrowsePath, so the comparison uses the limit that was
            // actually sent. A Limit of 0 sends limit=1, and 500 sends 100.
            var limit = Math.Clamp(query.Limit, 1, 100);
            // A full page is read as "more may follow". If the last page is exactly full, the next
            // request returns an empty page.
            return new CommunityPage(items, items.Count == limit, null);
        }
        catch (JsonException)
        {
            return new CommunityPage(Array.Empty<CommunityItemDto>(), false, "The server response was malformed.");
        }
    }

    /// <summary>The distinct, case-normalized tags the server says are on public content, for the
    /// browse tag-filter dropdown — sourced rather than hardcoded, so the list always reflects real
    /// data and never offers a tag that would match nothing.</summary>
    public async Task<CommunityTagsResult> GetTagsAsync(CancellationToken ct = default)
    {
        var response = await _client.SendAsync(HttpMethod.Get, $"{CreatorApiClient.Prefix}/community/tags", ct: ct).ConfigureAwait(false);
        if (response.Error is { } error)
        {
            return new CommunityTagsResult(Array.Empty<TagCountDto>(), ApiMessages.Friendly(error));
        }

        try
        {
            var list = JsonSerializer.Deserialize<TagsListDto>(response.Root!.Value.GetRawText());
            return new CommunityTagsResult(list?.Tags ?? new List<TagCountDto>(), null);
        }
        catch (JsonException)
        {
            return new CommunityTagsResult(Array.Empty<TagCountDto>(), "The server response was malformed.");
        }
    }

    public async Task<CommunityActionResult> SetFavoriteAsync(
        CreatorContentType type, Guid contentId, bool favorite, CancellationToken ct = default)
    {
        // The session is checked before any request, so a signed-out user gets a prompt and no
        // call is made.
        if (!_auth.HasSession)
        {
            return new CommunityActionResult(false, "Sign in to favorite community content.");
        }

        // One path serves both directions: POST adds the favorite and DELETE removes it.
        var method = favorite ? HttpMethod.Post : HttpMethod.Delete;
        var response = await _client.SendAsync(method, FavoritePath(type, contentId), requiresAuthentication: true, ct: ct).ConfigureAwait(false);
        if (response.Error is { } error)
        {
            return new CommunityActionResult(false, ApiMessages.Friendly(error));
        }

        return new CommunityActionResult(true, favorite ? "Added to favorites." : "Removed from favorites.");
    }

    /// <summary>
    /// The user's saved content ids, fetched from <c>GET /me/favorites</c> when a hydrated page
    /// needs the hearts reconciled server-side (the cached set only learns from this session's own
    /// actions, so without this a favorite from another device never shows checked).
    /// </summary>
    public async Task<FavoritesResult> LoadFavoritesAsync(CancellationToken ct = default)
    {
        // Every failure returns an empty set rather than null, so callers can test membership
        // without checking Ok first.
        if (!_auth.HasSession)
        {
            return new FavoritesResult(false, "Sign in", new HashSet<Guid>());
        }

        // Only the first 100 favorites are fetched. Ids beyond that are absent from the set, so
        // their hearts show unchecked.
        var response = await _client
            .SendAsync(HttpMethod.Get, $"{CreatorApiClient.Prefix}/me/favorites?limit=100", requiresAuthentication: true, ct: ct)
            .ConfigureAwait(false);
        if (response.Error is { } error)
        {
            return new FavoritesResult(false, ApiMessages.Friendly(error), new HashSet<Guid>());
        }

        try
        {
            var page = JsonSerializer.Deserialize<CommunityListDto>(response.Root!.Value.GetRawText());
            var ids = new HashSet<Guid>();
            foreach (var item in page?.Items ?? new List<CommunityItemDto>())
            {
                ids.Add(item.Id);
            }

            return new FavoritesResult(true, null, ids);
        }
        catch (JsonException)
        {
            return new FavoritesResult(false, "The server response was malformed.", new HashSet<Guid>());
        }
    }

    public async Task<CommunityActionResult> ReportAsync(
        CreatorContentType type, Guid contentId, string reason, string? details, CancellationToken ct = default)
    {
        if (!_auth.HasSession)
        {
            return new CommunityActionResult(false, "Sign in to report community content.");
        }

        // The reason is sent as given. It should be a Value from ReportReasons.All, not a Label.
        var body = new JsonObject { ["reason"] = reason };
        // Details that are null, empty or whitespace-only are left out of the body. Otherwise they
        // are sent trimmed.
        if (!string.IsNullOrWhiteSpace(details))
        {
            body["details"] = details.Trim();
        }

        var response = await _client.SendAsync(
            HttpMethod.Post, $"{CreatorApiClient.Prefix}/content/{WireType(type)}/{contentId}/report", JsonSerializer.SerializeToElement(body), requiresAuthentication: true, ct: ct).ConfigureAwait(false);
        if (response.Error is { } error)
        {
            return new CommunityActionResult(false, ApiMessages.Friendly(error));
        }

        return new CommunityActionResult(true, "Report sent. Thanks for keeping the community safe.");
    }

    private static string FavoritePath(CreatorContentType type, Guid contentId) =>
        $"{CreatorApiClient.Prefix}/content/{WireType(type)}/{contentId}/favorite";

    /// <summary>Builds the browse query string. Every value is client-controlled filter input; the
    /// server is still authoritative and sanitizes its own forms of them.</summary>
    public static string BuildBrowsePath(CommunityQuery q)
    {
        // The limit and offset parameters are always appended, so the path always ends with a
        // query string.
        var sb = new StringBuilder("/api/v1/community/content?");
        var first = true;
        // Empty values are dropped entirely instead of being sent as "key=", so an unset filter
        // leaves that parameter off the URL.
        void Add(string key, string value)
        {
            if (value.Length == 0)
            {
                return;
            }

            // The value is escaped here, and the key is not. Keys must stay plain literals.
            sb.Append(first ? string.Empty : "&").Append(key).Append('=').Append(Uri.EscapeDataString(value));
            first = false;
        }

        Add("type", q.Type is { } t ? WireType(t) : string.Empty);
        Add("q", q.Query.Trim());
        // Tags are lowercased to match the case-normalized tags that GetTagsAsync lists.
        Add("tag", q.Tag.Trim().ToLowerInvariant());
        // Newest is sent by omitting sort, so it relies on being the server's default order. Other
        // values go as the lowercased enum name, for example "downloads" for Downloads.
        Add("sort", q.Sort == CommunitySort.Newest ? string.Empty : q.Sort.ToString().ToLowerInvariant());
        sb.Append(first ? string.Empty : "&").Append("limit=").Append(Math.Clamp(q.Limit, 1, 100))
          .Append("&offset=").Append(Math.Max(0, q.Offset));
        return sb.ToString();
    }
}
