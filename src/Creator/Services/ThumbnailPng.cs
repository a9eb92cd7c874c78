using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Melreren.Creator.Domain;

namespace Melreren.Creator.Services
{
    /// <summary>Creates a placeholder PNG for a content item.
    /// Simple colored rectangle by content type - valid 192x108 PNG.</summary>
    public static class ThumbnailPng
    {
        public const int Width = 192;
        public const int Height = 108;

        /// <summary>Generate a thumbnail PNG for the given content type.
        /// Uses the graphics device to create and save a colored rectangle.</summary>
        public static byte[] Generate(CreatorContentType type, GraphicsDevice device)
        {
            // Types not listed get a neutral grey pair.
            var (bg, border) = type switch
            {
                CreatorContentType.Run => (new Color(45, 35, 75), new Color(120, 90, 200)),
                CreatorContentType.Room => (new Color(25, 50, 70), new Color(60, 130, 180)),
                CreatorContentType.Enemy => (new Color(70, 30, 30), new Color(200, 70, 70)),
                CreatorContentType.Encounter => (new Color(30, 60, 40), new Color(70, 180, 100)),
                _ => (new Color(40, 40, 45), new Color(100, 100, 110)),
            };

            var texture = new Texture2D(device, Width, Height);
            var pixels = new Color[Width * Height];

            for (int y = 0; y < Height; y++)
            {
                for (int x = 0; x < Width; x++)
                {
                    // 4px border
                    bool isBorder = x < 4 || x >= Width - 4 || y < 4 || y >= Height - 4;
                    // Row-major index: pixel (x, y) is at y * 192 + x.
                    pixels[y * Width + x] = isBorder ? border : bg;
                }
            }

            texture.SetData(pixels);
            using var ms = new MemoryStream();
            // The texture is disposed only after the PNG bytes are written to the stream.
            texture.SaveAsPng(ms, Width, Height);
            texture.Dispose();
            return ms.ToArray();
        }

        /// <summary>Minimal valid 1x1 PNG for testing when device unavailable.</summary>
        private static byte[] CreateMinimalPng()
        {
            // 1x1 RGB PNG
            return new byte[]
            {
                0x89,0x50,0x4E,0x47,0x0D,0x0A,0x1A,0x0A,
                0x00,0x00,0x00,0x0D,0x49,0x48,0x44,0x52,
                0x00,0x00,0x00,0x01,0x00,0x00,0x00,0x01,
                0x08,0x02,0x00,0x00,0x00,0x90,0x77,0x53,
                0xDE,0x00,0x00,0x00,0x0C,0x49,0x44,0x41,
                0x54,0x08,0xD7,0x63,0xF8,0xCF,0xC0,0x00,
                0x00,0x03,0x01,0x01,0x00,0x12,0x3A,0x52,
                0xFC,0x00,0x00,0x00,0x00,0x49,0x45,0x4E,
                0x44,0xAE,0x42,0x60,0x82
            };
        }

        /// <summary>
        /// Built once at type initialization and shared; callers get the same array instance.
        /// </summary>
        public static byte[] TestPng { get; } = CreateMinimalPng();
    }
}
