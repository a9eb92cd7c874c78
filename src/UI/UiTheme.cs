/*
 * Holds the fixed palette shared by every screen, the four fonts loaded from content, text
 * truncation and the form animation timings. Colours and constants are static. Fonts exist only
 * once an instance is built with a ContentManager.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace Melreren.UI;

public class UiTheme
{
    public static readonly Color Bg          = new(8, 9, 14);
    public static readonly Color Panel       = new(24, 26, 36, 235);
    public static readonly Color PanelBorder = new(70, 74, 92);
    public static readonly Color Text        = new(226, 222, 212);
    public static readonly Color TextDim     = new(148, 150, 162);
    public static readonly Color Accent       = new(186, 128, 235);
    public static readonly Color AccentSoft   = new(186, 128, 235, 90);
    public static readonly Color SoulGlow     = new(224, 188, 246);
    public static readonly Color Danger      = new(224, 74, 74);
    public static readonly Color Ok          = new(126, 205, 140);

    public SpriteFont Title { get; }
    public SpriteFont Heading { get; }
    public SpriteFont Body { get; }
    public SpriteFont Small { get; }

    public UiTheme(ContentManager content)
    {
        Title   = content.Load<SpriteFont>("Fonts/Title");
        Heading = content.Load<SpriteFont>("Fonts/Heading");
        Body    = content.Load<SpriteFont>("Fonts/Body");
        Small   = content.Load<SpriteFont>("Fonts/Small");
    }

    /// <summary>
    /// Drops one character at a time from the end and tests each candidate with the ellipsis
    /// appended. Cost grows with text length times measurement.
    /// </summary>
    public static string Ellipsize(SpriteFont font, string text, int maxWidth)
    {
        if (font.MeasureString(text).X <= maxWidth) return text;
        for (int i = text.Length - 1; i > 0; i--)
        {
            string s = text.Substring(0, i) + "...";
            if (font.MeasureString(s).X <= maxWidth) return s;
        }
        // This is reached when even one character plus "..." is too wide. The result is returned
        // whatever its width.
        return "...";
    }

    /// <summary>
    /// Duration in seconds of the focus and unfocus animation for forms.
    /// </summary>
    public const float FormTime = 0.25f;         // form focused / idle unfocus
    /// <summary>
    /// Duration in seconds of the reversed animation played on cancel or deselection.
    /// </summary>
    public const float DissolveTime = 0.25f;     // form cancel / deselection reverse
}
