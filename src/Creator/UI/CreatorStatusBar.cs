/*
 * Draws the workspace's bottom bar with a colored save-state dot and text on the left, optional
 * stats text after it, and right-aligned action buttons that it also updates each frame.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Melreren.Input;
using Melreren.UI;

namespace Melreren.Creator.UI;

/// <summary>
/// Thin status bar at the bottom of the workspace. Left side shows save-state;
/// right side contains action buttons.
/// </summary>
public sealed class CreatorStatusBar
{
    private Rectangle _bounds;

    public string StateText { get; set; } = "Saved";
    public Color StateColor { get; set; } = UiTheme.Ok;
    public string StatsText { get; set; } = "";
    public List<CreatorButton> Actions { get; } = new();

    public void Layout(Rectangle bottomBar) { _bounds = bottomBar; }

    public void Update(InputManager input, UiTransform tf)
    {
        foreach (var b in Actions) b.Update(input, tf);
    }

    public void Draw(SpriteBatch sb, UiTheme theme)
    {
        UiTextures.FillRect(sb, _bounds, new Color(16, 18, 26, 240));
        var sep = new Rectangle(_bounds.Left, _bounds.Top, _bounds.Width, 1);
        UiTextures.FillRect(sb, sep, UiTheme.PanelBorder);

        // Left: saved state
        int x = _bounds.X + 16;
        int ty = _bounds.Y + (_bounds.Height - theme.Small.LineSpacing) / 2;
        var dot = new Rectangle(x, _bounds.Y + _bounds.Height / 2 - 4, 8, 8);
        UiTextures.FillRect(sb, dot, StateColor);
        x += 16;
        sb.DrawString(theme.Small, StateText, new Vector2(x, ty), StateColor);
        x += (int)theme.Small.MeasureString(StateText).X + 24;

        if (!string.IsNullOrEmpty(StatsText))
        {
            sb.DrawString(theme.Small, StatsText, new Vector2(x, ty), UiTheme.TextDim);
        }

        // Right: action chips, laid out right-to-left
        int rx = _bounds.Right - 16;
        // Walks actions from last to first so the most recently added sits rightmost; hidden
        // buttons are skipped and take no space.
        for (int i = Actions.Count - 1; i >= 0; i--)
        {
            var btn = Actions[i];
            if (!btn.Visible) continue;
            int w = (int)theme.Body.MeasureString(btn.Label).X + 28;
            int h = _bounds.Height - 12;
            // Button rectangles are assigned only while drawing, so an Update earlier in a frame
            // sees the previous frame's position, and whatever Rect held before the first Draw.
            btn.Rect = new Rectangle(rx - w, _bounds.Y + 6, w, h);
            btn.Draw(sb, theme, null);
            rx -= w + 10;
        }
    }

    public CreatorButton AddAction(string label, System.Action onClick, string tooltip = null)
    {
        // Returns the button so callers can change it later, for example hide it through Visible.
        var b = new CreatorButton { Label = label, OnClick = onClick, Tooltip = tooltip };
        Actions.Add(b);
        return b;
    }
}
