/*
 * Shows a fixed credits list over an animated backdrop, with one Back row. Each Update rebuilds
 * the UI transform from the viewport and UI scale, advances the backdrop, pulls it toward the
 * active menu row, then passes input to the menu. Draw clears the canvas and paints the backdrop,
 * the heading, the credit rows and the menu, then ends the canvas with the viewport size and UI
 * scale.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Melreren.Core;
using Melreren.UI;

namespace Melreren.Screens;

public class CreditsScreen : Screen
{
    private readonly MenuList _menu = new();
    private readonly MenuBackdrop _backdrop = new();
    private static readonly (string Role, string Name)[] Credits =
    {
        ("The Void", "design & world"),
        ("Little Reaper", "starring role"),
        ("MonoGame", "engine"),
        ("You", "for falling this far"),
    };
    public Screen? ReturnTo { get; set; }
    public Action<Screen>? OnBackNavigate { get; set; }

    public CreditsScreen(GameContext ctx) : base(ctx)
    {
        _backdrop.Init();
        _menu.Bounds = new Rectangle(580, 760, 760, 64);
        // The Back row and the menu's own back input both give the navigator ReturnTo, or this
        // screen itself when ReturnTo is unset. If OnBackNavigate is null, nothing happens.
        _menu.Add("Back", () => OnBackNavigate?.Invoke(ReturnTo ?? this), enabled: true);
        _menu.OnBack = () => OnBackNavigate?.Invoke(ReturnTo ?? this);
    }

    public override void Update(float dt)
    {
        var vp = Ctx.Graphics.Viewport;
        // Rebuilt every frame so that a resized window or a changed UI scale applies at once to
        // menu input.
        UiTransform tx = UiLayout.Build(vp.Width, vp.Height, Ctx.Settings.Current.UiScale);
        float intensity = Ctx.Settings.Current.ParticleEffectsIntensity;
        _backdrop.Update(dt, intensity);
        _backdrop.AttractTo(_menu.ActiveRowRect());

        _menu.Update(dt, Ctx.Input, tx);
    }

    public override void Draw(SpriteBatch sb)
    {
        var vp = Ctx.Graphics.Viewport;
        float uiScale = Ctx.Settings.Current.UiScale;
        float intensity = Ctx.Settings.Current.ParticleEffectsIntensity;

        Ctx.Canvas.Begin(clear: true);
        _backdrop.Draw(Ctx.Canvas.Sb, intensity);
        Ctx.Canvas.Sb.Begin(samplerState: SamplerState.LinearClamp);

        var theme = Ctx.Theme;
        string heading = "CREDITS";
        Vector2 headingSize = theme.Heading.MeasureString(heading);
        sb.DrawString(theme.Heading, heading,
            new Vector2(960 - headingSize.X / 2f, 140),
            UiTheme.Text);

        float y = 300;
        // Rows step 90 units down from 300, so the four entries sit at 300, 390, 480 and 570.
        foreach (var (role, name) in Credits)
        {
            Vector2 roleSize = theme.Body.MeasureString(role);
            Vector2 nameSize = theme.Small.MeasureString(name);
            sb.DrawString(theme.Body, role,
                new Vector2(660, y),
                UiTheme.Text);
            // Names are right-aligned so that their right edge lands at x 1000, and they sit 4
            // units lower than the role text.
            sb.DrawString(theme.Small, name,
                new Vector2(1000 - nameSize.X, y + 4),
                UiTheme.TextDim);
            y += 90;
        }

        _menu.Draw(sb, theme);
        Ctx.Canvas.Sb.End();
        Ctx.Canvas.End(vp.Width, vp.Height, uiScale);
    }
}
