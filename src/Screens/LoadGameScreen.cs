/*
 * Lists three save slots for continuing a run, and rebuilds the list on each entry so that slot
 * labels match the store's current metadata. Choosing a filled slot passes its number to
 * OnLoadSlot. Back, or the menu's back input, passes ReturnTo (or this screen when it is unset) to
 * OnBackNavigate. Each frame the backdrop drifts toward the highlighted row before the menu
 * handles input. Drawing renders the backdrop, title and menu into the canvas, then scales the
 * canvas to the window.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Melreren.Core;
using Melreren.Saves;
using Melreren.UI;

namespace Melreren.Screens;

/// <summary>
/// Continue-run slot picker. Filled slots load <see cref="RunSaveData"/>;
/// empty slots are shown but disabled.
/// </summary>
public class LoadGameScreen : Screen
{
	public Screen? ReturnTo      { get; set; }
	public System.Action<Screen>? OnBackNavigate { get; set; }
	public System.Action<int>? OnLoadSlot  { get; set; }

	private readonly MenuList _menu = new();
	private readonly MenuBackdrop _backdrop = new();

	public LoadGameScreen(GameContext ctx) : base(ctx)
	{
		_backdrop.Init();
		_menu.Bounds = new Rectangle(580, 400, 760, 360);
		_menu.OnBack = () => OnBackNavigate?.Invoke(ReturnTo ?? this);
		_menu.OnSelectionChanged = _ => Ctx.Audio.PlaySfx("ui_navigate");
		_menu.OnActivate = _ => Ctx.Audio.PlaySfx("ui_confirm");
	}

	public override void OnEnter()
	{
		// Clearing first keeps repeated entries from stacking duplicate rows.
		_menu.Items.Clear();
		_menu.AddHeader("CONTINUE RUN");
		for (int i = 1; i <= 3; i++)
		{
			// The per-iteration copy gives each lambda its own slot number; capturing i would
			// leave every row loading slot 4 once the loop ends.
			int slot = i;
			var meta = Ctx.SaveStore.GetMeta(i);
			_menu.Add(meta is null ? $"Slot {slot} - Empty" : $"Slot {slot} - {RunSaveStore.FormatMeta(meta)}",
				() => OnLoadSlot?.Invoke(slot), null, meta is not null);
		}
		_menu.Add("Back", () => OnBackNavigate?.Invoke(ReturnTo ?? this), null, true);
		_menu.SelectFirst();
	}

	public override void Update(float dt)
	{
		var vp   = Ctx.Graphics.Viewport;
		var scale = Ctx.Settings.Current.UiScale;
		var ui   = UiLayout.Build(vp.Width, vp.Height, scale);
		float fx = Ctx.Settings.Current.ParticleEffectsIntensity;
		_backdrop.Update(dt, fx);
		_backdrop.AttractTo(_menu.ActiveRowRect());
		_menu.Update(dt, Ctx.Input, ui);
	}

	public override void Draw(SpriteBatch sb)
	{
		var vp = Ctx.Graphics.Viewport;
		float scale = Ctx.Settings.Current.UiScale;
		float fx = Ctx.Settings.Current.ParticleEffectsIntensity;

		Ctx.Canvas.Begin(true);
		_backdrop.Draw(Ctx.Canvas.Sb, fx);
		Ctx.Canvas.Sb.Begin();
		var theme = Ctx.Theme;
		const string title = "CONTINUE";
		var ts = theme.Heading.MeasureString(title);
		Ctx.Canvas.Sb.DrawString(theme.Heading, title, new Vector2(960 - ts.X / 2f, 280), UiTheme.Text);
		_menu.Draw(Ctx.Canvas.Sb, theme);
		Ctx.Canvas.Sb.End();
		Ctx.Canvas.End(vp.Width, vp.Height, scale);
	}
}
