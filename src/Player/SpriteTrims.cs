/*
 * Finds the tight box around a sprite region's visible pixels and collects such boxes for every
 * frame of the given animation tags. Compute steps each tag's animation through its frames and
 * calls GetOpaqueBounds once per distinct texture region. It stores each result relative to the
 * region's top-left corner, keyed by the region itself.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using MonoGame.Aseprite;
using MGTexture2D = Microsoft.Xna.Framework.Graphics.Texture2D;

namespace Melreren.Player;

public static class SpriteTrims
{
    public const int DefaultAlphaThreshold = 8;

    /// <summary>
    /// Pixels count as visible only when alpha exceeds the threshold, and the result is in texture
    /// coordinates. For example, opaque columns 10-20 and rows 5-30 of a 32x32 region at (64, 0)
    /// give (74, 5, 11, 26).
    /// </summary>
    public static Rectangle GetOpaqueBounds(MGTexture2D texture, Rectangle sourceRectangle, int alphaThreshold = DefaultAlphaThreshold)
    {
        if (sourceRectangle.Width <= 0 || sourceRectangle.Height <= 0)
            return Rectangle.Empty;

        var pixels = new Color[sourceRectangle.Width * sourceRectangle.Height];
        texture.GetData(0, sourceRectangle, pixels, 0, pixels.Length);

        // The bounds start inverted so the first visible pixel sets all four edges; if maxX stays
        // at -1, no pixel was found.
        int minX = sourceRectangle.Width;
        int minY = sourceRectangle.Height;
        int maxX = -1;
        int maxY = -1;

        for (int y = 0; y < sourceRectangle.Height; y++)
        {
            int rowStart = y * sourceRectangle.Width;
            for (int x = 0; x < sourceRectangle.Width; x++)
            {
                if (pixels[rowStart + x].A <= alphaThreshold)
                    continue;
                if (x < minX)
                    minX = x;
                if (x > maxX)
                    maxX = x;
                if (y < minY)
                    minY = y;
                if (y > maxY)
                    maxY = y;
            }
        }

        // Fully transparent regions return Rectangle.Empty, as do source rectangles with no area.
        if (maxX < 0)
            return Rectangle.Empty;

        return new Rectangle(
            sourceRectangle.X + minX,
            sourceRectangle.Y + minY,
            maxX - minX + 1,
            maxY - minY + 1);
    }

    // Computes, for every frame region used by every tag, the opaque bounds
    // of that region relative to the region itself, keyed by the frame's region.
    public static Dictionary<Rectangle, Rectangle> Compute(SpriteSheet sheet, string[] tags)
    {
        var trims = new Dictionary<Rectangle, Rectangle>();
        foreach (var evt in tags)
        {
            var player = sheet.CreateAnimatedSprite(evt);
            if (player == null)
                continue;

            player.Play();
            for (int i = 0; i < player.FrameCount; i++)
            {
                player.SetFrame(i);
                var frame = player.CurrentFrame;
                if (frame?.TextureRegion == null)
                    continue;

                var region = frame.TextureRegion.Bounds;
                // A frame region shared across tags is measured only once.
                if (trims.ContainsKey(region))
                    continue;

                Rectangle opaque = GetOpaqueBounds(frame.TextureRegion.Texture, region);
                // Regions with no visible pixels get no entry, so callers must handle missing
                // keys.
                if (opaque.Width > 0 && opaque.Height > 0)
                {
                    trims[region] = new Rectangle(
                        opaque.X - region.X,
                        opaque.Y - region.Y,
                        opaque.Width,
                        opaque.Height);
                }
            }
        }
        return trims;
    }
}
