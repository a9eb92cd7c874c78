using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Melreren.Settings;

namespace Melreren.Creator.Api;

/// <summary>
/// The creator services' one HTTP client: JSON in and out against
/// <see cref="GameSettings.CreatorApiBaseUrl"/>, errors turned into <see cref="ApiError"/>s, and
/// bearer tokens from <see cref="TokenSource"/>, refreshed when expired and once on a 401.
/// </summary>
public sealed class CreatorApiClient : IDisposable
{
    public const string Prefix = "/api/v1";

    private readonly HttpClient _http;
    private readonly Uri? _baseUri;

    /// <summary>Set after construction: the auth service that supplies tokens also uses this client.</summary>
    public ICreatorTokenSource? TokenSource { get; set; }

    /// <summary>True when the base URL is an absolute http(s) address.</summary>
    public bool IsConfigured => _baseUri is not null;

    public CreatorApiClient(GameSettings settings)
    {
        var url = (settings.CreatorApiBaseUrl ?? "").Trim();
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
        {
            _baseUri = uri;
        }
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(Math.Max(1, settings.CreatorApiTimeoutSeconds)) };
    }

    public Task<ApiResponse> SendAsync(HttpMethod method, string path, JsonElement? body = null,
        bool requiresAuthentication = false, CancellationToken ct = default)
        => SendCoreAsync(() =>
        {
            var request = new HttpRequestMessage(method, Resolve(path));
            if (body is { } json)
            {
                request.Content = new StringContent(json.GetRawText(), Encoding.UTF8, "application/json");
            }
            return request;
        }, requiresAuthentication, ct);

    /// <summary>Sends raw bytes, a PNG thumbnail, as the body.</summary>
    public Task<ApiResponse> SendBinaryAsync(HttpMethod method, string path, byte[] content, bool authenticated, CancellationToken ct)
        => SendCoreAsync(() =>
        {
            var request = new HttpRequestMessage(method, Resolve(path)) { Content = new ByteArrayContent(content) };
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("image/png");
            return request;
        }, authenticated, ct);

    /// <summary>Downloads bytes from a path relative to the base address, or from an absolute URL.</summary>
    public async Task<(bool Ok, byte[]? Bytes, string? Error)> FetchBytesAsync(string path, CancellationToken ct)
    {
        if (!IsConfigured && !Uri.IsWellFormedUriString(path, UriKind.Absolute))
        {
            return (false, null, "The creator service is not configured.");
        }
        try
        {
            using var response = await _http.GetAsync(Resolve(path), ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                return (false, null, ApiError.FromHttp((int)response.StatusCode).Message);
            }
            return (true, await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false), null);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return (false, null, "The request timed out.");
        }
        catch (HttpRequestException)
        {
            return (false, null, "The creator service could not be reached.");
        }
    }

    private Uri Resolve(string path) =>
        Uri.TryCreate(path, UriKind.Absolute, out var absolute) && absolute.Scheme.StartsWith("http", StringComparison.Ordinal)
            ? absolute
            : new Uri(_baseUri!, path);

    private async Task<ApiResponse> SendCoreAsync(Func<HttpRequestMessage> build, bool authenticated, CancellationToken ct)
    {
        if (!IsConfigured)
        {
            return ApiResponse.Failure(ApiError.Network("network_unavailable", "The creator service is not configured."));
        }

        try
        {
            if (authenticated && TokenSource is { AccessTokenExpired: true } expired)
            {
                await expired.RefreshAsync(ct).ConfigureAwait(false);
            }

            var response = await SendOnceAsync(build, authenticated, ct).ConfigureAwait(false);
            if (authenticated && response.StatusCode == 401 && TokenSource is { } source
                && await source.RefreshAsync(ct).ConfigureAwait(false))
            {
                // One retry with the refreshed token; a second 401 stands.
                response = await SendOnceAsync(build, authenticated, ct).ConfigureAwait(false);
            }
            return response;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return ApiResponse.Failure(ApiError.Network("timeout", "The request timed out."));
        }
        catch (HttpRequestException)
        {
            return ApiResponse.Failure(ApiError.Network("network_unavailable", "The creator service could not be reached."));
        }
    }

    private async Task<ApiResponse> SendOnceAsync(Func<HttpRequestMessage> build, bool authenticated, CancellationToken ct)
    {
        using var request = build();
        if (authenticated && !string.IsNullOrEmpty(TokenSource?.AccessToken))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", TokenSource.AccessToken);
        }

        using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        int status = (int)response.StatusCode;
        string text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        if (response.IsSuccessStatusCode)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return ApiResponse.Success(status, null);
            }
            try
            {
                using var document = JsonDocument.Parse(text);
                return ApiResponse.Success(status, document.RootElement.Clone());
            }
            catch (JsonException)
            {
                return ApiResponse.Failure(new ApiError { Code = "malformed_response", Message = "The server response was malformed.", HttpStatus = status });
            }
        }

        var error = ApiError.TryParseEnvelope(status, text) ?? ApiError.FromHttp(status);
        if (response.StatusCode == HttpStatusCode.TooManyRequests && response.Headers.RetryAfter?.Delta is { } delta)
        {
            error = error with { RetryAfterSeconds = (int)Math.Ceiling(delta.TotalSeconds) };
        }
        return ApiResponse.Failure(error);
    }

    public void Dispose() => _http.Dispose();
}
