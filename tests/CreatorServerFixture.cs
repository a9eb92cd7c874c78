/*
 * Starts the creator server as a child dotnet process on a free loopback port, waits until its
 * readiness endpoint answers, and kills it on Dispose. The nested Client wires the game's creator
 * services to that server in one fixed way. Each client gets its own temporary folder, which is
 * deleted when the client is disposed. The server dll must already be built in Debug under
 * stubs/CreatorServer in the solution tree; otherwise the readiness wait times out and throws.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Melreren.Creator.Api;
using Melreren.Creator.Auth;
using Melreren.Creator.Persistence;
using Melreren.Creator.Services;
using Melreren.Settings;

namespace Melreren.Tests;

/// <summary>Starts the creator server stand-in on a free loopback port for the online tests.</summary>
public sealed class CreatorServerFixture : IDisposable
{
    private readonly Process _server;

    public string BaseUrl { get; }

    public CreatorServerFixture()
    {
        // Walks up from the test binaries' folder until it finds the one holding Melreren.sln. If
        // no ancestor holds it, the walk reaches the root and fails with an exception.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "Melreren.sln"))) dir = dir.Parent!;
        var dll = Path.Combine(dir.FullName, "stubs", "CreatorServer", "bin", "Debug", "net10.0", "CreatorServer.dll");
        // Binding port 0 makes the OS pick a free port; the listener is stopped at once so the
        // server can bind that number.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseUrl = $"http://127.0.0.1:{port}";
        // The update-check test expects the server to report the --LatestVersion value given here.
        _server = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --urls {BaseUrl} --LatestVersion 9.9.9")
        {
            RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
        })!;
        // Standard output is read asynchronously into an empty handler so the child never stalls
        // on a full pipe. Standard error is read only if startup fails.
        _server.OutputDataReceived += (_, _) => { };
        _server.BeginOutputReadLine();
        using var http = new HttpClient();
        // Polls the readiness endpoint every 200 ms for up to 30 seconds. .Result wraps a failed
        // request in AggregateException, which is swallowed so polling goes on; the first success
        // returns from the constructor.
        for (var started = Stopwatch.StartNew(); started.Elapsed < TimeSpan.FromSeconds(30); Thread.Sleep(200))
        {
            try { if (http.GetAsync(BaseUrl + "/health/ready").Result.IsSuccessStatusCode) return; }
            catch (AggregateException) { }
        }
        // Reaching this line means the server never answered ready; its error output goes into the
        // exception message.
        throw new InvalidOperationException("The creator server stand-in did not start: " + _server.StandardError.ReadToEnd());
    }

    /// <summary>The game's creator services as GameContext joins them, on throwaway folders.</summary>
    public sealed class Client : IDisposable
    {
        /// <summary>
        /// A GUID-named temp folder per client keeps the session file, drafts, sync records and
        /// cache of each test apart.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "melreren-creator-" + Guid.NewGuid().ToString("N"));

        public Client(string baseUrl)
        {
            Api = new CreatorApiClient(new GameSettings { CreatorApiBaseUrl = baseUrl });
            Auth = new CreatorAuthService(Api, new CreatorTokenStore(Path.Combine(_root, "session.json")));
            // Auth is built with Api, and only afterwards does Api get Auth as its token source,
            // so the two refer to each other.
            Api.TokenSource = Auth;
            var connectivity = new ConnectivityService(Api);
            Drafts = new LocalContentRepository(Path.Combine(_root, "Drafts"));
            Sync = new ContentSyncStore(_root);
            // Publish, Download, Community and Conflict share the same Api, Auth and Sync
            // instances, so ids recorded by a publish are the ones the conflict checker later
            // reads.
            Publish = new PublishService(Drafts, Api, Auth, Sync, connectivity);
            Download = new DownloadService(Api, new CommunityContentCache(Path.Combine(_root, "Cache")));
            Community = new CommunityService(Api, Auth);
            Conflict = new ConflictChecker(Api, Sync);
        }

        public CreatorApiClient Api { get; }
        public CreatorAuthService Auth { get; }
        public LocalContentRepository Drafts { get; }
        public ContentSyncStore Sync { get; }
        public PublishService Publish { get; }
        public DownloadService Download { get; }
        public CommunityService Community { get; }
        public ConflictChecker Conflict { get; }

        public void Dispose()
        {
            Api.Dispose();
            // Deletes the whole folder tree, including everything the services wrote under it.
            if (Directory.Exists(_root)) Directory.Delete(_root, true);
        }
    }

    public void Dispose()
    {
        // Kill(true) stops the whole process tree, not only the dotnet host.
        _server.Kill(true);
        _server.Dispose();
    }
}
