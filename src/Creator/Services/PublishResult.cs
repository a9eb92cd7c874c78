/*
 * Outcome of a publish attempt, with an optional remote content id and version.
 */
namespace Melreren.Creator.Services;

public sealed record PublishResult(
    bool Ok,
    string Message,
    Guid? RemoteContentId = null,
    int? VersionNumber = null);
