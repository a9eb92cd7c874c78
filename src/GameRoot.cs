/*
 * Creates the game window and builds every screen once, then wires the screens together through
 * callbacks so that most navigation requests end in a ScreenManager.ChangeTo call with the same
 * pair of 0.35 arguments. All screens share one GameContext, which carries input, audio, settings,
 * the save store and the current run. The gameplay screen is also stored on that context.
 * LoadContent must finish before Update or Draw runs, because both use the context and screen
 * manager it creates. Each frame clamps the time step, feeds input and audio, updates the active
 * screen, then consumes pending typed text. Shutdown releases owned resources once, whether it is
 * reached through UnloadContent or through Dispose.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Melreren.Core;
using Melreren.Creator.Domain;
using Melreren.Creator.Runtime;
using Melreren.Screens;
using Melreren.Settings;
using Melreren.UI;
using Melreren.Roguelike;

namespace Melreren
{
    public class GameRoot : Game
    {
        /// <summary>
        /// Created in the constructor because the graphics device manager has to exist before the
        /// game starts running.
        /// </summary>
        private readonly GraphicsDeviceManager _graphics;
        private SpriteBatch _sb;

        /// <summary>
        /// Null until LoadContent runs. This is why the text input handler in the constructor uses
        /// a null check.
        /// </summary>
        private GameContext _ctx;
        /// <summary>
        /// Assigned only after every callback is wired. The lambdas read this field when they are
        /// invoked, not when they are created, so they work as long as none fires before
        /// SetInitial.
        /// </summary>
        private ScreenManager _screens;

        /// <summary>
        /// Each screen is created once and reused on every visit, so navigating back to a screen
        /// re-enters the same object.
        /// </summary>
        private MainMenuScreen _mainMenu;
        private LoadGameScreen _loadGame;
        private GameplayScreen _gameplay;
        private SettingsScreen _settings;
        private CreditsScreen _credits;
        private CreatorHubScreen _creatorHub;
        private RoomForgeScreen _roomForge;
        private EnemyForgeScreen _enemyForge;
        private EncounterForgeScreen _encounterForge;
        private RunForgeScreen _runForge;
        private CommunityBrowserScreen _community;
        private CreatorPlaytestScreen _playtest;
        private RunSummaryScreen _summary;

        /// <summary>
        /// Set on the first call to DisposeOwnedResources, so the second call from UnloadContent or
        /// Dispose returns at once.
        /// </summary>
        private bool _resourcesDisposed;

        public GameRoot()
        {
            // These are starting sizes only. At the end of LoadContent, ApplyVideoSettings passes
            // the saved settings to this same manager.
            _graphics = new GraphicsDeviceManager(this)
            {
                PreferredBackBufferWidth = 1280,
                PreferredBackBufferHeight = 720,
            };
            Content.RootDirectory = "Content";
            IsFixedTimeStep = true;
            Window.Title = "Melreren";
            IsMouseVisible = true;
            // Forwards each typed character to input as a one-character string. Characters typed
            // before LoadContent creates the context are dropped.
            Window.TextInput += (_, e) => _ctx?.Input.AddText(e.Character.ToString());
        }

        protected override void LoadContent()
        {
            _sb = new SpriteBatch(GraphicsDevice);
            UiTextures.Create(GraphicsDevice);

            // The context is built before any screen, because every screen constructor takes it.
            _ctx = new GameContext(GraphicsDevice, _sb, Content);
            _gameplay = new GameplayScreen(_ctx);
            // Set before the other screens are constructed.
            _ctx.Gameplay = _gameplay;
            _mainMenu = new MainMenuScreen(_ctx);
            _loadGame = new LoadGameScreen(_ctx);
            _settings = new SettingsScreen(_ctx);
            _credits = new CreditsScreen(_ctx);
            _creatorHub = new CreatorHubScreen(_ctx);
            _roomForge = new RoomForgeScreen(_ctx);
            _enemyForge = new EnemyForgeScreen(_ctx);
            _encounterForge = new EncounterForgeScreen(_ctx);
            _runForge = new RunForgeScreen(_ctx);
            _community = new CommunityBrowserScreen(_ctx);
            _playtest = new CreatorPlaytestScreen(_ctx);
            _summary = new RunSummaryScreen(_ctx);

            _mainMenu.OnNewGame = seed =>
            {
                _gameplay.StartRun(seed);
                _screens.ChangeTo(_gameplay, 0.35f, 0.35f);
            };
            _mainMenu.OnContinue = () =>
            {
                // ReturnTo is set on every opening so that a screen reachable from several places,
                // such as settings from the menu or from gameplay, is told its origin. The
                // OnBackNavigate handlers only switch to whatever target the screen hands back.
                _loadGame.ReturnTo = _mainMenu;
                _screens.ChangeTo(_loadGame, 0.35f, 0.35f);
            };
            _loadGame.OnBackNavigate = target =>
            {
                _screens.ChangeTo(target, 0.35f, 0.35f);
            };
            _loadGame.OnLoadSlot = slot =>
            {
                var data = _ctx.SaveStore.Load(slot);
                // A failed load leaves the player on the load screen, with gameplay untouched.
                if (data == null)
                {
                    return;
                }
                _gameplay.RestoreRun(data);
                _screens.ChangeTo(_gameplay, 0.35f, 0.35f);
            };
            _mainMenu.OnOpenSettings = () =>
            {
                _settings.ReturnTo = _mainMenu;
                _screens.ChangeTo(_settings, 0.35f, 0.35f);
            };
            _mainMenu.OnOpenCredits = () =>
            {
                _credits.ReturnTo = _mainMenu;
                _screens.ChangeTo(_credits, 0.35f, 0.35f);
            };
            _mainMenu.OnOpenCreator = () =>
            {
                _creatorHub.ReturnTo = _mainMenu;
                _screens.ChangeTo(_creatorHub, 0.35f, 0.35f);
            };
            _mainMenu.OnQuit = () => Exit();
            _gameplay.OnQuitToMenu = () =>
            {
                // The run is marked abandoned before leaving, so it is not left as an ongoing run.
                _ctx.Run.MarkAbandoned();
                _screens.ChangeTo(_mainMenu, 0.35f, 0.35f);
            };
            _gameplay.OnQuitGame = () => Exit();
            _gameplay.OnRunEnded = win =>
            {
                // The summary receives the win flag and the current run before the transition
                // starts.
                _summary.Configure(win, _ctx.Run);
                _screens.ChangeTo(_summary, 0.35f, 0.35f);
            };
            _gameplay.OnOpenSettings = () =>
            {
                _settings.ReturnTo = _gameplay;
                _screens.ChangeTo(_settings, 0.35f, 0.35f);
            };
            _settings.OnBackNavigate = target =>
            {
                _screens.ChangeTo(target, 0.35f, 0.35f);
            };
            // Video changes are applied as soon as the settings screen reports them.
            _settings.OnVideoChange = ApplyVideoSettings;
            _credits.OnBackNavigate = target => _screens.ChangeTo(target, 0.35f, 0.35f);
            _creatorHub.OnBackNavigate = target => _screens.ChangeTo(target, 0.35f, 0.35f);
            _creatorHub.OnOpenRoomForge = () =>
            {
                _roomForge.ReturnTo = _creatorHub;
                _screens.ChangeTo(_roomForge, 0.35f, 0.35f);
            };
            _creatorHub.OnOpenRoom = id =>
            {
                _roomForge.ReturnTo = _creatorHub;
                // The draft is opened before the switch. Opening through OnOpenRoomForge skips
                // OpenDraft, so the forge keeps whatever draft it already had.
                _roomForge.OpenDraft(id);
                _screens.ChangeTo(_roomForge, 0.35f, 0.35f);
            };
            _creatorHub.OnOpenEnemyForge = () =>
            {
                _enemyForge.ReturnTo = _creatorHub;
                _screens.ChangeTo(_enemyForge, 0.35f, 0.35f);
            };
            _creatorHub.OnOpenEnemy = id =>
            {
                _enemyForge.ReturnTo = _creatorHub;
                _enemyForge.OpenDraft(id);
                _screens.ChangeTo(_enemyForge, 0.35f, 0.35f);
            };
            _creatorHub.OnOpenEncounterForge = () =>
            {
                _encounterForge.ReturnTo = _creatorHub;
                _screens.ChangeTo(_encounterForge, 0.35f, 0.35f);
            };
            _creatorHub.OnOpenEncounter = id =>
            {
                _encounterForge.ReturnTo = _creatorHub;
                _encounterForge.OpenDraft(id);
                _screens.ChangeTo(_encounterForge, 0.35f, 0.35f);
            };
            _creatorHub.OnOpenRunForge = () =>
            {
                _runForge.ReturnTo = _creatorHub;
                _screens.ChangeTo(_runForge, 0.35f, 0.35f);
            };
            _creatorHub.OnOpenRun = id =>
            {
                _runForge.ReturnTo = _creatorHub;
                _runForge.OpenDraft(id);
                _screens.ChangeTo(_runForge, 0.35f, 0.35f);
            };
            _creatorHub.OnOpenCommunity = () =>
            {
                _community.ReturnTo = _creatorHub;
                _screens.ChangeTo(_community, 0.35f, 0.35f);
            };
            _enemyForge.OnBackNavigate = target => _screens.ChangeTo(target, 0.35f, 0.35f);
            _roomForge.OnBackNavigate = target => _screens.ChangeTo(target, 0.35f, 0.35f);
            _encounterForge.OnBackNavigate = target => _screens.ChangeTo(target, 0.35f, 0.35f);
            _runForge.OnBackNavigate = target => _screens.ChangeTo(target, 0.35f, 0.35f);
            _community.OnBackNavigate = target => _screens.ChangeTo(target, 0.35f, 0.35f);

            // Shared by every forge and the community screen. Index 0 is the hub, 1 to 4 are the
            // room, enemy, encounter and run forges, and 5 is community. Any other index does
            // nothing. Index 0 sets no ReturnTo.
            Action<int> tab = idx =>
            {
                switch (idx)
                {
                    case 0: _screens.ChangeTo(_creatorHub, 0.35f, 0.35f); break;
                    case 1: _roomForge.ReturnTo = _creatorHub; _screens.ChangeTo(_roomForge, 0.35f, 0.35f); break;
                    case 2: _enemyForge.ReturnTo = _creatorHub; _screens.ChangeTo(_enemyForge, 0.35f, 0.35f); break;
                    case 3: _encounterForge.ReturnTo = _creatorHub; _screens.ChangeTo(_encounterForge, 0.35f, 0.35f); break;
                    case 4: _runForge.ReturnTo = _creatorHub; _screens.ChangeTo(_runForge, 0.35f, 0.35f); break;
                    case 5: _community.ReturnTo = _creatorHub; _screens.ChangeTo(_community, 0.35f, 0.35f); break;
                }
            };
            _roomForge.OnTabNavigate = tab;
            _enemyForge.OnTabNavigate = tab;
            _encounterForge.OnTabNavigate = tab;
            _runForge.OnTabNavigate = tab;
            _community.OnTabNavigate = tab;

            // A single playtest screen serves every source. OnReturnToForge is reassigned on each
            // launch, so returning goes to the screen that started the latest playtest. Null
            // placements and actions mean the room runs as authored.
            _roomForge.OnPlaytest = doc =>
            {
                _playtest.Prepare(doc, null, null);
                _playtest.OnReturnToForge = () => _screens.ChangeTo(_roomForge, 0.35f, 0.35f);
                _screens.ChangeTo(_playtest, 0.35f, 0.35f);
            };
            _encounterForge.OnPlaytest = (room, placements, actions) =>
            {
                _playtest.Prepare(room, placements, actions);
                _playtest.OnReturnToForge = () => _screens.ChangeTo(_encounterForge, 0.35f, 0.35f);
                _screens.ChangeTo(_playtest, 0.35f, 0.35f);
            };
            _runForge.OnPlaytest = stages =>
            {
                _playtest.PrepareRun(stages);
                _playtest.OnReturnToForge = () => _screens.ChangeTo(_runForge, 0.35f, 0.35f);
                _screens.ChangeTo(_playtest, 0.35f, 0.35f);
            };
            _enemyForge.OnPlaytest = enemy =>
            {
                // A single enemy is wrapped in a default room and placed 320 units to the right of
                // the spawn, at spawn height. For example, a spawn at (100, 200) puts the enemy at
                // (420, 200).
                RoomDocument playDoc = RoomDocument.CreateDefault();
                var p = new EnemyPlacement
                {
                    ArchetypeId = enemy.ArchetypeId,
                    SizeClass = enemy.SizeClass,
                    HpScale = enemy.HpScale,
                    SpeedScale = enemy.SpeedScale,
                    EssenceValue = enemy.EssenceValue,
                    X = playDoc.SpawnX + 320f,
                    Y = playDoc.SpawnY,
                };
                _playtest.Prepare(playDoc, new[] { p }, null);
                _playtest.OnReturnToForge = () => _screens.ChangeTo(_enemyForge, 0.35f, 0.35f);
                _screens.ChangeTo(_playtest, 0.35f, 0.35f);
            };

            _community.OnPlayRun = stages =>
            {
                _playtest.PrepareRun(stages);
                _playtest.OnReturnToForge = () => _screens.ChangeTo(_community, 0.35f, 0.35f);
                _screens.ChangeTo(_playtest, 0.35f, 0.35f);
            };
            _community.OnPlayRoom = doc =>
            {
                _playtest.Prepare(doc, null, null);
                _playtest.OnReturnToForge = () => _screens.ChangeTo(_community, 0.35f, 0.35f);
                _screens.ChangeTo(_playtest, 0.35f, 0.35f);
            };
            _community.OnPlayEncounter = (room, placements) =>
            {
                _playtest.Prepare(room, placements, null);
                _playtest.OnReturnToForge = () => _screens.ChangeTo(_community, 0.35f, 0.35f);
                _screens.ChangeTo(_playtest, 0.35f, 0.35f);
            };
            // Builds the same one-enemy room as the enemy forge playtest, but returns to the
            // community browser.
            _community.OnPlayEnemy = enemy =>
            {
                RoomDocument playDoc = RoomDocument.CreateDefault();
                var p = new EnemyPlacement
                {
                    ArchetypeId = enemy.ArchetypeId,
                    SizeClass = enemy.SizeClass,
                    HpScale = enemy.HpScale,
                    SpeedScale = enemy.SpeedScale,
                    EssenceValue = enemy.EssenceValue,
                    X = playDoc.SpawnX + 320f,
                    Y = playDoc.SpawnY,
                };
                _playtest.Prepare(playDoc, new[] { p }, null);
                _playtest.OnReturnToForge = () => _screens.ChangeTo(_community, 0.35f, 0.35f);
                _screens.ChangeTo(_playtest, 0.35f, 0.35f);
            };

            _summary.OnRetry = () =>
            {
                // Retry starts with a fresh seed rather than reusing the seed of the finished run.
                _gameplay.StartRun(RunManager.NewSeed());
                _screens.ChangeTo(_gameplay, 0.35f, 0.35f);
            };
            _summary.OnMainMenu = () => _screens.ChangeTo(_mainMenu, 0.35f, 0.35f);

            // Created last, after all callbacks exist, with the main menu as the first screen.
            _screens = new ScreenManager(_ctx);
            _screens.SetInitial(_mainMenu);

            // Subscribed only now, because the resize handler reaches into the gameplay screen.
            Window.ClientSizeChanged += OnClientSizeChanged;
            ApplyVideoSettings();
        }

        private void ApplyVideoSettings()
        {
            VideoSettings.Apply(_graphics, Window, _ctx.Settings.Current);
        }

        protected override void Update(GameTime gt)
        {
            float dt = (float)gt.ElapsedGameTime.TotalSeconds;
            // Caps the step at 0.1 seconds, so a 0.5-second stall advances input and audio by only
            // 0.1. Screens receive the unclamped GameTime.
            if (dt > 0.1f) dt = 0.1f;

            _ctx.Input.Update(dt);
            // Cursor visibility follows the input mode every frame, overriding the constructor's
            // setting.
            IsMouseVisible = _ctx.Input.MouseEnabled;
            _ctx.Audio.Update(dt);
            _screens.Update(gt);
            // Text gathered from TextInput stays available to screens during their update and is
            // consumed afterwards.
            _ctx.Input.ConsumeText();

            base.Update(gt);
        }

        protected override void Draw(GameTime gt)
        {
            // Cleared to the theme background before the screens draw.
            GraphicsDevice.Clear(UiTheme.Bg);
            _screens.Draw(_sb);
            base.Draw(gt);
        }

        private void OnClientSizeChanged(object sender, EventArgs e)
        {
            // Does nothing until gameplay and its world exist. Otherwise it passes the new client
            // size to the camera.
            _gameplay?.World?.Camera.Resize(Window.ClientBounds.Width, Window.ClientBounds.Height);
        }

        private void DisposeOwnedResources()
        {
            if (_resourcesDisposed)
            {
                return;
            }

            // The flag is set before any release, so a call that re-enters returns immediately.
            _resourcesDisposed = true;
            // Unsubscribed first, so resize events stop reaching the gameplay world before it is
            // disposed.
            Window.ClientSizeChanged -= OnClientSizeChanged;
            // Screens are released before the context they share, and the sprite batch goes last.
            // Only these four screens are disposed here.
            _gameplay?.Dispose();
            _roomForge?.Dispose();
            _encounterForge?.Dispose();
            _playtest?.Dispose();
            _ctx?.Dispose();
            UiTextures.Dispose();
            _sb?.Dispose();
        }

        protected override void UnloadContent()
        {
            DisposeOwnedResources();
            base.UnloadContent();
        }

        protected override void Dispose(bool disposing)
        {
            // The finally block lets the base class dispose even if releasing owned resources
            // throws.
            try
            {
                // When disposing is false, owned managed resources are skipped.
                if (disposing)
                {
                    DisposeOwnedResources();
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }
    }
}
