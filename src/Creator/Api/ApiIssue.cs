namespace Melreren.Creator.Api;

/// <summary>
/// One field-level validation problem, addressed the way the UI displays it: <c>path</c> names the field (<c>"user.status"</c>), <c>code</c> is stable for
/// programmatic handling, and <c>message</c> is safe to show on its own.
/// </summary>
public sealed record ApiIssue(string Path, string Code, string Message);
