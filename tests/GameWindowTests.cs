/*
 * Starts the real game once for the whole test class and lets each test reach into it by
 * reflection, reading private fields and calling private methods by name. The fixture points HOME
 * at a fresh temporary folder before the game is built and deletes that folder after the game is
 * disposed. Every test shares the one GameRoot and its screens, so state a test leaves on a shared
 * screen is still there for later tests. Most tests build their own objects, such as input
 * managers, worlds, tabs and documents, and drive them with synthetic keyboard and mouse states.
 * Each test then asserts on the resulting private state.
 */
using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Melreren.Core;
using Melreren.Creator.Domain;
using Melreren.Creator.Mapping;
using Melreren.Creator.Persistence;
using Melreren.Creator.UI;
using Melreren.Input;
using Melreren.Screens;
using Melreren.UI;
using Melreren.World;
using Xunit;

namespace Melreren.Tests;

/// <summary>Starts the real game once, in a window (Xvfb in CI), with a throwaway home folder.</summary>
public sealed class GameWindowFixture : IDisposable
{
    /// <summary>
    /// A new GUID for each fixture keeps parallel or repeated runs from sharing a home folder.
    /// </summary>
    private readonly string _home = Path.Combine(Path.GetTempPath(), "melreren-home-" + Guid.NewGuid().ToString("N"));

    public GameRoot Game { get; }

    public GameWindowFixture()
    {
        Directory.CreateDirectory(Path.Combine(_home, "Documents"));
        // This must come before the GameRoot is constructed, so that any path the game resolves
        // from HOME lands in the throwaway folder.
        Environment.SetEnvironmentVariable("HOME", _home);
        Game = new GameRoot();
        // Runs a few frames so the first screen is in place before any test reads it.
        for (int i = 0; i < 5; i++) Game.RunOneFrame();
    }

    /// <summary>
    /// Finds only private instance fields declared on the owner's runtime type, not private fields
    /// of its base classes. A misspelled name fails with a NullReferenceException rather than a
    /// clear message.
    /// </summary>
    public T Field<T>(object owner, string name) =>
        (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(owner)!;

    public void Dispose()
    {
        Game.Dispose();
        // The recursive delete runs after the game is disposed.
        Directory.Delete(_home, true);
    }
}

public sealed class GameWindowTests : IClassFixture<GameWindowFixture>
{
    private readonly GameWindowFixture _game;

    public GameWindowTests(GameWindowFixture game) => _game = game;

    [Fact]
    public void GameStartsOnTheMainMenu()
    {
        var screens = _game.Field<ScreenManager>(_game.Game, "_screens");
        var menu = Assert.IsType<MainMenuScreen>(screens.Current);
        var items = _game.Field<MenuList>(menu, "_menu").Items;

        Assert.Equal(new[] { "New Game", "Continue", "Creator", "Settings", "Credits", "Quit" }, items.Select(i => i.Label));
        // The home folder starts empty, and Continue is expected to be the one disabled item.
        Assert.False(items[1].Enabled);
        Assert.All(items.Where(i => i.Label != "Continue"), i => Assert.True(i.Enabled));
    }

    [Fact]
    public void ReaperOnThePlaceholderSheetSlashesThroughItsFramesAndGoesBackToIdle()
    {
        var ctx = _game.Field<GameContext>(_game.Game, "_ctx");
        using var stream = TitleContainer.OpenStream("Content/LittleReaper.aseprite");
        var file = AsepriteDotNet.IO.AsepriteFileLoader.FromStream("Content/LittleReaper.aseprite", stream, true);
        var sheet = MonoGame.Aseprite.AsepriteFileExtensions.CreateSpriteSheet(file, ctx.Graphics, new[] { "Reaper EFX", "Weapon", "Reaper", "EFX" });

        var input = new InputManager();
        var world = new GameWorld(ctx.Graphics, ctx.Content, sheet) { Input = new InputController(input) };
        world.LoadContent();
        world.StartNewRun(4242);
        var tick = new GameTime(TimeSpan.Zero, TimeSpan.FromSeconds(1 / 60.0));
        void Step(params Keys[] keys)
        {
            // Each step passes only the listed keys as held, so every other key reads as released.
            // A call with no keys releases everything.
            input.Update(1 / 60f, new KeyboardState(keys), default, default);
            world.Player.Update(1 / 60f, world.Input, world);
        }
        // 90 steps give 1.5 seconds of idle at 60 steps a second before the attack key is pressed.
        for (int i = 0; i < 90; i++) Step();

        Step(Keys.J);
        var attack = world.Player.CurrentAttack;
        Assert.NotNull(attack);
        Assert.Equal("Slash", attack!.Animation);
        var frames = new List<int>();
        // The 240-step cap, four seconds, ends the loop if the attack never clears, so the asserts
        // below fail instead of the test hanging.
        for (int i = 0; i < 240 && world.Player.CurrentAttack is not null; i++)
        {
            frames.Add(world.Player.AnimationFrame);
            Step();
        }

        Assert.Null(world.Player.CurrentAttack);
        // Ordering by value must leave the list unchanged, so the frames never go backwards,
        // though a frame may repeat across several steps.
        Assert.Equal(frames.OrderBy(f => f), frames);
        Assert.Equal(attack.FrameCount - 1, frames[^1]);
        Assert.Equal(0, world.Player.AnimationFrame);
    }

    [Fact]
    public void CreatorTabsKeepTheirScreensTabAndLeaveTheOthersClickable()
    {
        var ctx = _game.Field<GameContext>(_game.Game, "_ctx");
        var tabs = new Melreren.Creator.UI.CreatorNavTabs { ActiveIndex = 0 };
        var chosen = new List<int>();
        tabs.OnTabSelected = chosen.Add;
        tabs.Layout(new Rectangle(0, 0, 1920, 56), ctx.Theme.Body);
        var community = _game.Field<List<Rectangle>>(tabs, "_tabRects")[5].Center;
        var input = new InputManager();
        var tf = new UiTransform(1f, Vector2.Zero);
        void Click(Point at)
        {
            // A click is a press, one tabs update, then a release, so each click reaches the tabs
            // as a fresh press.
            input.Update(1 / 60f, default, MenuTests.Mouse(at, ButtonState.Pressed), default);
            tabs.Update(input, tf);
            input.Update(1 / 60f, default, MenuTests.Mouse(at, ButtonState.Released), default);
        }

        Click(community);
        Click(community);
        Click(new Point(30, 28));

        // Both clicks on tab 5 are reported. The click at (30, 28) lands on the already active tab
        // 0 and reports nothing. ActiveIndex stays 0 because clicking only reports a choice and
        // does not switch the tab itself.
        Assert.Equal(new[] { 5, 5 }, chosen);
        Assert.Equal(0, tabs.ActiveIndex);
    }

    [Fact]
    public void RunForgeUndoOfARemovedStageShowsItAgain()
    {
        var forge = _game.Field<RunForgeScreen>(_game.Game, "_runForge");
        void Call(string method, params object[] args) =>
            typeof(RunForgeScreen).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(forge, args);
        var doc = RunDocument.CreateDefault();
        doc.StageIds.AddRange(new[] { Guid.NewGuid(), Guid.NewGuid() });
        Call("StartEditing", doc, false);
        Call("RemoveStage", 1);

        _game.Field<CreatorShell>(forge, "_editShell").Status.Actions.Single(a => a.Label == "Undo").OnClick!();
        forge.Draw(_game.Field<Microsoft.Xna.Framework.Graphics.SpriteBatch>(_game.Game, "_sb"));

        Assert.Equal(2, _game.Field<RunDocument>(forge, "_doc").StageIds.Count);
    }

    [Fact]
    public void EncounterForgeSaysSavedChangesAreNotPublishedYet()
    {
        var ctx = _game.Field<GameContext>(_game.Game, "_ctx");
        var forge = _game.Field<EncounterForgeScreen>(_game.Game, "_encounterForge");
        void Call(string method, params object[] args) =>
            typeof(EncounterForgeScreen).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(forge, args);
        var doc = EncounterDocument.CreateDefault(Guid.NewGuid());
        doc.Name = "Published";
        ctx.CreatorRepository.Save(doc);
        // The hash is taken over the same canonical body the mapper builds with an empty id. With
        // that hash stored in the sync record, the freshly loaded draft matches it and reads as
        // "up to date".
        var hash = typeof(GameContext).Assembly.GetType("Melreren.Creator.Services.Sha256HexExtensions")!.GetMethod("GetSha256Hex")!
            .Invoke(null, new object[] { EncounterApiMapper.CanonicalBodyJson(doc, Guid.Empty) });
        ctx.CreatorSync.Save(CreatorContentType.Encounter, doc.Id, new ContentSyncMeta(Guid.NewGuid(), Guid.NewGuid(), 1, (string)hash!, DateTime.UtcNow, "published"));

        Call("StartEditing", doc, false);
        Assert.Equal("published v1 - up to date", _game.Field<string>(forge, "_publishStatus"));
        _game.Field<EncounterDocument>(forge, "_doc").Name = "Edited";
        // Renaming changes the canonical body, so its hash no longer matches the stored one and
        // the status turns to "has local changes".
        Call("SaveEncounter");

        Assert.Equal("published v1 - has local changes", _game.Field<string>(forge, "_publishStatus"));
    }

    [Fact]
    public void DisposingTheContextEndsTheMouseSamplerBeforeTheGameShutsSdlDown()
    {
        // A second context, separate from the game's own, so disposing it leaves the shared
        // fixture running.
        var ctx = new GameContext(_game.Game.GraphicsDevice, _game.Field<Microsoft.Xna.Framework.Graphics.SpriteBatch>(_game.Game, "_sb"), _game.Game.Content);
        ctx.Input.Update(1 / 60f);
        var sampler = _game.Field<Thread>(ctx.Input, "_samplerThread");

        ctx.Dispose();

        // The sampler thread must already have stopped when Dispose returns.
        Assert.False(sampler.IsAlive);
    }
}
