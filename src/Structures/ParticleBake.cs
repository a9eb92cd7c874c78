using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Melreren.Structures;

/// <summary>
/// Paints a chunk's internal texture once, at a given size. The result is
/// uploaded as a texture and drawn like one.
///
/// This is cosmetic: sand tones, bright specks and light edge grains. The
/// pattern uses its own seeded Random, so the same seed gives the same look.
/// </summary>
public static class ParticleBake
{
    public sealed class BakeCanvas
    {
        private readonly Color[] _buf;
        public int W { get; }
        public int H { get; }
        internal BakeCanvas(Color[] buf, int w, int h) { _buf = buf; W = w; H = h; }

        /// <summary>Add a soft round spot of color (float pixel coords).</summary>
        public void Splat(float x, float y, float radius, Color c)
        {
            // Zero alpha or a non-positive radius adds nothing, so both return before any pixel is
            // touched; this also keeps radius from being a divisor of zero.
            if (c.A == 0 || radius <= 0) return;
            int pad = (int)MathF.Ceiling(radius);
            int x0 = Math.Max(0, (int)(x - pad)), x1 = Math.Min(W - 1, (int)(x + pad));
            int y0 = Math.Max(0, (int)(y - pad)), y1 = Math.Min(H - 1, (int)(y + pad));
            float r2 = radius * radius;
            for (int py = y0; py <= y1; py++)
            {
                int row = py * W;
                for (int px = x0; px <= x1; px++)
                {
                    // Distances are measured to pixel centres, so a spot at (3.5, 3.5) puts its
                    // full colour on pixel (3, 3).
                    float dx = px + 0.5f - x, dy = py + 0.5f - y;
                    float d2 = dx * dx + dy * dy;
                    if (d2 > r2) continue;
                    // t runs from 1 at the centre to 0 at the rim; with radius 2 and a distance of
                    // 1, t is 0.5 before smoothing and stays 0.5 after it.
                    float t = 1 - MathF.Sqrt(d2) / radius;
                    t = t * t * (3 - 2 * t);            // smoothstep falloff
                    ref Color p = ref _buf[row + px];
                    // Channels add and saturate at 255 rather than blend, so overlapping spots
                    // only ever brighten, and alpha builds up as well.
                    p.R = (byte)Math.Min(255, p.R + (int)(c.R * t));
                    p.G = (byte)Math.Min(255, p.G + (int)(c.G * t));
                    p.B = (byte)Math.Min(255, p.B + (int)(c.B * t));
                    p.A = (byte)Math.Min(255, p.A + (int)(c.A * t));
                }
            }
        }
    }

    /// <summary>
    /// Bake a texture of the given size. <paramref name="paint"/> receives a
    /// canvas and does whatever drawing it likes.
    /// </summary>
    public static Texture2D Bake(GraphicsDevice gd, int w, int h, Action<BakeCanvas> paint)
    {
        // The buffer starts as transparent black, so every pixel's colour comes only from the
        // splats that reach it.
        var buf = new Color[w * h];
        var canvas = new BakeCanvas(buf, w, h);
        paint(canvas);

        var tex = new Texture2D(gd, w, h);
        tex.SetData(buf);
        return tex;
    }

    /// <summary>Multiply a colour's brightness and set its alpha.</summary>
    public static Color Shade(Color c, float f, byte alpha)
        => new(
            (byte)Math.Clamp((int)(c.R * f), 0, 255),
            (byte)Math.Clamp((int)(c.G * f), 0, 255),
            (byte)Math.Clamp((int)(c.B * f), 0, 255),
            alpha);

    /// <summary>
    /// Chunk pattern: mottling, bright specks and light edge grains, sized to
    /// the chunk in whole pixels (clamped to 8..192).
    /// </summary>
    public static Texture2D BakeChunkPattern(GraphicsDevice gd, float sizeX, float sizeY, Color color, int seed)
    {
        // Sizes are truncated and then clamped, so 7.9 becomes 8 and 500 becomes 192; this keeps
        // the insets below positive.
        int w = Math.Clamp((int)sizeX, 8, 192), h = Math.Clamp((int)sizeY, 8, 192);
        // All randomness in the paint callback comes from this one generator in a fixed order, so
        // changing the order of the draws changes the pattern for a seed.
        var rng = new Random(seed);

        return Bake(gd, w, h, cv =>
        {
            // Large, barely-different mottling blobs
            int blobCount = Math.Clamp(w * h / 300, 4, 40);
            for (int i = 0; i < blobCount; i++)
                cv.Splat(4 + (float)rng.NextDouble() * (w - 8),
                         4 + (float)rng.NextDouble() * (h - 8),
                         5 + (float)rng.NextDouble() * 4,
                         Shade(color, 0.35f, 42));

            // Fine grain specks
            int speckCount = Math.Clamp(w * h / 60, 10, 200);
            for (int i = 0; i < speckCount; i++)
            {
                // Mostly 0.55x to 1.3x brightness, occasionally a brighter speck
                float f = 0.55f + (float)rng.NextDouble() * 0.75f;
                // About 15% of specks get +0.5, so f reaches up to 1.8; Shade then clamps the
                // channels.
                if (rng.NextDouble() < 0.15) f += 0.5f;
                cv.Splat(2 + (float)rng.NextDouble() * (w - 4),
                         2 + (float)rng.NextDouble() * (h - 4),
                         1.1f + (float)rng.NextDouble() * 1.3f,
                         Shade(color, f, (byte)(90 + rng.Next(100))));
            }

            // Lighter grains along the outer ring
            var bright = EdgeTint(color);
            int edge = Math.Clamp((w + h) / 6, 8, 64);
            for (int i = 0; i < edge; i++)
            {
                // Half the grains sit on the top or bottom rows at a random x, the rest on the
                // left or right columns at a random y.
                bool top = rng.NextDouble() < 0.5;
                float x = top ? 1 + (float)rng.NextDouble() * (w - 2)
                              : (rng.NextDouble() < 0.5 ? 1.5f : w - 2.5f);
                float y = top ? (rng.NextDouble() < 0.5 ? 1.5f : h - 2.5f)
                              : 1 + (float)rng.NextDouble() * (h - 2);
                cv.Splat(x, y, 1.3f + (float)rng.NextDouble() * 0.8f,
                         Shade(bright, 1f, (byte)(160 + rng.Next(70))));
            }
        });
    }

    /// <summary>
    /// This pulls the colour toward a light grey: black maps to 140 and white to 254.
    /// </summary>
    private static Color EdgeTint(Color c)
        => new Color(
            (byte)Math.Clamp((int)(c.R * 0.45f + 140.25f), 0, 255),
            (byte)Math.Clamp((int)(c.G * 0.45f + 140.25f), 0, 255),
            (byte)Math.Clamp((int)(c.B * 0.45f + 140.25f), 0, 255));
}
