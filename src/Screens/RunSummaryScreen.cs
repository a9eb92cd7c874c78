/*
 * Shows the end of a run: a verdict, the run's seed, a panel of run statistics with an optional
 * death strip, and two buttons that hand control back through OnRetry and OnMainMenu. Configure
 * has to be called with the result and the run before the panel can appear; until then only the
 * verdict and the buttons draw. Update advances an entry timer, which DrawContent turns into a
 * fade and an upward slide, and steers the particle backdrop toward the selected button. Draw
 * renders the backdrop and then the content into the shared canvas, which is finished at the
 * viewport size and UI scale.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Melreren.Core;
using Melreren.UI;

namespace Melreren.Screens;

/// <summary>
/// End-of-run summary: verdict, seed, a stat panel laid out as a two-column,
/// four-row grid, and the retry / main-menu buttons below the panel.
/// </summary>
public class RunSummaryScreen : Screen
{
    /// <summary>
    /// The panel spans x 580 to 1340, so its centre is x 960. The verdict, seed and time lines are
    /// all centred on that same x.
    /// </summary>
    const float PanelX = 580f, PanelW = 760f, PanelPad = 32f;
    const float PanelY = 372f;            // grid top row sits on y=500
    const float GridTop = 128f, GridRowH = 42f; // rows at 500/542/584/626
    const int GridRows = 4;
    const float DeathTop = 312f, DeathH = 40f;

    readonly MenuList _menu = new();
    readonly MenuBackdrop _backdrop = new();
    bool _win;
    Melreren.Roguelike.RunManager? _run;
    float _enterT;

    public Action? OnRetry { get; set; }
    public Action? OnMainMenu { get; set; }

    public RunSummaryScreen(GameContext ctx) : base(ctx)
    {
        _backdrop.Init();
        // Until Configure runs, the buttons sit below the tallest panel, at y = 372 + 376 + 36 =
        // 784.
        _menu.Bounds = new Rectangle((int)PanelX, (int)(PanelY + MaxPanelH + 36f), 760, 128);
        _menu.Add("Try Again", () => { OnRetry?.Invoke(); });
        _menu.Add("Main Menu", () => { OnMainMenu?.Invoke(); });
        // A selection move plays a sound and, when a row rectangle is given, bursts 5 glow
        // particles at its centre; activation below bursts 14 in the accent colour instead.
        _menu.OnSelectionChanged = r =>
        {
            Ctx.Audio.PlaySfx("ui_navigate");
            if (r is not null) _backdrop.Burst(new Vector2(r.Value.Center.X, r.Value.Center.Y), 5, UiTheme.SoulGlow);
        };
        _menu.OnActivate = r =>
        {
            Ctx.Audio.PlaySfx("ui_confirm");
            if (r is not null) _backdrop.Burst(new Vector2(r.Value.Center.X, r.Value.Center.Y), 14, UiTheme.Accent);
        };
        // Cancel behaves like choosing Main Menu.
        _menu.OnBack = () => { Ctx.Audio.PlaySfx("ui_back"); OnMainMenu?.Invoke(); };
    }

    /// <summary>
    /// Resetting the timer replays the fade-in each time the screen is entered.
    /// </summary>
    public override void OnEnter() { Ctx.Audio.PlaySummary(); _enterT = 0f; }

    const int MaxPanelH = 376;

    /// <summary>
    /// Moves the buttons 36 px under the panel height this result will use: y 728 for a win or a
    /// loss with no cause (372 + 320 + 36), and y 784 for a loss with a cause.
    /// </summary>
    public void Configure(bool win, Melreren.Roguelike.RunManager run)
    {
        _win = win; _run = run;
        _menu.Bounds = new Rectangle((int)PanelX, (int)(PanelY + PanelHeight(win, run.Stats.DeathCause.Length > 0) + 36f), (int)PanelW, 128);
        _menu.SelectFirst();
    }

    public override void Update(float dt)
    {
        var vp = Ctx.Graphics.Viewport;
        var t = UiLayout.Build(vp.Width, vp.Height, Ctx.Settings.Current.UiScale);
        float fx = Ctx.Settings.Current.ParticleEffectsIntensity;
        _enterT += dt;
        _backdrop.Update(dt, fx);
        // The active row's rectangle is passed to the backdrop every frame, so the particles track
        // the current selection.
        _backdrop.AttractTo(_menu.ActiveRowRect());
        _menu.Update(dt, Ctx.Input, t);
    }

    public override void Draw(SpriteBatch sb)
    {
        var vp = Ctx.Graphics.Viewport;
        float scale = Ctx.Settings.Current.UiScale;
        float fx = Ctx.Settings.Current.ParticleEffectsIntensity;

        Ctx.Canvas.Begin();
        _backdrop.Draw(Ctx.Canvas.Sb, fx);
        Ctx.Canvas.Sb.Begin(transformMatrix: Matrix.Identity);
        DrawContent(Ctx.Canvas.Sb, Ctx.Theme);
        Ctx.Canvas.Sb.End();
        Ctx.Canvas.End(vp.Width, vp.Height, scale);
    }

    /// <summary>
    /// Only a death strip needs the taller 376 px panel. A win never shows one, so a win is 320 px
    /// even if a death cause was recorded.
    /// </summary>
    static int PanelHeight(bool win, bool death)
    {
        return win || !death ? 320 : MaxPanelH;
    }

    void DrawContent(SpriteBatch sb, UiTheme theme)
    {
        // Over the first 0.45 s, c eases from 0 to 1 and rise shrinks from 18 px to 0; at 0.225 s,
        // t is 0.5, c is 0.875 and rise is 2.25 px. Colours below are scaled by c and positions
        // shifted by rise, so the content fades in while sliding up.
        float c = EaseOutCubic(Math.Clamp(_enterT / 0.45f, 0f, 1f));
        float rise = (1f - c) * 18f;
        Color accent = _win ? UiTheme.Ok : UiTheme.Accent;

        // ---- verdict ----
        string verdict = _win ? "THE WORLD IS UNMADED" : "THE WORLD FALLS";
        var vs = theme.Title.MeasureString(verdict);
        float vy = 190f + rise;
        // A soft glow 860 by 260 px, centred on x 960 and on the verdict's vertical middle, sits
        // behind the text at 14% strength once fully faded in.
        sb.Draw(UiTextures.SoftCircle, new Rectangle(960 - 430, (int)(vy + vs.Y / 2f - 130), 860, 260),
            (_win ? UiTheme.Ok : UiTheme.Danger) * (0.14f * c));
        sb.DrawString(theme.Title, verdict, new Vector2(960f - vs.X / 2f, vy), (_win ? UiTheme.Ok : UiTheme.Danger) * c);
        UiTextures.FillRect(sb, new Rectangle(890, (int)(vy + vs.Y + 26f), 140, 2),
            accent * (0.8f * c));

        // Without a run, only the verdict and the buttons are drawn.
        if (_run is null) { _menu.Draw(sb, theme); return; }

        // ---- seed (so a stunning win / agonising loss can be shared and replayed) ----
        string seedLine = "seed " + _run.SeedCode;
        var ss = theme.Small.MeasureString(seedLine);
        sb.DrawString(theme.Small, seedLine, new Vector2(960f - ss.X / 2f, DeathTop + rise), UiTheme.TextDim * c);

        // ---- stat panel ----
        var s = _run.Stats;
        // The death strip shows only on a loss that recorded a non-empty cause.
        bool showDeath = !_win && s.DeathCause.Length > 0;
        var panel = new Rectangle((int)PanelX, (int)(PanelY + rise), (int)PanelW, PanelHeight(_win, showDeath));
        UiTextures.Panel(sb, panel, UiTheme.Panel * c, UiTheme.PanelBorder * c);
        UiTextures.FillRect(sb, new Rectangle(panel.X + 2, panel.Y + 2, panel.Width - 4, 2),
            accent * (0.5f * c));
        // hero time, centred above the grid
        var tsub = theme.Small.MeasureString("time survived");
        sb.DrawString(theme.Small, "time survived", new Vector2(960f - tsub.X / 2f, panel.Y + 26), UiTheme.TextDim * c);
        var ts = theme.Heading.MeasureString(s.FormatTime());
        sb.DrawString(theme.Heading, s.FormatTime(), new Vector2(960f - ts.X / 2f, panel.Y + 54), UiTheme.Text * c);
        UiTextures.FillRect(sb, new Rectangle(panel.X + 32, panel.Y + 110, (int)(PanelW - 64), 2), UiTheme.PanelBorder * c);

        // The eight cells are in reading order, and the third item of each is the value colour.
        // Particles destroyed is the one value shown in the accent colour.
        var cells = new[]
        {
            ("rooms visited", s.RoomsVisited.ToString(), UiTheme.Text),
            ("creatures destroyed", s.EnemiesKilled.ToString(), UiTheme.Text),
            ("essence collected", s.OrbsCollected.ToString(), UiTheme.Text),
            ("souls taken", s.UpgradesTaken.ToString(), UiTheme.Text),
            ("deepest node", s.MaxDepth.ToString(), UiTheme.Text),
            ("damage dealt", $"{s.DamageDealt:N0}", UiTheme.Text),
            ("particles destroyed", $"{s.ParticlesDestroyed:N0}", UiTheme.Accent),
            ("distance traveled", $"{s.DistanceTraveled:N0}", UiTheme.Text),
        };
        // Two columns with padding at both sides and between them: (760 - 3 × 32) / 2 = 332 px
        // each, so the columns start at x 612 and x 976.
        float colW = (PanelW - PanelPad * 3) / 2f;
        for (int i = 0; i < cells.Length; i++)
        {
            // Cells fill left to right, then down. Cell 5 (damage dealt) lands in column 1, row 2,
            // at panel top + 128 + 2 × 42 = panel top + 212.
            int col = i % 2, row = i / 2;
            float cx = PanelX + PanelPad + col * (colW + PanelPad);
            float ry = panel.Y + GridTop + row * GridRowH;
            var label = theme.Body.MeasureString(cells[i].Item1);
            var val = theme.Body.MeasureString(cells[i].Item2);
            // Labels are left-aligned and values right-aligned to the column's right edge, each
            // centred vertically in its 42 px row.
            sb.DrawString(theme.Body, cells[i].Item1, new Vector2(cx, ry + (GridRowH - label.Y) / 2f), UiTheme.TextDim * c);
            sb.DrawString(theme.Body, cells[i].Item2, new Vector2(cx + colW - val.X, ry + (GridRowH - val.Y) / 2f), cells[i].Item3 * c);
        }

        if (showDeath)
        {
            // The strip sits 312 px into the panel and is 40 px tall, so it ends 24 px above the
            // bottom of the 376 px panel.
            var strip = new Rectangle(panel.X + (int)PanelPad, panel.Y + 312, (int)(PanelW - PanelPad * 2), (int)DeathH);
            // Scaling by 26/255 gives a faint tint at roughly 10% opacity, still multiplied by the
            // fade.
            UiTextures.FillRect(sb, strip, UiTheme.Danger * (26f * c / 255f));
            var lab = theme.Body.MeasureString("death");
            sb.DrawString(theme.Body, "death", new Vector2(strip.X + 16, strip.Y + (DeathH - lab.Y) / 2f), UiTheme.Text * c);
            var dc = theme.Body.MeasureString(s.DeathCause);
            sb.DrawString(theme.Body, s.DeathCause, new Vector2(strip.Right - 16 - dc.X, strip.Y + (DeathH - dc.Y) / 2f), UiTheme.Text * c);
        }

        _menu.Draw(sb, theme);
    }

    /// <summary>
    /// Moves fast at the start and slow at the end, giving 0 at t = 0 and 1 at t = 1.
    /// </summary>
    static float EaseOutCubic(float t) => 1f - MathF.Pow(1f - t, 3f);
}
