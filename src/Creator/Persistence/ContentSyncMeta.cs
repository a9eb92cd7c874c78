namespace Melreren.Creator.Persistence;

/// <summary>
/// Per-content association with a remote community content item.
/// Mutable mirror only; the authoritative version lives on the remote platform.
/// </summary>
public sealed record ContentSyncMeta(
    Guid RemoteContentId,
    Guid LastRemoteVersionId,
    int LastRemoteVersionNumber,
    string LastPublishedHash,
    DateTime LastPublishedAtUtc,
    string Visibility);
