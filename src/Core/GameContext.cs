/*
 * Builds and holds the services that screens share: input, settings, audio, UI theme and canvas,
 * run saves and run state, the creator content, account and network services, and the reaper
 * sprite sheet. The constructor wires them in dependency order, loading settings before the audio
 * manager and API client read them, and linking the API client and auth service to each other.
 * PublishCheckedAsync chains the conflict check, the publish and the thumbnail upload, and Dispose
 * frees the held resources at most once.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using MonoGame.Aseprite;
using Melreren.Audio;
using Melreren.Creator.Api;
using Melreren.Creator.Auth;
using Melreren.Creator.Persistence;
using Melreren.Creator.Services;
using Melreren.Input;
using Melreren.Roguelike;
using Melreren.Saves;
using Melreren.Screens;
using Melreren.Settings;
using Melreren.UI;

namespace Melreren.Core;

/// <summary>Shared, screen-owned services. Owns all GPU resources; screens hold a reference.</summary>
public class GameContext : System.IDisposable
{
    private bool _disposed;

    public GraphicsDevice Graphics { get; }
    public SpriteBatch Batch { get; }
    public ContentManager Content { get; }
    public InputManager Input { get; }
    public SettingsManager Settings { get; }
    public AudioManager Audio { get; }
    public UiTheme Theme { get; }
    public UiCanvas Canvas { get; }
    public SpriteSheet ReaperSheet { get; }
    /// <summary>
    /// Stays null until assembly code sets it, so any reader must handle the null case.
    /// </summary>
    public GameplayScreen? Gameplay { get; internal set; }
    public RunSaveStore SaveStore { get; } = new();
    public RunManager Run { get; private set; } = new();
    public LocalContentRepository CreatorRepository { get; }
    public CreatorApiClient CreatorApi { get; }
    public CreatorAuthService CreatorAuth { get; }
    public ConnectivityService CreatorConnectivity { get; }
    public ContentSyncStore CreatorSync { get; }
    public CommunityContentCache CreatorCache { get; }
    public PublishService CreatorPublish { get; }
    public DownloadService CreatorDownload { get; }
    public CommunityService CreatorCommunity { get; }
    public ConflictChecker CreatorConflict { get; }
    public GameUpdateChecker UpdateCheck { get; }

    public GameContext(GraphicsDevice graphics, SpriteBatch batch, ContentManager content)
    {
        Graphics = graphics;
        Batch = batch;
        Content = content;
        Input = new InputManager();
        Settings = new SettingsManager();
        // Must run before AudioManager and CreatorApiClient are built, since both take the loaded
        // settings.
        Settings.Load();
        Audio = new AudioManager(Settings, content);
        Theme = new UiTheme(content);
        Canvas = new UiCanvas(graphics, batch);
        CreatorRepository = new LocalContentRepository();
        var tokenStore = new CreatorTokenStore();
        CreatorApi = new CreatorApiClient(Settings.Current);
        CreatorAuth = new CreatorAuthService(CreatorApi, tokenStore);
        // The API client and the auth service need each other; the client is built first, then
        // handed to auth, and auth is assigned back as the client's token source.
        CreatorApi.TokenSource = CreatorAuth;
        CreatorConnectivity = new ConnectivityService(CreatorApi);
        // When the auth session is cleared, connectivity is told that authentication is required
        // again.
        CreatorAuth.SessionCleared += () => CreatorConnectivity.MarkAuthenticationRequired();
        CreatorSync = new ContentSyncStore();
        CreatorCache = new CommunityContentCache();
        CreatorPublish = new PublishService(CreatorRepository, CreatorApi, CreatorAuth, CreatorSync, CreatorConnectivity);
        CreatorDownload = new DownloadService(CreatorApi, CreatorCache);
        CreatorCommunity = new CommunityService(CreatorApi, CreatorAuth);
        CreatorConflict = new ConflictChecker(CreatorApi, CreatorSync);
        UpdateCheck = new GameUpdateChecker(CreatorApi);

        // The stream is disposed when the constructor ends, after the sprite sheet has been
        // created from the loaded file.
        using var reaperStream = TitleContainer.OpenStream("Content/LittleReaper.aseprite");
        var reaperAse = AsepriteDotNet.IO.AsepriteFileLoader.FromStream("Content/LittleReaper.aseprite", reaperStream, true);
        // The sheet is built from the file's layers with these four names, on the given graphics
        // device.
        ReaperSheet = reaperAse.CreateSpriteSheet(Graphics, new[] { "Reaper EFX", "Weapon", "Reaper", "EFX" });
    }

    /// <summary>
    /// Replaces the whole run manager rather than resetting it, so anything holding the previous
    /// Run instance keeps the old state.
    /// </summary>
    public void BeginRun(long seed) { Run = new RunManager(); Run.NewRun(seed); }

    /// <summary>
    /// The forges' publish path: the conflict check first (a server copy newer than this draft's
    /// last publish stops it), then the publish, then the item's thumbnail. The PNG is made before
    /// the first await, on the calling (graphics) thread.
    /// </summary>
    public async Task<PublishResult> PublishCheckedAsync(Creator.Domain.CreatorContentType type, Guid localId, Func<Task<PublishResult>> publish)
    {
        byte[] png = ThumbnailPng.Generate(type, Graphics);
        var conflict = await CreatorConflict.CheckAsync(type, localId);
        // A newer server copy ends the call with a failed result carrying the checker's message,
        // and the PNG made above goes unused.
        if (conflict.Status == ConflictStatus.RemoteNewer) return new PublishResult(false, conflict.Message!);
        var result = await publish();
        // The thumbnail is uploaded only when the publish succeeded and returned a remote id; the
        // upload does not change the returned result.
        if (result.Ok && result.RemoteContentId is { } remoteId)
            await CreatorPublish.UploadThumbnailAsync(type, remoteId, png);
        return result;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Set first so a second Dispose call does nothing. Only the resources listed below are
        // released here; the input sampler is stopped first so it no longer polls SDL once the
        // game shuts SDL down.
        _disposed = true;
        Input.StopSampler();
        CreatorApi.Dispose();
        Audio.Dispose();
        Canvas.Dispose();
        // The sheet's texture is reached through its atlas and freed here, since this context
        // created it.
        ReaperSheet.TextureAtlas.Texture.Dispose();
    }
}
