using Melreren.Creator.Api;

namespace Melreren.Creator.Auth;

/// <summary>
/// Outcome of a register, login, or recover attempt. Carries a display message that is meant to be shown as-is.
/// </summary>
/// <param name="Ok">Whether the operation succeeded.</param>
/// <param name="Message">A message fit to display directly.</param>
/// <param name="Session">The established session on success; <c>null</c> on failure.</param>
/// <param name="RecoveryCode">The one-time recovery code — set only for a brand-new account, shown once and never stored.</param>
public sealed record CreatorAuthResult(bool Ok, string Message, CreatorSession? Session = null, string? RecoveryCode = null)
{
    /// <summary>
    /// The recovery code is passed through only here; nothing in this record writes it anywhere.
    /// </summary>
    public static CreatorAuthResult Success(string message, CreatorSession? session = null, string? recoveryCode = null)
    {
        return new CreatorAuthResult(true, message, session, recoveryCode);
    }

    public static CreatorAuthResult Fail(ApiError error)
    {
        // A blank or whitespace-only server message falls back to a generic one, so a failure
        // never shows an empty line to the player.
        return new CreatorAuthResult(false, string.IsNullOrWhiteSpace(error.Message) ? "Something went wrong." : error.Message);
    }
}
