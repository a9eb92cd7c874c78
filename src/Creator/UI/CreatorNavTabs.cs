/*
 * Lays out a row of text tabs across a top bar, detects clicks on them and draws the active one
 * highlighted. Layout must run before Update or Draw, since both walk the rectangles it builds;
 * selection is reported through OnTabSelected rather than applied here.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Melreren.Input;
using Melreren.UI;

namespace Melreren.Creator.UI;

/// <summary>Tab strip at the top of the window. Clicking a tab fires OnTabSelected.</summary>
public sealed class CreatorNavTabs
{
    public string[] Tabs { get; } = new[]
    {
        "Creator", "Room Forge", "Enemy Forge", "Encounter Builder", "Run Builder", "Community"
    };

    public int ActiveIndex { get; set; }
    public System.Action<int> OnTabSelected { get; set; }

    private readonly List<Rectangle> _tabRects = new();
    private Rectangle _bounds;
    private SpriteFont _font;

    public void Layout(Rectangle topBar, SpriteFont font)
    {
        _bounds = topBar;
        _font = font;
        _tabRects.Clear();
        int x = 16;
        foreach (var name in Tabs)
        {
            // Each tab is its text width plus 12 px padding per side; a 60 px label gives 84 px,
            // so the next tab starts at 16 + 84 + 12 = 112.
            int w = (int)font.MeasureString(name).X + 24;
            _tabRects.Add(new Rectangle(x, topBar.Y + 8, w, topBar.Height - 16));
            x += w + 12;
        }
    }

    public void Update(InputManager input, UiTransform tf)
    {
        var mp = tf.WindowToRef(input.MousePosition);
        for (int i = 0; i < _tabRects.Count; i++)
        {
            if (_tabRects[i].Contains(mp) && input.MouseLeftPressed)
            {
                // Clicking the already active tab fires nothing, and ActiveIndex is never changed
                // here; the caller must set it for the highlight to move.
                if (i == ActiveIndex)
                    break;
                OnTabSelected?.Invoke(i);
                return;
            }
        }
    }

    public void Draw(SpriteBatch sb, UiTheme theme)
    {
        // Falls back to the theme's body font if Layout has not stored one.
        var font = _font ?? theme.Body;
        for (int i = 0; i < _tabRects.Count; i++)
        {
            bool active = i == ActiveIndex;
            var r = _tabRects[i];
            if (active)
            {
                UiTextures.FillRect(sb, r, UiTheme.Accent * 0.12f);
                // Underline accent
                var underline = new Rectangle(r.Left, r.Bottom - 2, r.Width, 2);
                UiTextures.FillRect(sb, underline, UiTheme.Accent);
            }
            var textColor = active ? UiTheme.SoulGlow : UiTheme.TextDim;
            var measure = font.MeasureString(Tabs[i]);
            sb.DrawString(font, Tabs[i],
                          new Vector2(r.X + (r.Width - measure.X) / 2f, r.Y + (r.Height - measure.Y) / 2f),
                          textColor);
        }
    }
}
