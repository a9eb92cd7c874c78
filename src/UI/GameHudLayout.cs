using System;
using Microsoft.Xna.Framework;

namespace Melreren.UI;

/// <summary>
/// Where the HUD's panels sit in reference space: inside the part of the 1920x1080 canvas that
/// the window shows at the current UI scale, so a scale above 1 doesn't push them off screen.
/// </summary>
public readonly struct GameHudLayout
{
    public Rectangle SafeBounds { get; init; }
    public Vector2 PlayerOrigin { get; init; }
    public Vector2 MapOrigin { get; init; }
    public float HealthWidth { get; init; }
    public float EssenceWidth { get; init; }
    public float FooterY { get; init; }

    public static GameHudLayout Build(int w, int h, float uiScale)
    {
        var tf = UiLayout.Build(w, h, uiScale);
        Vector2 tl = tf.WindowToRef(Vector2.Zero), br = tf.WindowToRef(new Vector2(w, h));
        var visible = new Rectangle((int)MathF.Ceiling(tl.X), (int)MathF.Ceiling(tl.Y),
            (int)(br.X - tl.X), (int)(br.Y - tl.Y));
        var safe = Rectangle.Intersect(visible, UiLayout.FullScreen());
        // Narrow views shorten the bars rather than run them under the map panel.
        float bars = Math.Clamp(safe.Width - 468f - 124f - 140f, 160f, 360f);
        return new GameHudLayout
        {
            SafeBounds = safe,
            PlayerOrigin = new Vector2(safe.Left + 24, safe.Top + 24),
            MapOrigin = new Vector2(safe.Right - 468, safe.Top + 24),
            HealthWidth = bars,
            EssenceWidth = bars * 0.8f,
            FooterY = safe.Bottom - 40,
        };
    }
}
