using System;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Melreren.Creator.Api;

namespace Melreren.Core;

/// <summary>Queries GET /api/v1/game/version and exposes the latest published game version. Non-fatal: an
/// unconfigured client, a missing version endpoint, or a failed request just leaves LatestVersion unchanged.</summary>
public sealed class GameUpdateChecker
{
    /// <summary>A fetched version older than this is considered stale.</summary>
    private const double StaleSeconds = 3600;

    private readonly CreatorApiClient _client;
    private Task? _inFlight;

    public GameUpdateChecker(CreatorApiClient client) => _client = client;

    /// <summary>The newest released version reported by the server, or null if unknown.</summary>
    public string? LatestVersion { get; private set; }

    /// <summary>When LatestVersion was last fetched successfully (UTC). Default if never fetched this session.</summary>
    public DateTime LastCheckedUtc { get; private set; }

    /// <summary>True when the server reports a version newer than the running build.</summary>
    public bool UpdateAvailable => LatestVersion != null && GameVersion.Compare(LatestVersion, GameVersion.Current) > 0;

    /// <summary>True when there is no fetched version yet, or the last fetch is older than StaleSeconds.</summary>
    public bool IsStale => (DateTime.UtcNow - LastCheckedUtc).TotalSeconds > StaleSeconds;

    /// <summary>While a fetch is in flight, callers share that task; otherwise a new fetch is started.</summary>
    public Task CheckAsync(CancellationToken ct = default)
    {
        Task? current = _inFlight;
        // A finished or faulted task is replaced; only one still in progress is shared.
        if (current != null && !current.IsCompleted)
        {
            return current;
        }

        Task next = RunCheckAsync(ct);
        _inFlight = next;
        return next;
    }

    private async Task RunCheckAsync(CancellationToken ct)
    {
        try
        {
            // Without a configured client this returns quietly and LatestVersion stays as it was.
            if (!_client.IsConfigured)
            {
                return;
            }

            ApiResponse response = await _client.SendAsync(System.Net.Http.HttpMethod.Get,
                "/api/v1/game/version", null, false, ct).ConfigureAwait(false);

            // Any error, missing field, or non-string value leaves the previous value and
            // timestamp as they were.
            if (response.Error == null && response.Root is JsonElement root
                && root.TryGetProperty("latestVersion", out JsonElement value)
                && value.ValueKind == JsonValueKind.String)
            {
                LatestVersion = value.GetString();
                LastCheckedUtc = DateTime.UtcNow;
            }
        }
        catch (OperationCanceledException)
        {
            // Cancelling resets the timestamp, so IsStale is true again and the next caller
            // fetches anew.
            LastCheckedUtc = default;
        }
    }
}
