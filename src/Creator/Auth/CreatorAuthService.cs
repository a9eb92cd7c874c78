using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using Melreren.Creator.Api;
using Melreren.Creator.Api.Dtos;

namespace Melreren.Creator.Auth;

/// <summary>
/// The player's account against the Creator Studio API: register, sign in, recover a lost PIN, silent session restoration, and explicit sign-out.
/// </summary>
public sealed class CreatorAuthService : ICreatorTokenSource
{
    private readonly CreatorApiClient _client;
    private readonly CreatorTokenStore _store;

    // At most one refresh is in flight, and concurrent callers join the one already running rather than starting their own. The shared request is not
    // tied to any single caller's cancellation token, so a waiter cannot cancel the work out from under the others.
    private Task<bool>? _refreshInFlight;

    public CreatorAuthService(CreatorApiClient client, CreatorTokenStore store)
    {
        _client = client;
        _store = store;
        Session = store.Load();
    }

    /// <summary>Raised when a session is established or its tokens are refreshed.</summary>
    public event Action? SessionEstablished;

    public event Action? SessionCleared;

    /// <summary>The signed-in player's identity and current tokens, or <c>null</c> when signed out.</summary>
    public CreatorSession? Session { get; private set; }

    public bool HasSession => Session is not null;

    string? ICreatorTokenSource.AccessToken => Session?.AccessToken;

    /// <summary>
    /// Whether the cached access token has passed, or is about to pass, the instant the server will stop honouring it.
    /// </summary>
    public bool AccessTokenExpired => Session is not null && Session.IsExpired;

    /// <summary>
    /// Trades the refresh token for a new pair and stores that pair. A rejected token invalidates the session and clears it; a transient failure keeps
    /// the session. Overlapping calls share a single request.
    /// </summary>
    public Task<bool> RefreshAsync(CancellationToken ct) => RefreshNowAsync(ct);

    /// <summary>
    /// Forces an access token refresh regardless of the cached token's apparent remaining life. Returns whether the attempt produced a usable token.
    /// </summary>
    public Task<bool> RefreshNowAsync(CancellationToken ct = default)
    {
        // If the previous refresh has already finished, its task is replaced by a new attempt, so
        // a stale result is never handed to a new caller.
        Task<bool>? inFlight = _refreshInFlight;
        if (inFlight is not null && !inFlight.IsCompleted)
        {
            return inFlight;
        }

        // The reading of _refreshInFlight and the store into it are two separate steps. Joining
        // only works for callers that arrive on the same thread or in sequence.
        Task<bool> attempt = RunRefreshAsync(ct);
        _refreshInFlight = attempt;
        return attempt;
    }

    private async Task<bool> RunRefreshAsync(CancellationToken ct)
    {
        CreatorSession? session = Session;
        if (session is null || string.IsNullOrWhiteSpace(session.RefreshToken))
        {
            return false;
        }

        using JsonDocument body = JsonSerializer.SerializeToDocument(new
        {
            refreshToken = session.RefreshToken,
        });
        // Passes default rather than ct so one waiter giving up does not cancel the request the
        // other waiters share.
        ApiResponse response = await _client.SendAsync(HttpMethod.Post, "/api/v1/auth/refresh", body.RootElement, requiresAuthentication: false, default)
            .ConfigureAwait(false);

        if (response.Error is { } error)
        {
            // A rejected or expired refresh token genuinely invalidates the session (the user signed out elsewhere,
            // or the server forgot the id). Transient failures — a rebooting host, an unplugged adapter — must not
            // strand the player on a sign-in screen while a perfectly usable token sits on disk, so those leave the
            // session intact and let the next reachable attempt succeed.
            switch (error.Code)
            {
                case "invalid_refresh_token":
                case "unauthenticated":
                    // Only these two codes end the session. Every other error, such as a timeout
                    // or a 5xx, returns false and leaves the tokens stored.
                    ClearSession();
                    break;
            }

            return false;
        }

        // A success body that is missing or will not deserialize counts as a failed refresh, and
        // the current session stays as it was.
        TokenPairDto? pair = Parse<TokenPairDto>(response.Root);
        if (pair is null)
        {
            return false;
        }

        // The expiry is reckoned on this device from AccessTtl, not read from the token. A pair
        // received at 12:00:00 is assumed to expire at 12:15:00 and counts as expired from
        // 12:14:30.
        Session = new CreatorSession
        {
            PlayerId = session.PlayerId,
            Username = session.Username,
            AccessToken = pair.AccessToken,
            RefreshToken = pair.RefreshToken,
            AccessTokenExpiresAtUtc = DateTime.UtcNow + CreatorSession.AccessTtl,
        };
        // The file is saved before the event fires, so a listener that reloads from the store sees
        // the new pair.
        _store.Save(Session);
        SessionEstablished?.Invoke();
        return true;
    }

    public async Task<CreatorAuthResult> RegisterAsync(string username, string pin, string deviceName, CancellationToken ct = default)
    {
        using JsonDocument body = JsonSerializer.SerializeToDocument(new
        {
            username,
            pin,
            deviceName,
        });
        ApiResponse response = await _client.SendAsync(HttpMethod.Post, "/api/v1/auth/register", body.RootElement, requiresAuthentication: false, ct)
            .ConfigureAwait(false);

        if (response.Error is { } error)
        {
            return CreatorAuthResult.Fail(error);
        }

        AuthTokensDto? tokens = Parse<AuthTokensDto>(response.Root);
        // A session is established only when there is a user and a non-blank access token.
        if (tokens?.User is null || string.IsNullOrWhiteSpace(tokens.AccessToken))
        {
            // A 2xx with no playable body is a server/contract fault, not a user error — present it generically rather than as the API's reason.
            return CreatorAuthResult.Fail(new ApiError { Code = "internal", Message = "Unexpected response from the server." });
        }

        // The session is set, saved and announced before the result is built, so the result
        // carries the new session.
        EstablishSession(tokens.User, tokens.AccessToken, tokens.RefreshToken);

        // The recovery code is returned exactly once, on registration. It is held only on the result record; the session and the token store never see it.
        return CreatorAuthResult.Success("Account created.", Session, tokens.RecoveryCode);
    }

    public async Task<CreatorAuthResult> LoginAsync(string username, string pin, CancellationToken ct = default)
    {
        using JsonDocument body = JsonSerializer.SerializeToDocument(new
        {
            username,
            pin,
        });
        ApiResponse response = await _client.SendAsync(HttpMethod.Post, "/api/v1/auth/login", body.RootElement, requiresAuthentication: false, ct)
            .ConfigureAwait(false);

        if (response.Error is { } error)
        {
            return CreatorAuthResult.Fail(error);
        }

        AuthTokensDto? tokens = Parse<AuthTokensDto>(response.Root);
        if (tokens?.User is null || string.IsNullOrWhiteSpace(tokens.AccessToken))
        {
            return CreatorAuthResult.Fail(new ApiError { Code = "internal", Message = "Unexpected response from the server." });
        }

        EstablishSession(tokens.User, tokens.AccessToken, tokens.RefreshToken);
        return CreatorAuthResult.Success("Signed in as " + tokens.User.Username + ".", Session);
    }

    public async Task<CreatorAuthResult> LogoutAsync(CancellationToken ct = default)
    {
        if (!HasSession)
        {
            // Logout must not send a request when there is no signed-in identity to revoke.
            return CreatorAuthResult.Success("Not signed in.");
        }

        ApiResponse response = await _client.SendAsync(HttpMethod.Post, "/api/v1/auth/logout", body: null, requiresAuthentication: true, ct)
            .ConfigureAwait(false);

        // Local token material is removed whatever the server answered, so a failed request does not leave a valid refresh token behind.
        ClearSession();

        // Only a 5xx is reported as the server being unreachable. Any other error still counts as
        // an ordinary sign-out, because the local session is already gone.
        if (response.Error is { HttpStatus: >= 500 })
        {
            return new CreatorAuthResult(true, "Signed out locally; the server could not be reached.");
        }

        return CreatorAuthResult.Success("Signed out.");
    }

    public async Task<CreatorAuthResult> RecoverAsync(string recoveryCode, string pin, CancellationToken ct = default)
    {
        using JsonDocument body = JsonSerializer.SerializeToDocument(new
        {
            recoveryCode,
            pin,
        });
        ApiResponse response = await _client.SendAsync(HttpMethod.Post, "/api/v1/auth/recover", body.RootElement, requiresAuthentication: false, ct)
            .ConfigureAwait(false);

        if (response.Error is { } error)
        {
            return CreatorAuthResult.Fail(error);
        }

        // Recovery resets the PIN; it does not establish a session, so the caller sends the player back to sign-in.
        return CreatorAuthResult.Success("PIN updated. Sign in with your new PIN.");
    }

    /// <summary>
    /// Confirms the cached session against the server and picks up a changed username, without re-prompting for credentials. A definitive rejection
    /// clears the local session; a transient failure keeps it.
    /// </summary>
    /// <returns><c>true</c> when the server confirmed the session.</returns>
    public async Task<bool> RestoreSessionAsync(CancellationToken ct = default)
    {
        if (!HasSession)
        {
            return false;
        }

        ApiResponse response = await _client.SendAsync(HttpMethod.Get, "/api/v1/me", body: null, requiresAuthentication: true, ct)
            .ConfigureAwait(false);

        if (response.Error is { } error)
        {
            // 403 is an action-level refusal (scope, read-only mode, ownership); it never invalidates the session.
            bool definitiveAuthFailure = error.HttpStatus == (int)HttpStatusCode.Unauthorized
                                         || error.Code is "unauthenticated" or "invalid_refresh_token";
            if (definitiveAuthFailure)
            {
                ClearSession();
            }

            return false;
        }

        UserDto? me = Parse<UserDto>(response.Root);
        // The session is rebuilt only when the username differs under an ordinal comparison, so a
        // change of case alone also counts. The player id is taken from the server at the same
        // time.
        if (me is not null && !string.Equals(me.Username, Session.Username, StringComparison.Ordinal))
        {
            CreatorSession current = Session;
            Session = new CreatorSession
            {
                PlayerId = me.Id,
                Username = me.Username,
                AccessToken = current.AccessToken,
                RefreshToken = current.RefreshToken,
                AccessTokenExpiresAtUtc = current.AccessTokenExpiresAtUtc,
            };
            _store.Save(Session);
        }

        return true;
    }

    /// <summary>
    /// Drops the session and its persisted refresh token. Also the recovery path when the server reports the session invalid.
    /// </summary>
    public void ClearSession()
    {
        // With no session there is nothing to do. SessionCleared fires once per cleared session
        // and never on a repeat call.
        if (Session is null)
        {
            return;
        }

        // Session is nulled before the file is deleted, so the in-memory state is already signed
        // out even if the delete fails.
        Session = null;
        _store.Clear();
        SessionCleared?.Invoke();
    }

    private void EstablishSession(UserDto user, string accessToken, string refreshToken)
    {
        Session = new CreatorSession
        {
            PlayerId = user.Id,
            Username = user.Username,
            AccessToken = accessToken,
            RefreshToken = refreshToken,
            AccessTokenExpiresAtUtc = DateTime.UtcNow + CreatorSession.AccessTtl,
        };
        _store.Save(Session);
        SessionEstablished?.Invoke();
    }

    /// <summary>
    /// Returns null when there is no body or the JSON does not match T. Only JsonException is
    /// caught.
    /// </summary>
    private static T? Parse<T>(JsonElement? root)
        where T : class
    {
        if (root is not { } element)
        {
            return null;
        }

        try
        {
            return element.Deserialize<T>();
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
