using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Melreren.Core;
using Melreren.Input;
using Melreren.Roguelike;
using Melreren.Saves;
using Melreren.Settings;
using Melreren.UI;
using Melreren.World;

namespace Melreren.Screens;

/// <summary>
/// Run screen: the world, the HUD, and the pause overlay. Run results
/// are read from the world and handed to the run manager exactly once.
/// </summary>
public class GameplayScreen : Screen, System.IDisposable
{
	private readonly PauseOverlay _pause = new();
	private readonly GameHud _hud;
	private System.TimeSpan _total;
	private bool _runEnded;
	private bool _padLost;
	/// <summary>
	/// Seconds left after a reconnect during which the pause action is ignored, so the press that
	/// resumed play does not also open the pause menu.
	/// </summary>
	private float _padGrace;
	/// <summary>
	/// Null on the first frame after a start, restore or death, so the first sample after that only
	/// records a position and adds no distance.
	/// </summary>
	private Vector2? _prevPlayerPos;
	private float _distance;
	private bool _disposed;

	public GameWorld? World     { get; private set; }
	public bool       Paused    => _pause.Open;
	public System.Action? OnQuitToMenu  { get; set; }
	public System.Action? OnQuitGame    { get; set; }
	public System.Action? OnOpenSettings { get; set; }
	public System.Action<bool>? OnRunEnded { get; set; }

	public GameplayScreen(GameContext ctx) : base(ctx)
	{
		_hud = new GameHud(ctx.Graphics, ctx.Content);
		_pause.Audio = ctx.Audio;
		_pause.OnResume      = () => ctx.Audio?.SetPaused(false);
		_pause.OnSettings    = () => OnOpenSettings?.Invoke();
		_pause.OnRestartRun  = () => StartRun(RunManager.NewSeed());
		_pause.OnQuitToMenu  = () => OnQuitToMenu?.Invoke();
		_pause.OnQuitGame    = () => OnQuitGame?.Invoke();
		_pause.OnSaveToSlot  = slot =>
		{
			// A failed save is reported to the pause overlay as false instead of throwing out of
			// the menu.
			try { ctx.SaveStore.Save(slot, CaptureSave()); return true; }
			catch { return false; }
		};
		_pause.SlotLabel     = slot =>
		{
			var m = ctx.SaveStore.GetMeta(slot);
			// Null means the slot is empty.
			return m is null ? null : RunSaveStore.FormatMeta(m);
		};
	}

	public void StartRun(long seed)
	{
		// Every per-run flag is reset before BeginRun, so a restart from the pause menu cannot
		// carry over an ended run or a lost-pad state.
		_runEnded   = false;
		_padLost    = false;
		_prevPlayerPos = null;
		_distance   = 0f;
		// BeginRun comes before the world starts, so the stats the world feeds into belong to the
		// new run.
		Ctx.BeginRun(seed);

		var world = EnsureWorld();
		world.StartNewRun(seed);
		SyncCameraView();
		Ctx.Audio?.StartExploration(world.CurrentBiome.Id);
		UpdateHud();
	}

	/// <summary>
	/// Builds the world the first time it is needed and reuses it for
	/// every later run, restart and load.
	/// </summary>
	private GameWorld EnsureWorld()
	{
		if (World is not null) return World;
		var world = new GameWorld(Ctx.Graphics, Ctx.Content, Ctx.ReaperSheet);
		world.LoadContent();
		world.Input = new InputController(Ctx.Input);
		World = world;
		// Audio is set after World is assigned; both names refer to the same instance here.
		World.Audio = Ctx.Audio;
		return world;
	}

	public RunSaveData CaptureSave()
	{
		var data = World!.CaptureState();
		data.Stats = RunStatsData.From(Ctx.Run.Stats);
		return data;
	}

	/// <summary>Restore a saved run at its saved depth and state.</summary>
	public void RestoreRun(RunSaveData data)
	{
		Ctx.BeginRun(data.Seed);
		var world = EnsureWorld();
		world.RestoreFromSave(data);
		// Stats are applied after BeginRun, which would otherwise start them from a fresh run.
		data.Stats.ApplyTo(Ctx.Run.Stats);
		_runEnded      = false;
		_padLost       = false;
		_prevPlayerPos = null;
		// Distance resumes from the saved total instead of zero, so SyncStats does not overwrite
		// the restored value.
		_distance      = data.Stats.DistanceTraveled;
		SyncCameraView();
		Ctx.Audio?.StartExploration(world.CurrentBiome.Id);
		UpdateHud();
	}

	public override void OnEnter()
	{
		// Only the first entry starts a run; later entries, such as returning from settings, keep
		// the current world.
		if (World is null) StartRun(RunManager.NewSeed());
		SyncCameraView();
	}

	/// <summary>
	/// Keeps the camera's zoom and framing current with the window size.
	/// </summary>
	private void SyncCameraView()
	{
		if (World is null) return;
		var vp = Ctx.Graphics.Viewport;
		World.Camera.ZoomScale = Ctx.Settings.Current.CameraZoom;
		World.Camera.Resize(vp.Width, vp.Height);
		World.Camera.ClampToRoom(World.Room);
	}

	public override void Update(float dt)
	{
		if (World is null) return;
		SyncCameraView();

		// A gamepad leaving mid-play stops the run until any key press
		// or the pad reconnecting resumes it.
		if (!_pause.Open && Ctx.Input.GamepadDisconnected) _padLost = true;
		if (_padLost)
		{
			if (Ctx.Input.AnyKeyPressed() || Ctx.Input.GamepadReconnected)
			{
				_padLost = false;
				_padGrace = 0.3f;
			}
			// While the pad is lost nothing below runs: the world, stats and HUD stay frozen.
			return;
		}
		// The grace timer runs down only after the pad-lost state is cleared; 0.3 s at 60 fps is
		// about 18 frames.
		if (_padGrace > 0f) _padGrace -= dt;

		// Pause is a bound action.
		if (!_pause.Open && _padGrace <= 0f && Ctx.Input.WasPressed(InputAction.Pause))
		{
			OpenPause();
		}

		if (_pause.Open)
		{
			var vp = Ctx.Graphics.Viewport;
			_pause.EffectsIntensity = Ctx.Settings.Current.ParticleEffectsIntensity;
			_pause.Update(dt, Ctx.Input, UiLayout.Build(vp.Width, vp.Height, Ctx.Settings.Current.UiScale));
			// The world does not update while paused, so time, distance and stats stop as well.
			return;
		}

		// Run comfort settings propagate to the running world.
		var settings = Ctx.Settings.Current;
		World.Camera.ShakeScale        = settings.ScreenShakeIntensity;
		World.Camera.HitPauseEnabled   = settings.HitPauseEnabled;
		World.Particles.Intensity      = settings.ParticleEffectsIntensity;
		World.FlashScale               = settings.FlashIntensity;

		// Distance traveled: accumulate horizontal movement while alive.
		if (!World.Player.IsDead)
		{
			// Only horizontal movement counts, and backtracking adds to the total: moving 10 right
			// and then 10 left gives 20.
			if (_prevPlayerPos.HasValue) _distance += System.Math.Abs(World.Player.Position.X - _prevPlayerPos.Value.X);
			_prevPlayerPos = World.Player.Position;
		}
		else _prevPlayerPos = null;

		// The total time advances only on unpaused frames, so the GameTime passed to the world
		// skips the paused time.
		_total += System.TimeSpan.FromSeconds(dt);
		World.Update(new GameTime(_total, System.TimeSpan.FromSeconds(dt)));
		SyncStats(World, dt);
		UpdateHud();

		// _runEnded guarantees the run manager and OnRunEnded are called once, even though RunOver
		// stays true on later frames.
		if ((World.RunOver || World.RunComplete) && !_runEnded)
		{
			_runEnded = true;
			var rm = Ctx.Run;
			// Completion is checked first, so a run that is both over and complete counts as
			// complete.
			if (World.RunComplete) rm.MarkComplete();
			else rm.MarkDead(World.Player.DeathCause);
			// Final stat sync so the run screen sees end-state totals.
			SyncStats(World, 0f);
			OnRunEnded?.Invoke(World.RunComplete);
		}
	}

	private void OpenPause()
	{
		_pause.OpenPause();
		Ctx.Audio?.SetPaused(true);
	}

	private void UpdateHud()
	{
		var vp = Ctx.Graphics.Viewport;
		_hud.Update(World!, vp.Width, vp.Height, Ctx.Settings.Current.UiScale);
	}

	private void SyncStats(GameWorld world, float dt)
	{
		var s = Ctx.Run.Stats;
		// Survival time stops at death, and the final sync with dt 0 adds nothing.
		if (!world.Player.IsDead) s.TimeSurvived += dt;
		s.RoomsVisited     = world.RoomsVisited;
		s.EnemiesKilled    = world.EnemiesKilled;
		s.OrbsCollected    = world.OrbsCollected;
		s.UpgradesTaken    = world.Upgrades.TotalStacks;
		// MaxDepth only grows; going back to a shallower node keeps the deepest value.
		if (world.CurrentNode.Depth > s.MaxDepth) s.MaxDepth = world.CurrentNode.Depth;
		s.DamageDealt      = world.DamageDealt;
		s.ParticlesDestroyed = world.ParticlesDestroyed;
		s.DistanceTraveled = _distance;
	}

	public override void Draw(SpriteBatch sb)
	{
		if (World is null) return;
		var vp = Ctx.Graphics.Viewport;
		float scale = Ctx.Settings.Current.UiScale;

		// Overlays, panels and HUD render into the canvas, which is then
		// composited onto the back buffer.
		Ctx.Canvas.Begin(false);
		var ui = Ctx.Canvas.Sb;
		// The stick HUD follows the active input device.
		bool useStick = Ctx.Input.GamepadConnected
			&& (Ctx.Input.GamepadInUse
				|| Ctx.Input.LastInputSource == InputSource.Gamepad);
		World.UseGamepad = useStick;
		// The pad-lost screen replaces both the pause overlay and the HUD.
		if (_padLost)
		{
			ui.Begin();
			DrawPadLost(ui, Ctx.Theme);
			ui.End();
		}
		else if (_pause.Open)
		{
			// The pause overlay begins and ends its own batch, unlike the other two branches.
			_pause.Draw(ui, Ctx.Theme);
		}
		else
		{
			ui.Begin();
			_hud.Draw(ui, World, useStick);
			World.DrawScreenEffects(ui);
			ui.End();
		}
		Ctx.Canvas.Unbind();

		// The world draws once the canvas is unbound.
		World.Draw(sb);

		// Composite the canvas onto the back buffer.
		Ctx.Canvas.End(vp.Width, vp.Height, scale);
	}

	private static void DrawPadLost(SpriteBatch sb, UiTheme theme)
	{
		UiTextures.FillRect(sb, UiLayout.FullScreen(), new Color(4, 5, 9, 190));
		const string t = "CONTROLLER DISCONNECTED";
		var s = theme.Heading.MeasureString(t);
		// Positions use the fixed 1920 by 1080 layout space of the canvas; 960 is its horizontal
		// centre.
		sb.DrawString(theme.Heading, t, new Vector2(960f - s.X / 2f, 460f), UiTheme.Text);
		const string sub = "Reconnect controller or press a keyboard key.";
		var ss = theme.Body.MeasureString(sub);
		sb.DrawString(theme.Body, sub, new Vector2(960f - ss.X / 2f, 540f), UiTheme.TextDim);
	}

	public void Dispose()
	{
		// Repeated calls do nothing; World is cleared so later updates and draws return early.
		if (_disposed) return;
		_disposed = true;
		World?.Dispose();
		World = null;
		_hud.Dispose();
	}
}
