/*
 * A labelled box that fires OnClick on a mouse press while hovered, or on Confirm while Focused,
 * and takes its fill, border and text colors from hover and focus.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Melreren.Input;

namespace Melreren.UI;

public class Button : UIElement
{
    public string Label { get; set; } = "";
    public Action? OnClick { get; set; }
    public bool Focused { get; set; }

    public Button(string label, Rectangle bounds) { Label = label; Bounds = bounds; }

    public override void Update(float dt, InputManager input, UiTransform tf)
    {
        base.Update(dt, input, tf);
        // A hovered mouse press takes precedence, so one frame never clicks twice.
        if (Hovered && input.MouseLeftPressed) Click();
        else if (Focused && input.WasPressed(InputAction.Confirm)) Click();
    }

    private void Click()
    {
        if (!Enabled || !Visible) return;
        OnClick?.Invoke();
    }

    public override void Draw(SpriteBatch sb, UiTheme theme)
    {
        // Focus adds 0.5, so a focused button that is not hovered already gets the accent border
        // (0.5 > 0.4); hovered and focused gives 1.5, clamped to 1 for the colors.
        float hv = HoverAmount + (Focused ? 0.5f : 0f);
        Color fill = Lerp(new Color(34, 37, 50), new Color(32, 58, 53), MathHelper.Clamp(hv, 0, 1));
        UiTextures.Panel(sb, Bounds, fill, hv > 0.4f ? UiTheme.Accent : UiTheme.PanelBorder);
        var size = theme.Body.MeasureString(Label);
        sb.DrawString(theme.Body, Label,
            new Vector2(Bounds.X + (Bounds.Width - size.X) / 2f, Bounds.Y + (Bounds.Height - size.Y) / 2f),
            Lerp(UiTheme.TextDim, UiTheme.Text, MathHelper.Clamp(hv, 0, 1)));
    }
}
