using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using MonoGame.Aseprite;
using Melreren.Core;
using Melreren.Input;
using Melreren.Roguelike;
using Melreren.UI;

namespace Melreren.Screens;

/// <summary>
/// Title screen: New Game, Continue, Settings, Credits, Quit. The app
/// shell (via delegates) handles navigation, save-aware Continue, and quit.
/// </summary>
public class MainMenuScreen : Screen
{
	public System.Action<long>? OnNewGame { get; set; }
	public System.Action? OnContinue { get; set; }
	public System.Action? OnOpenSettings { get; set; }
	public System.Action? OnOpenCredits { get; set; }
	public System.Action? OnOpenCreator { get; set; }
	public System.Action? OnQuit { get; set; }
	public bool HasSavedRun { get; set; }

	private readonly MenuList _menu = new();
	private readonly MenuItem _continueItem;
	private readonly MenuBackdrop _backdrop = new();
	private readonly ConfirmationDialog _quitDialog = new();

	// Decorative title effect: on load, and after each selection, every
	// letter jumps away and is drawn back into place. Purely cosmetic -
	// it runs on its own timer and never gates input.
	private const string TitleText = "MELREREN";
	private const int TitleScale = 8;
	private readonly Vector2[] _titleOffset = new Vector2[TitleText.Length];
	private readonly Vector2[] _titleTarget = new Vector2[TitleText.Length];
	private const float TitlePulseTime  = 0.45f;
	private const float TitleIdleGap    = 2.6f;
	/// <summary>
	/// A fixed seed makes the letter scatter follow the same sequence on every launch.
	/// </summary>
	private readonly System.Random _rng = new(4071);
	private float _titlePulse;
	private float _titleTimer;

	// The scythe-wielding Reaper, anchored by its feet on a platform on
	// the right. It slashes on every menu confirm - see StartReaperSlash.
	private const float ReaperScale = 2.4f;
	private readonly Vector2 _reaperFeet;

	/// <summary>Tag of the clip currently playing.</summary>
	private string _reaperTag = "";
	private AnimatedSprite? _reaperAnim;
	private bool _reaperSlashing;

	public MainMenuScreen(GameContext ctx) : base(ctx)
	{
		_backdrop.Init();
		// The perch is picked once from the backdrop built in Init, so Init must run first.
		_reaperFeet = ChoosePerch(_backdrop.Silhouettes);

		_menu.Bounds = new Rectangle(580, 470, 760, 384);
		_menu.Add("New Game", () => OnNewGame?.Invoke(RunManager.NewSeed()), null, true);
		_continueItem = new MenuItem
		{
			Label = "Continue",
			Enabled = false,
			OnSelect = () => OnContinue?.Invoke(),
		};
		// The Continue item is kept by reference so OnEnter can enable it after checking for
		// saves.
		_menu.Items.Add(_continueItem);
		_menu.Add("Creator", () => OnOpenCreator?.Invoke(), null, true);
		_menu.Add("Settings", () => OnOpenSettings?.Invoke(), null, true);
		_menu.Add("Credits", () => OnOpenCredits?.Invoke(), null, true);
		_menu.Add("Quit", () =>
		{
			Ctx.Audio.PlaySfx("ui_back");
			_quitDialog.Show("QUIT LITTLE REAPER?", "", "Quit", "Cancel");
		}, null, true);
		_quitDialog.OnYes = () => OnQuit?.Invoke();
		_quitDialog.OnNo  = () => Ctx.Audio.PlaySfx("ui_back");

		_menu.OnSelectionChanged = r =>
		{
			Ctx.Audio.PlaySfx("ui_navigate");
			if (r.HasValue)
				_backdrop.Burst(new Vector2(r.Value.Center.X, r.Value.Center.Y), 5,
					UiTheme.SoulGlow);
		};
		_menu.OnActivate = r =>
		{
			Ctx.Audio.PlaySfx("ui_confirm");
			TriggerTitlePulse();
			StartReaperSlash();
			if (r.HasValue)
				_backdrop.Burst(new Vector2(r.Value.Center.X, r.Value.Center.Y), 14,
					UiTheme.Accent);
		};
	}

	public override void OnEnter()
	{
		Ctx.Audio.PlayMenu();
		// Recheck for updates whenever the last check has gone stale.
		if (Ctx.UpdateCheck.IsStale) Ctx.UpdateCheck.CheckAsync();
		// Continue is rechecked on every entry, so a run saved or cleared elsewhere is reflected
		// on return.
		HasSavedRun     = Ctx.SaveStore.AnySave;
		_continueItem.Enabled = HasSavedRun;
		_titleTimer = 0f;
		for (int i = 0; i < _titleTarget.Length; i++)
		{
			_titleTarget[i] = RandomLetterOffset();
			// Letters start fully displaced and _titlePulse is 1, so entering the screen plays the
			// gather-in animation.
			_titleOffset[i] = _titleTarget[i];
		}
		_titlePulse = 1f;
		_reaperSlashing = false;
		PlayReaperTag("Idle");
	}

	public override void Update(float dt)
	{
		var vp   = Ctx.Graphics.Viewport;
		var scale = Ctx.Settings.Current.UiScale;
		var ui   = UiLayout.Build(vp.Width, vp.Height, scale);
		float fx = Ctx.Settings.Current.ParticleEffectsIntensity;
		_backdrop.Update(dt, fx);
		// The backdrop follows the focused option.
		_backdrop.AttractTo(_menu.ActiveRowRect());
		UpdateReaper(dt);

		// While the quit dialog is open, menu input and the title pulse are both frozen; the
		// backdrop and Reaper keep animating.
		if (_quitDialog.Open)
		{
			_quitDialog.Update(dt, Ctx.Input, ui);
			return;
		}

		_menu.Update(dt, Ctx.Input, ui);
		UpdateTitlePulse(dt);
	}

	public override void Draw(SpriteBatch sb)
	{
		var vp = Ctx.Graphics.Viewport;
		float scale = Ctx.Settings.Current.UiScale;
		float fx = Ctx.Settings.Current.ParticleEffectsIntensity;

		// The whole title backdrop runs through the reduced-resolution
		// canvas, then is scaled onto the back buffer.
		Ctx.Canvas.Begin(true);
		_backdrop.Draw(Ctx.Canvas.Sb, fx);
		Ctx.Canvas.Sb.Begin();
		DrawContent(Ctx.Canvas.Sb, Ctx.Theme);
		Ctx.Canvas.Sb.End();
		Ctx.Canvas.End(vp.Width, vp.Height, scale);
	}

	/// <summary>
	/// Each letter's offset decays from its random target to zero over a
	/// fixed time; after an idle gap a new pulse starts.
	/// </summary>
	private void UpdateTitlePulse(float dt)
	{
		if (_titlePulse > 0f)
		{
			// Pulse goes from 1 to 0 over 0.45 s; the squared value eases the offsets, so halfway
			// through the time they are at one quarter.
			_titlePulse = System.MathF.Max(0f, _titlePulse - dt / TitlePulseTime);
			float e = _titlePulse * _titlePulse;
			for (int i = 0; i < _titleOffset.Length; i++)
				_titleOffset[i] = _titleTarget[i] * e;
			return;
		}
		// The idle gap counts only after a pulse settles, so pulses start about 0.45 + 2.6 = 3.05
		// s apart when left alone.
		_titleTimer += dt;
		if (_titleTimer > TitleIdleGap)
		{
			_titleTimer = 0f;
			TriggerTitlePulse();
		}
	}

	/// <summary>Throw each letter to a fresh random target.</summary>
	private void TriggerTitlePulse()
	{
		for (int i = 0; i < _titleTarget.Length; i++)
			_titleTarget[i] = RandomLetterOffset();
		_titlePulse = 1f;
	}

	private Vector2 RandomLetterOffset() => new(
		(float)(_rng.NextDouble() - 0.5) * 10f,
		(float)(_rng.NextDouble() - 0.5) * 8f);

	/// <summary>Confirming a menu entry makes the Reaper slash;
	/// UpdateReaper returns it to idle once the clip ends.</summary>
	private void StartReaperSlash()
	{
		_reaperSlashing = true;
		PlayReaperTag("Slash");
	}

	/// <summary>Advance the Reaper and return to idle once a slash ends.
	/// Play is not called per frame, since it restarts the clip.</summary>
	private void UpdateReaper(float dt)
	{
		if (_reaperAnim is null) return;
		_reaperAnim.Update(dt);
		// IsAnimating going false marks the end of the play-once Slash clip; the looping Idle clip
		// does not end.
		if (_reaperSlashing && !_reaperAnim.IsAnimating)
		{
			_reaperSlashing = false;
			PlayReaperTag("Idle");
		}
	}

	/// <summary>
	/// Play a clip by tag from its first frame: Idle loops, Slash plays
	/// once. A clip still playing under the same tag is left alone.
	/// </summary>
	private void PlayReaperTag(string tag)
	{
		// A repeated Slash during a running slash does not restart it; a slash that has finished
		// does restart.
		if (_reaperAnim is not null && _reaperTag == tag && _reaperAnim.IsAnimating) return;
		_reaperAnim = Ctx.ReaperSheet.CreateAnimatedSprite(tag);
		_reaperTag = tag;
		// The first argument is the loop count: 0 for Idle, 1 for Slash.
		_reaperAnim?.Play(tag == "Idle" ? 0 : 1, 0);
	}

	/// <summary>Draws the Reaper flipped horizontally with its feet on
	/// the perch.</summary>
	private void DrawReaper(SpriteBatch sb)
	{
		if (_reaperAnim is null) return;
		var frame = _reaperAnim.CurrentFrame;
		if (frame?.TextureRegion is null) return;
		// A direction of -1 goes with the horizontal flip below, so the sprite faces left toward
		// the menu.
		var (src, origin, pos) = Melreren.Player.Reaper.ComputeDraw(
			frame.TextureRegion.Bounds, null, -1, _reaperFeet, ReaperScale);
		sb.Draw(frame.TextureRegion.Texture, pos, src, Color.White, 0f,
			origin, new Vector2(ReaperScale, ReaperScale),
			SpriteEffects.FlipHorizontally, 0f);
	}

	/// <summary>
	/// Anchor point for the Reaper's feet: the top centre of the platform
	/// whose centre lies at or right of x=1380 and closest to x=1520, or a
	/// fixed point when there is none.
	/// </summary>
	private static Vector2 ChoosePerch(System.Collections.Generic.IReadOnlyList<Rectangle> platforms)
	{
		Rectangle best = default;
		float bestOff = float.MaxValue;
		foreach (var p in platforms)
		{
			float cx = p.X + p.Width / 2f;
			// Platforms centred left of 1380 are skipped so the Reaper stays clear of the centred
			// menu.
			if (cx < 1380f) continue;
			float off = System.Math.Abs(cx - 1520f);
			if (off < bestOff) { bestOff = off; best = p; }
		}

		// Comparing with default assumes no platform is a zero rectangle; a zero rectangle would
		// fall through to the fixed point.
		if (best != default)
			return new Vector2(best.X + best.Width / 2f, best.Y);
		return new Vector2(1520f, 1040f);
	}

	private void DrawContent(SpriteBatch sb, UiTheme theme)
	{
		DrawReaper(sb);

		// Title in pixel glyphs, centered on the game area's middle.
		int tw = PixelGlyphs.MeasureText(TitleText, TitleScale);
		PixelGlyphs.Draw(sb, TitleText, 960 - tw / 2, 150,
			TitleScale, UiTheme.Text, _titleOffset);

		// Subtitle.
		const string sub = "the little reaper falls through the world";
		var s = theme.Small.MeasureString(sub);
		sb.DrawString(theme.Small, sub, new Vector2(960 - s.X / 2f, 236), UiTheme.TextDim);

		// Options.
		_menu.Draw(sb, theme);
		// The dialog is drawn after the menu so it sits on top.
		_quitDialog.Draw(sb, theme);

		// Footer.
		string hint = Ctx.Input.GamepadConnected ? "gamepad connected"
			: "keyboard + mouse supported - plug in a gamepad anytime";
		var hs = theme.Small.MeasureString(hint);
		sb.DrawString(theme.Small, hint, new Vector2(960 - hs.X / 2f, 960), new Color(148, 150, 162, 120));

		const string ver = "v0.0.14";
		sb.DrawString(theme.Small, ver, new Vector2(32, 1024), new Color(148, 150, 162, 120));
		if (Ctx.UpdateCheck.UpdateAvailable)
		{
			const string note = "new version available - v";
			string? ver2 = Ctx.UpdateCheck.LatestVersion;
			// The note is drawn only when a version string is known.
			if (ver2 != null)
				sb.DrawString(theme.Small, note + ver2, new Vector2(32, 1040), new Color(167, 139, 250, 200));
		}
	}
}
