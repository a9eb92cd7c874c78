/*
 * Builds two shared runtime textures, a 1x1 white pixel and a 64x64 soft white disc, and draws
 * simple shapes by stretching the pixel. Create must run before any drawing. It disposes earlier
 * textures first, so it can be called again after a device reset.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Melreren.UI;

public static class UiTextures
{
    public static Texture2D Pixel = null!;

    // Shared soft round blob — the bloom/glow/particle primitive behind every vfx layer.
    public static Texture2D SoftCircle = null!;

    public static void Create(GraphicsDevice gd)
    {
        Dispose();
        Pixel = new Texture2D(gd, 1, 1);
        Pixel.SetData(new[] { Color.White });
        const int d = 64;
        var tex = new Texture2D(gd, d, d);
        var px = new Color[d * d];
        for (int y = 0; y < d; y++)
        for (int x = 0; x < d; x++)
        {
            float dx = x - (d - 1) / 2f, dy = y - (d - 1) / 2f;
            // t is the distance from the centre, 31.5, in units of the 32 px radius, so t = 1 at
            // the edge.
            float t = MathF.Sqrt(dx * dx + dy * dy) / (d / 2f);
            float v = MathF.Min(MathF.Max(1f - t, 0f), 1f);
            // Squaring gives 0.25 at half radius. All four channels carry v, so the disc is
            // premultiplied white that fades at the same rate in colour and alpha.
            v *= v; // quadratic falloff
            px[y * d + x] = new Color(v, v, v, v);
        }
        tex.SetData(px);
        SoftCircle = tex;
    }

    public static void FillRect(SpriteBatch sb, Rectangle r, Color c) => sb.Draw(Pixel, r, c);

    /// <summary>
    /// All four strips lie inside r, so the outline never grows the rectangle. The corner squares
    /// are drawn twice.
    /// </summary>
    public static void OutlineRect(SpriteBatch sb, Rectangle r, int t, Color c)
    {
        sb.Draw(Pixel, new Rectangle(r.X, r.Y, r.Width, t), c);
        sb.Draw(Pixel, new Rectangle(r.X, r.Bottom - t, r.Width, t), c);
        sb.Draw(Pixel, new Rectangle(r.X, r.Y, t, r.Height), c);
        sb.Draw(Pixel, new Rectangle(r.Right - t, r.Y, t, r.Height), c);
    }

    public static void Panel(SpriteBatch sb, Rectangle r, Color bg, Color border)
    {
        FillRect(sb, r, bg);
        OutlineRect(sb, r, 2, border);
    }

    // Arc approximated by square dots, one about every 0.18 rad (at least 6 steps).
    public static void DrawArc(SpriteBatch sb, Vector2 c, float radius, float startAngle, float endAngle, int thickness, Color color)
    {
        // One step per 0.18 rad, with a minimum of 6. A half circle of π rad gives 17 steps and so
        // 18 dots, because the loop includes both ends.
        int segs = Math.Max(6, (int)(Math.Abs(endAngle - startAngle) / 0.18f));
        for (int i = 0; i <= segs; i++)
        {
            float a = startAngle + (endAngle - startAngle) * (i / (float)segs);
            var p = c + new Vector2(MathF.Cos(a), MathF.Sin(a)) * radius;
            sb.Draw(Pixel, new Rectangle((int)p.X - thickness / 2, (int)p.Y - thickness / 2, thickness, thickness), color);
        }
    }

    /// <summary>
    /// Nulling after disposal means a second Dispose call is harmless.
    /// </summary>
    public static void Dispose() { Pixel?.Dispose(); SoftCircle?.Dispose(); Pixel = null!; SoftCircle = null!; }
}
