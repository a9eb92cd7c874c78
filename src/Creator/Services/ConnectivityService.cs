/*
 * Tracks whether the Creator server can be reached, as a state plus status text that change only
 * when a caller asks for a check. CheckAsync starts RunCheckAsync and keeps its task in _inFlight,
 * so callers who overlap share one request. RunCheckAsync sends an unauthenticated GET to the
 * readiness endpoint and maps the outcome onto State, StatusText and LastCheckedUtc.
 * MarkAuthenticationRequired lets other code set the sign-in state directly, and IsStale tells
 * callers when a new check is due.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Melreren.Creator.Api;

namespace Melreren.Creator.Services;

/// <summary>
/// Visible server connectivity. Checks only when asked -- never polls continuously, and the
/// editor stays usable in every state.
/// </summary>
public sealed class ConnectivityService
{
    /// <summary>
    /// Age limit for IsStale: 61 seconds after the last check, IsStale is true.
    /// </summary>
    private const double StaleSeconds = 60;

    private readonly CreatorApiClient _client;
    private Task? _inFlight;

    public ConnectivityService(CreatorApiClient client)
    {
        _client = client;
    }

    public CreatorConnectionState State { get; private set; } = CreatorConnectionState.Unknown;
    public DateTime LastCheckedUtc { get; private set; }
    public string StatusText { get; private set; } = "not checked yet";

    public bool IsStale =>
        State == CreatorConnectionState.Unknown ||
        (DateTime.UtcNow - LastCheckedUtc).TotalSeconds > StaleSeconds;

    /// <summary>Marks that the server asked for sign-in.</summary>
    public void MarkAuthenticationRequired()
    {
        State = CreatorConnectionState.AuthenticationRequired;
        StatusText = "sign in required";
        LastCheckedUtc = DateTime.UtcNow;
    }

    /// <summary>Sends one readiness check; a call while a check is running returns that check.</summary>
    public Task CheckAsync(CancellationToken ct = default)
    {
        // Only a check that is still running is reused; a completed task falls through, so a new
        // request is sent.
        if (_inFlight is { IsCompleted: false } inFlight)
        {
            return inFlight;
        }

        Task task = RunCheckAsync(ct);
        _inFlight = task;
        return task;
    }

    private async Task RunCheckAsync(CancellationToken ct)
    {
        try
        {
            // No request is sent without configuration; the state goes straight to Offline.
            if (!_client.IsConfigured)
            {
                State = CreatorConnectionState.Offline;
                StatusText = "API not configured";
                LastCheckedUtc = DateTime.UtcNow;
                return;
            }

            State = CreatorConnectionState.Checking;
            ApiResponse response = await _client
                .SendAsync(HttpMethod.Get, "/health/ready", requiresAuthentication: false, ct: ct)
                .ConfigureAwait(false);
            LastCheckedUtc = DateTime.UtcNow;

            if (response.Error is { } error)
            {
                // Network and timeout errors mean Offline; any other error code means
                // ServerUnavailable.
                if (error.Code is "network_unavailable" or "timeout")
                {
                    State = CreatorConnectionState.Offline;
                    StatusText = "offline - local editing is available";
                }
                else
                {
                    State = CreatorConnectionState.ServerUnavailable;
                    StatusText = "server unavailable - local editing is available";
                }
                return;
            }

            State = CreatorConnectionState.Online;
            StatusText = "online";
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // This cancellation did not come from the caller's token, such as one raised inside
            // the client, so it counts as Offline.
            State = CreatorConnectionState.Offline;
            StatusText = "offline - local editing is available";
            LastCheckedUtc = DateTime.UtcNow;
        }
        catch (OperationCanceledException)
        {
            // When the caller cancels, the state returns to Unknown so IsStale stays true, and
            // LastCheckedUtc keeps its earlier value.
            State = CreatorConnectionState.Unknown;
            StatusText = "not checked yet";
        }
    }
}
