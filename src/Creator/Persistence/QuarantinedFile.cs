namespace Melreren.Creator.Persistence;

/// <summary>
/// Immutable record of a file that was quarantined during a recovery scan.
/// Reported so the UI can surface corruption without blocking the app.
/// </summary>
public sealed record QuarantinedFile(string OriginalPath, string QuarantinedPath, string Reason);
