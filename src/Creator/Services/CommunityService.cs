using Melreren.Creator.Api;
using Melreren.Creator.Api.Dtos;
using Melreren.Creator.Domain;

namespace Melreren.Creator.Services;

/// <summary>Sort options exposed by the community browser.</summary>
public enum CommunitySort { Newest, Popular }

/// <summary>Everything the community browser can filter on. Immutable; the screen replaces it wholesale.</summary>
public sealed record CommunityQuery(
    CreatorContentType? Type = null,
    string Query = "",
    string Tag = "",
    CommunitySort Sort = CommunitySort.Newest,
    int Limit = 12,
    int Offset = 0);

/// <summary>The screen-friendly outcome of one browse request.</summary>
public sealed record CommunityPage(
    IReadOnlyList<CommunityItemDto> Items,
    bool HasMore,
    string Error);
