/*
 * Describes failed API calls and wraps HTTP results. An ApiError comes from one of three places:
 * the JSON error envelope in a response body, a fixed message chosen by status code, or a
 * network-level failure. Each of these sets Retryable by its own rule. The ApiResponse factories
 * hold either a JSON root or an error, and Ok is true exactly when no error is set.
 */
using System.Text.Json;

namespace Melreren.Creator.Api;

public sealed record ApiError
{
    public required string Code { get; init; }

    public required string Message { get; init; }

    public int? HttpStatus { get; init; }

    public string? RequestId { get; init; }

    public IReadOnlyList<ApiIssue> Issues { get; init; } = Array.Empty<ApiIssue>();

    public int? RetryAfterSeconds { get; init; }

    public bool Retryable { get; init; }

    /// <summary>
    /// Returns null for a blank body, malformed JSON, a non-object root, or a missing or non-object
    /// "error" member, which leaves the caller free to fall back to FromHttp. Issues are read from
    /// the root object, beside "error" rather than inside it.
    /// </summary>
    public static ApiError? TryParseEnvelope(int status, string body)
    {
        if (string.IsNullOrWhiteSpace(body)) return null;
        try
        {
            using var document = JsonDocument.Parse(body);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("error", out var error) ||
                error.ValueKind != JsonValueKind.Object)
                return null;
            var issues = new List<ApiIssue>();
            if (root.TryGetProperty("issues", out var issueArray) && issueArray.ValueKind == JsonValueKind.Array)
                foreach (var issue in issueArray.EnumerateArray())
                {
                    if (issue.ValueKind != JsonValueKind.Object) continue;
                    issues.Add(new ApiIssue(
                        Str(issue, "path"),
                        Str(issue, "code"),
                        Str(issue, "message")));
                    // Stops after 100 issues, so any further entries are dropped.
                    if (issues.Count >= 100) break;
                }
            // A missing or empty code becomes "unknown". Only 502, 503 and 504 count as retryable,
            // so a 500 envelope is not retried.
            return new ApiError
            {
                Code = Str(error, "code") is { Length: > 0 } c ? c : "unknown",
                Message = Str(error, "message"),
                HttpStatus = status,
                RequestId = error.TryGetProperty("requestId", out var reqId) && reqId.ValueKind == JsonValueKind.String ? reqId.GetString() : null,
                Issues = issues,
                RetryAfterSeconds = null,
                Retryable = status is 502 or 503 or 504,
            };
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public static ApiError FromHttp(int status)
    {
        // Cases are tried in order: 503 matches ">= 500", while 404 falls through to the generic
        // message.
        var message = status switch
        {
            413 => "The upload is too large.",
            429 => "Too many requests. Please wait a moment and try again.",
            >= 500 => "The MelreRen service is unavailable. Your local draft is safe.",
            _ => "The server returned an unexpected response.",
        };
        return new ApiError
        {
            Code = $"http_{status}",
            Message = message,
            HttpStatus = status,
            Retryable = status is 502 or 503 or 504,
        };
    }

    public static ApiError Network(string code, string message) => new()
    {
        Code = code,
        Message = message,
        Retryable = code is "network_unavailable" or "timeout",
    };

    /// <summary>
    /// A missing or non-string property yields "" rather than null, so Message can be empty.
    /// </summary>
    private static string Str(JsonElement obj, string name) =>
        obj.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString()! : "";
}

public sealed class ApiResponse
{
    public int StatusCode { get; }

    public JsonElement? Root { get; }

    public ApiError? Error { get; }

    public bool Ok => Error is null;

    private ApiResponse(int statusCode, JsonElement? root, ApiError? error)
    {
        StatusCode = statusCode;
        Root = root;
        Error = error;
    }

    public static ApiResponse Success(int statusCode, JsonElement? root) => new(statusCode, root, null);

    /// <summary>
    /// A network error has no HttpStatus, so StatusCode becomes 0.
    /// </summary>
    public static ApiResponse Failure(ApiError error) => new(error.HttpStatus ?? 0, null, error);
}
