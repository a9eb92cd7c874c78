using Melreren.Creator.Api;
using Melreren.Creator.Api.Dtos;
using Melreren.Creator.Domain;

namespace Melreren.Creator.Services;

/// <summary>Everything the community browser can filter on. Immutable; the screen replaces it wholesale.</summary>
public sealed record CommunityQuery(
    CreatorContentType? Type = null,
    string Query = "",
    string Tag = "",
    CommunitySort Sort = CommunitySort.Newest,
    int Limit = 12,
    int Offset = 0);
