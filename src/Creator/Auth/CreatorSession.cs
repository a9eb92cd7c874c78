namespace Melreren.Creator.Auth;

/// <summary>
/// The signed-in player as this box knows them. The access and refresh tokens travel together: losing one without the other would leave the client holding a token it can
/// neither use nor replace, which is worse than a clean sign-out.
/// </summary>
public sealed class CreatorSession
{
    /// <summary>The access token's assumed lifetime, for treating one as expired without asking the server.</summary>
    public static readonly TimeSpan AccessTtl = TimeSpan.FromMinutes(15);

    /// <summary>How early a token counts as expired, so one about to run out is refreshed first rather than spent on a request the server would refuse.</summary>
    public static readonly TimeSpan ExpirySkew = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Defaults to an empty string rather than null, so a session built without this value still
    /// compares and serializes without null checks.
    /// </summary>
    public string PlayerId { get; init; } = "";

    /// <summary>
    /// Compared ordinally against the server's username when a session is restored.
    /// </summary>
    public string Username { get; init; } = "";

    /// <summary>The JWT access token, presented as a bearer credential on authenticated requests.</summary>
    public string AccessToken { get; set; } = "";

    /// <summary>The refresh token, exchanged to obtain a new pair.</summary>
    public string RefreshToken { get; set; } = "";

    /// <summary>When <see cref="AccessToken"/> is assumed to stop being honoured, reckoned from <see cref="AccessTtl"/> when the token was received.</summary>
    public DateTime AccessTokenExpiresAtUtc { get; set; }

    /// <summary>Whether the access token has passed — or is close enough to passing that using it is a gamble.</summary>
    public bool IsExpired => DateTime.UtcNow >= AccessTokenExpiresAtUtc - ExpirySkew;
}
