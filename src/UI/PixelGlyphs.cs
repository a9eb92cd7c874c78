using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Melreren.UI;

/// <summary>
/// A 5x7 bitmap font drawn with <see cref="UiTextures.Pixel"/>, 1 px between letters, for the
/// title and the HUD's button glyphs. Letters it has no glyph for draw as a space.
/// </summary>
public static class PixelGlyphs
{
    private const int W = 5, H = 7, Gap = 1;

    // Each row is 5 bits, the leftmost pixel in the highest bit.
    private static readonly Dictionary<char, byte[]> Glyphs = new()
    {
        ['A'] = new byte[] { 0b01110, 0b10001, 0b10001, 0b11111, 0b10001, 0b10001, 0b10001 },
        ['B'] = new byte[] { 0b11110, 0b10001, 0b10001, 0b11110, 0b10001, 0b10001, 0b11110 },
        ['E'] = new byte[] { 0b11111, 0b10000, 0b10000, 0b11110, 0b10000, 0b10000, 0b11111 },
        ['L'] = new byte[] { 0b10000, 0b10000, 0b10000, 0b10000, 0b10000, 0b10000, 0b11111 },
        ['M'] = new byte[] { 0b10001, 0b11011, 0b10101, 0b10101, 0b10001, 0b10001, 0b10001 },
        ['N'] = new byte[] { 0b10001, 0b11001, 0b10101, 0b10011, 0b10001, 0b10001, 0b10001 },
        ['R'] = new byte[] { 0b11110, 0b10001, 0b10001, 0b11110, 0b10100, 0b10010, 0b10001 },
        ['T'] = new byte[] { 0b11111, 0b00100, 0b00100, 0b00100, 0b00100, 0b00100, 0b00100 },
        ['X'] = new byte[] { 0b10001, 0b10001, 0b01010, 0b00100, 0b01010, 0b10001, 0b10001 },
        ['3'] = new byte[] { 0b11110, 0b00001, 0b00001, 0b01110, 0b00001, 0b00001, 0b11110 },
    };

    public static int MeasureText(string text, int scale)
        => text.Length == 0 ? 0 : (text.Length * (W + Gap) - Gap) * scale;

    /// <summary>Draws text with its top-left at (x, y); perLetterOffsets, when given, shifts each letter.</summary>
    public static void Draw(SpriteBatch sb, string text, int x, int y, int scale, Color color, Vector2[]? perLetterOffsets = null)
    {
        for (int i = 0; i < text.Length; i++)
        {
            if (!Glyphs.TryGetValue(char.ToUpperInvariant(text[i]), out var rows)) continue;
            var off = perLetterOffsets is not null && i < perLetterOffsets.Length ? perLetterOffsets[i] : Vector2.Zero;
            int lx = x + i * (W + Gap) * scale + (int)off.X, ly = y + (int)off.Y;
            for (int r = 0; r < H; r++)
                for (int c = 0; c < W; c++)
                    if ((rows[r] & (1 << (W - 1 - c))) != 0)
                        sb.Draw(UiTextures.Pixel, new Rectangle(lx + c * scale, ly + r * scale, scale, scale), color);
        }
    }
}
