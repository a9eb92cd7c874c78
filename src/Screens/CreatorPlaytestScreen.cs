using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Melreren.Core;
using Melreren.Creator.Runtime;
using Melreren.Creator.Domain;
using Melreren.Enemies;
using Melreren.Input;
using Melreren.Structures;
using Melreren.UI;
using Melreren.World;

namespace Melreren.Screens;

/// <summary>
/// Runs an unsaved <see cref="RoomDocument"/> as a playtest. Builds a throwaway
/// <see cref="GameWorld"/> through <see cref="GameWorld.StartCreatorPlaytest"/>
/// (or <see cref="GameWorld.StartCreatorRun"/> for a multi-room run), so the
/// collision grid and material tunings come from the document, then runs a
/// <see cref="GameHud"/> over it. Play ends when the run is over or complete,
/// or when Back is pressed, and control is handed back to the Creator.
/// </summary>
public class CreatorPlaytestScreen : Screen, IDisposable
{
    private readonly GameHud _hud;
    private GameWorld? _world;
    private RoomDocument? _doc;
    private IReadOnlyList<EnemyPlacement>? _placements;
    private IReadOnlyList<EncounterActionData>? _actions;
    private IReadOnlyList<CreatorRunRuntime.Stage>? _runStages;
    private TimeSpan _total;
    /// <summary>
    /// Latches the hand-back so OnReturnToForge fires only once per entry, even though the world
    /// keeps updating after the run ends.
    /// </summary>
    private bool _exited;
    private bool _disposed;

    /// <summary>Invoked once when play ends/exits, to hand back to the Creator.</summary>
    public Action? OnReturnToForge { get; set; }

    public CreatorPlaytestScreen(GameContext ctx) : base(ctx)
    {
        _hud = new GameHud(ctx.Graphics, ctx.Content);
    }

    /// <summary>Set the unsaved document to play (and optional encounter/action test data) before entering.</summary>
    public void Prepare(RoomDocument doc,
        IReadOnlyList<EnemyPlacement>? placements = null,
        IReadOnlyList<EncounterActionData>? actions = null)
    {
        // Clears run stages so a later OnEnter plays this single room rather than a leftover run.
        _doc = doc;
        _placements = placements;
        _actions = actions;
        _runStages = null;
    }

    /// <summary>Play an unsaved multi-room run (Creator Run Preview) instead of a single room.</summary>
    public void PrepareRun(IReadOnlyList<CreatorRunRuntime.Stage> stages)
    {
        // Clears the single-room data so OnEnter takes the run branch; the two Prepare calls are
        // mutually exclusive.
        _doc = null;
        _placements = null;
        _actions = null;
        _runStages = stages;
    }

    public override void OnEnter()
    {
        var gw = new GameWorld(Ctx.Graphics, Ctx.Content, Ctx.ReaperSheet);
        gw.LoadContent();
        gw.Input = new InputController(Ctx.Input);
        gw.Audio = Ctx.Audio;

        // A run takes precedence over a document; an empty stage list falls through to the
        // single-room path.
        if (_runStages is { Count: > 0 } stages)
        {
            // Stages are built lazily by index, so each room's grid and enemies come from its own
            // stage when the run reaches it.
            gw.StartCreatorRun(stages.Count, i =>
            {
                var st = stages[i];
                var (enabled, material) = CreatorRoomRuntime.BuildDelegates(st.Room);
                return new CreatorStageSpec
                {
                    Columns = st.Room.Columns,
                    Rows = st.Room.Rows,
                    CellEnabled = enabled,
                    CellMaterial = material,
                    Spawn = new Vector2(st.Room.SpawnX, st.Room.SpawnY),
                    Liquids = CreatorRoomRuntime.BuildLiquidSpec(st.Room, null),
                    OnLoaded = w => CreatorEncounterRuntime.SpawnPlacements(
                        st.Placements, enemy => w.Enemies.Add(enemy)),
                };
            });
        }
        else if (_doc is RoomDocument doc)
        {
            var (enabled, material) = CreatorRoomRuntime.BuildDelegates(doc);
            gw.StartCreatorPlaytest(doc.Columns, doc.Rows, enabled, material,
                new Vector2(doc.SpawnX, doc.SpawnY),
                CreatorRoomRuntime.BuildLiquidSpec(doc, _actions));
            // Placements are spawned after StartCreatorPlaytest so they join the freshly built
            // room.
            if (_placements is { Count: > 0 } placements)
                CreatorEncounterRuntime.SpawnPlacements(placements, enemy => gw.Enemies.Add(enemy));
        }
        else
        {
            // With nothing prepared, no world is created and Update and Draw stay idle.
            return;
        }

        _world = gw;
        // Reset on each entry so a screen reused for another playtest can hand back again.
        _exited = false;

        // The camera needs the room before clamping, so this runs only once the world has started.
        SyncCameraView();
        Ctx.Audio.StartExploration(gw.CurrentBiome.Id);

        // Seed the HUD so its first drawn frame has portrait/health data.
        var vp0 = Ctx.Graphics.Viewport;
        _hud.Update(gw, vp0.Width, vp0.Height, Ctx.Settings.Current.UiScale);
    }

    public override void OnExit()
    {
        // Music started by OnEnter is stopped here; the world is released on exit, so re-entering
        // builds a fresh one.
        Ctx.Audio.StopMusic();
        _world?.Dispose();
        _world = null;
    }

    private void SyncCameraView()
    {
        if (_world == null) return;
        var vp = Ctx.Graphics.Viewport;
        _world.Camera.ZoomScale = Ctx.Settings.Current.CameraZoom;
        _world.Camera.Resize(vp.Width, vp.Height);
        _world.Camera.ClampToRoom(_world.Room);
    }

    public override void Update(float dt)
    {
        var gw = _world;
        if (gw == null) return;

        // Re-synced every frame so viewport resizes and settings changes apply mid-play.
        SyncCameraView();
        var s = Ctx.Settings.Current;
        gw.Camera.ShakeScale    = s.ScreenShakeIntensity;
        gw.Camera.HitPauseEnabled = s.HitPauseEnabled;
        gw.Particles.Intensity  = s.ParticleEffectsIntensity;
        gw.FlashScale           = s.FlashIntensity;

        _total += TimeSpan.FromSeconds(dt);
        // GameTime is rebuilt from the accumulated total, e.g. three 0.016 s frames give 0.048 s
        // total and 0.016 s elapsed.
        gw.Update(new GameTime(_total, TimeSpan.FromSeconds(dt)));

        var vp = Ctx.Graphics.Viewport;
        _hud.Update(gw, vp.Width, vp.Height, s.UiScale);

        if (!_exited && (gw.RunOver || gw.RunComplete || Ctx.Input.WasPressed(InputAction.Back)))
        {
            _exited = true;
            OnReturnToForge?.Invoke();   // back to the Creator
        }
    }

    public override void Draw(SpriteBatch sb)
    {
        var gw = _world;
        if (gw == null) return;

        var vp = Ctx.Graphics.Viewport;
        float uiScale = Ctx.Settings.Current.UiScale;

        // The HUD and screen effects go to the canvas first; the world is drawn into the back
        // buffer after Unbind, and Canvas.End composites the HUD on top.
        Ctx.Canvas.Begin(clear: false);
        var cb = Ctx.Canvas.Sb;
        // Gamepad prompts show only while a pad is connected and is the active or last-used input.
        bool gamepad = Ctx.Input.GamepadConnected &&
                       (Ctx.Input.GamepadInUse || Ctx.Input.LastInputSource == InputSource.Gamepad);
        gw.UseGamepad = gamepad;
        cb.Begin(samplerState: SamplerState.LinearClamp);
        _hud.Draw(cb, gw, gamepad);
        gw.DrawScreenEffects(cb);
        cb.End();
        Ctx.Canvas.Unbind();

        gw.Draw(sb);
        Ctx.Canvas.End(vp.Width, vp.Height, uiScale);
    }

    public void Dispose()
    {
        // Guarded so a repeated Dispose never disposes the HUD twice.
        if (_disposed) return;
        _disposed = true;
        _world?.Dispose();
        _world = null;
        _hud.Dispose();
    }
}
