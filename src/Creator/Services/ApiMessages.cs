/*
 * Maps an API error to user-facing text, falling back to the server's message or a generic line.
 */
using Melreren.Creator.Api;

namespace Melreren.Creator.Services;

/// <summary>
/// Human-readable messages for the API's error codes.
/// </summary>
public static class ApiMessages
{
    /// <summary>
    /// A rate_limited error without RetryAfterSeconds skips the first arm and lands in the default.
    /// </summary>
    public static string Friendly(ApiError error) => error.Code switch
    {
        "rate_limited" when error.RetryAfterSeconds is int s => $"Too many attempts. Try again in about {s} seconds.",
        "unauthenticated" => "Your session expired. Sign in again and try again.",
        _ => string.IsNullOrWhiteSpace(error.Message) ? "The request failed." : error.Message,
    };
}
