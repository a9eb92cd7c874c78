/*
 * Runs the game's creator services against a live server process that CreatorServerFixture starts
 * once for this class. The tests cover registering, signing in, recovering an account, publishing
 * and downloading rooms and runs, favorites and reports, conflict checks, token refresh, offline
 * errors and the update check. Each test builds its own Client, so session files, drafts and
 * caches sit in separate temporary folders while the server's data is shared. Names and markers
 * get random suffixes so tests don't see each other's accounts or content. Tests that need an
 * account go through SignedIn, which registers a fresh user and asserts that it worked.
 */
using System.Net.Http;
using Melreren.Creator.Api;
using Melreren.Creator.Domain;
using Melreren.Creator.Mapping;
using Melreren.Creator.Services;
using Melreren.Core;
using Melreren.Input;
using Melreren.Liquids;
using Melreren.Screens;
using Microsoft.Xna.Framework.Input;
using Xunit;

namespace Melreren.Tests;

/// <summary>
/// xUnit builds one CreatorServerFixture for this class and passes the same instance to every
/// test's constructor, so all tests here talk to a single server.
/// </summary>
public sealed class CreatorOnlineTests : IClassFixture<CreatorServerFixture>
{
    private readonly CreatorServerFixture _server;

    public CreatorOnlineTests(CreatorServerFixture server) => _server = server;

    /// <summary>
    /// Returns "u" plus the first 10 hex digits of a new GUID, an 11-character name, so repeated
    /// runs against the same server never ask for a username that is already taken.
    /// </summary>
    private static string NewName() => "u" + Guid.NewGuid().ToString("N")[..10];

    private async Task<CreatorServerFixture.Client> SignedIn()
    {
        var client = new CreatorServerFixture.Client(_server.BaseUrl);
        // A session is present right after registering, as the first test shows by restoring it at
        // once. A failed registration stops the test here rather than in a later call.
        Assert.True((await client.Auth.RegisterAsync(NewName(), "4321", "test")).Ok);
        return client;
    }

    /// <summary>
    /// Builds a default room with one cell set to "frost" and one 8 by 3 water region, so publish
    /// and download round trips carry both cell and liquid data.
    /// </summary>
    private static RoomDocument Room(string name)
    {
        var room = RoomDocument.CreateDefault();
        room.Name = name;
        room.SetCell(10, 40, "frost");
        room.LiquidRegions.Add(new LiquidRegionData { X = 20, Y = 50, Width = 8, Height = 3, LiquidId = "water" });
        return room;
    }

    /// <summary>Types the code and PIN into the game's Recover form and presses Enter; returns the code it submits.</summary>
    private static string? SubmittedByRecoverForm(string code, string pin)
    {
        string? submitted = null;
        // The panel's submit callback receives three values; only the second, which holds the
        // form's first field, is kept.
        var panel = new CreatorAuthPanel { OnSubmit = (_, fieldA, _) => submitted = fieldA };
        panel.Show(CreatorAuthPanel.Mode.Recover);
        var input = new InputManager();
        void Frame(string text, Keys key = Keys.None) => MenuTests.FormFrame(input, panel, text, key);
        // The code goes into the first field, Down moves focus to the second, the PIN is typed
        // there, and Enter submits. If any step doesn't reach the form, submitted stays null.
        Frame(code);
        Frame("", Keys.Down);
        Frame(pin);
        Frame("", Keys.Enter);
        return submitted;
    }

    [Fact]
    public async Task AccountRegistersSignsOutSignsInAndRecovers()
    {
        using var client = new CreatorServerFixture.Client(_server.BaseUrl);
        string name = NewName();
        // The registration result carries the recovery code that is used further down to reset the
        // PIN.
        var registered = await client.Auth.RegisterAsync(name, "1234", "test");
        Assert.True(registered.Ok);
        Assert.True(await client.Auth.RestoreSessionAsync());

        Assert.True((await client.Auth.LogoutAsync()).Ok);
        Assert.False(client.Auth.HasSession);

        // A wrong PIN must fail and leave the client signed out.
        Assert.False((await client.Auth.LoginAsync(name, "9999")).Ok);
        Assert.False(client.Auth.HasSession);
        Assert.True((await client.Auth.LoginAsync(name, "1234")).Ok);
        Assert.Equal(name, client.Auth.Session!.Username);

        // The code first passes through the real Recover form, which must submit exactly what was
        // typed. Recovery then sets PIN 555555, so the old PIN 1234 must stop working and the new
        // one must work.
        var typed = SubmittedByRecoverForm(registered.RecoveryCode!, "555555");
        Assert.Equal(registered.RecoveryCode, typed);
        Assert.True((await client.Auth.RecoverAsync(typed!, "555555")).Ok);
        Assert.False((await client.Auth.LoginAsync(name, "1234")).Ok);
        Assert.True((await client.Auth.LoginAsync(name, "555555")).Ok);
    }

    [Fact]
    public async Task PublishedRoomIsFoundInTheCommunityAndDownloadsAsTheSameRoom()
    {
        using var client = await SignedIn();
        // The 8-hex-digit marker in the room name lets the community search match only this room,
        // even with other tests' content on the shared server. Assert.Single fails on zero or
        // several hits.
        string marker = Guid.NewGuid().ToString("N")[..8];
        var room = Room("Flooded " + marker);
        client.Drafts.Save(room);
        var published = await client.Publish.PublishRoomAsync(room.Id);
        Assert.True(published.Ok, published.Message);

        var page = await client.Community.BrowseAsync(new CommunityQuery(CreatorContentType.Room, marker, "", CommunitySort.Downloads));
        Assert.Null(page.Error);
        var found = Assert.Single(page.Items);
        Assert.Equal(published.RemoteContentId, found.Id);
        // The same search restricted to enemies must come back empty, showing that the content
        // type filter applies.
        Assert.Empty((await client.Community.BrowseAsync(new CommunityQuery(CreatorContentType.Enemy, marker))).Items);

        var downloaded = await client.Download.FetchRoomAsync(found.Id);
        Assert.True(downloaded.Ok, downloaded.Message);
        // Rooms are compared through their canonical JSON body, so the downloaded copy must equal
        // the saved room in every field that body carries.
        Assert.Equal(RoomApiMapper.CanonicalBodyJson(room), RoomApiMapper.CanonicalBodyJson(downloaded.Room!));
    }

    [Fact]
    public async Task RunPublishesItsStagesFirstAndDownloadsThroughTheManifest()
    {
        using var client = await SignedIn();
        var room = Room("Run room");
        var encounter = EncounterDocument.CreateDefault(room.Id);
        encounter.Name = "Run stage";
        encounter.Placements.Add(new EnemyPlacement { ArchetypeId = "shooter", X = 400, Y = 600 });
        var run = RunDocument.CreateDefault();
        run.Name = "Two stages";
        // The run lists the same encounter twice; both stages must map to one published encounter
        // id.
        run.StageIds.AddRange(new[] { encounter.Id, encounter.Id });
        client.Drafts.Save(room);
        client.Drafts.Save(encounter);
        client.Drafts.Save(run);

        // Publishing the run also publishes its encounter and room; the sync store then holds the
        // server id given to each local draft.
        var published = await client.Publish.PublishRunAsync(run.Id);
        Assert.True(published.Ok, published.Message);
        var remoteEncounter = client.Sync.Load(CreatorContentType.Encounter, encounter.Id)!.RemoteContentId;
        var remoteRoom = client.Sync.Load(CreatorContentType.Room, room.Id)!.RemoteContentId;

        var downloaded = await client.Download.FetchRunAsync(published.RemoteContentId!.Value);
        Assert.True(downloaded.Ok, downloaded.Message);
        // The downloaded run names server ids. Its encounter and room land in the download cache,
        // and the cached encounter points at the published room's id.
        Assert.Equal(new[] { remoteEncounter, remoteEncounter }, downloaded.Run!.StageIds);
        Assert.Equal(remoteRoom, client.Download.LoadCachedEncounter(remoteEncounter)!.RoomId);
        Assert.NotNull(client.Download.LoadCachedRoom(remoteRoom));
    }

    [Fact]
    public async Task FavoritesAndReportsNeedAKnownReason()
    {
        using var client = await SignedIn();
        var room = Room("Liked room");
        client.Drafts.Save(room);
        var id = (await client.Publish.PublishRoomAsync(room.Id)).RemoteContentId!.Value;

        Assert.True((await client.Community.SetFavoriteAsync(CreatorContentType.Room, id, true)).Ok);
        Assert.Contains(id, (await client.Community.LoadFavoritesAsync()).FavoriteIds);
        Assert.True((await client.Community.SetFavoriteAsync(CreatorContentType.Room, id, false)).Ok);
        Assert.DoesNotContain(id, (await client.Community.LoadFavoritesAsync()).FavoriteIds);

        // ReportReasons.All[3] is a known reason and is accepted with a note; an unknown reason
        // string is refused.
        Assert.True((await client.Community.ReportAsync(CreatorContentType.Room, id, ReportReasons.All[3].Value, "ads")).Ok);
        Assert.False((await client.Community.ReportAsync(CreatorContentType.Room, id, "not_a_reason", null)).Ok);
    }

    [Fact]
    public async Task ConflictCheckSeesANewerServerVersion()
    {
        using var client = await SignedIn();
        var room = Room("Shared room");
        client.Drafts.Save(room);
        // Before publishing the room has no server copy; right after publishing, the stored sync
        // record matches the server.
        Assert.Equal(ConflictStatus.NeverPublished, (await client.Conflict.CheckAsync(CreatorContentType.Room, room.Id)).Status);
        var id = (await client.Publish.PublishRoomAsync(room.Id)).RemoteContentId!.Value;
        Assert.Equal(ConflictStatus.UpToDate, (await client.Conflict.CheckAsync(CreatorContentType.Room, room.Id)).Status);

        room.Name = "Edited elsewhere";
        // This PUT goes straight through the API client instead of PublishService, so the local
        // sync record is not updated and the server now holds a newer version than the one this
        // client published.
        var update = await client.Api.SendAsync(HttpMethod.Put, $"/api/v1/content/room/{id:N}", RoomApiMapper.BodyElement(room), requiresAuthentication: true);
        Assert.True(update.Ok);
        Assert.Equal(ConflictStatus.RemoteNewer, (await client.Conflict.CheckAsync(CreatorContentType.Room, room.Id)).Status);
    }

    [Fact]
    public async Task ExpiredAccessTokenIsRefreshedBeforeTheNextCall()
    {
        using var client = await SignedIn();
        var oldToken = client.Auth.Session!.AccessToken;
        // Setting the expiry one minute in the past makes the access token count as expired
        // without waiting.
        client.Auth.Session.AccessTokenExpiresAtUtc = DateTime.UtcNow.AddMinutes(-1);

        // RestoreSessionAsync must notice the expiry and get a new access token instead of reusing
        // the old one.
        Assert.True(await client.Auth.RestoreSessionAsync());
        Assert.NotEqual(oldToken, client.Auth.Session!.AccessToken);
        Assert.False(client.Auth.AccessTokenExpired);

        // This GET passes no requiresAuthentication argument, and the test expects an
        // "unauthenticated" error code back.
        var stale = await client.Api.SendAsync(HttpMethod.Get, "/api/v1/me");
        Assert.Equal("unauthenticated", stale.Error!.Code);
    }

    [Fact]
    public async Task UnreachableOrUnsetServerIsReportedWithoutThrowing()
    {
        // Binding to port 0 gets a free port from the OS. Stopping the listener leaves nothing
        // listening there, so a request to that port fails to connect.
        var closed = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        closed.Start();
        int port = ((System.Net.IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();
        using var offline = new CreatorApiClient(new Melreren.Settings.GameSettings { CreatorApiBaseUrl = $"http://127.0.0.1:{port} " });
        Assert.True(offline.IsConfigured);
        // The refused connection comes back as a result with the network_unavailable code, not as
        // an exception.
        Assert.Equal("network_unavailable", (await offline.SendAsync(HttpMethod.Get, "/health/ready")).Error!.Code);

        // An empty base URL leaves the client unconfigured, and sending through it returns a
        // failed result.
        using var unset = new CreatorApiClient(new Melreren.Settings.GameSettings { CreatorApiBaseUrl = "" });
        Assert.False(unset.IsConfigured);
        Assert.False((await unset.SendAsync(HttpMethod.Get, "/health/ready")).Ok);

        using var client = new CreatorServerFixture.Client(_server.BaseUrl);
        // A random GUID names no stored room, so the server answers 404 with the not_found code.
        var missing = await client.Api.SendAsync(HttpMethod.Get, $"/api/v1/content/room/{Guid.NewGuid()}");
        Assert.Equal(404, missing.StatusCode);
        Assert.Equal("not_found", missing.Error!.Code);
    }

    [Fact]
    public async Task UpdateCheckReadsTheServersVersion()
    {
        using var client = new CreatorServerFixture.Client(_server.BaseUrl);
        // The fixture started the server with --LatestVersion 9.9.9. The checker must read that
        // version back and report an update as available.
        var check = new GameUpdateChecker(client.Api);
        await check.CheckAsync();
        Assert.Equal("9.9.9", check.LatestVersion);
        Assert.True(check.UpdateAvailable);
    }
}
