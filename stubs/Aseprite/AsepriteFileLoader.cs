// Stand-in for AsepriteDotNet's loader (not served by any registry here): reads the Aseprite file
// format (header, frames, layer, cel and tag chunks) for RGBA sprites.
using System.IO.Compression;
using System.Text;
using AsepriteDotNet.Aseprite;

namespace AsepriteDotNet.IO;

public static class AsepriteFileLoader
{
    private const ushort FileMagic = 0xA5E0, FrameMagic = 0xF1FA;
    private const ushort LayerChunk = 0x2004, CelChunk = 0x2005, TagsChunk = 0x2018;

    /// <summary>
    /// Reads a whole file. premultiplyAlpha is applied later, when cels are composed into a
    /// texture; the cels keep straight alpha.
    /// </summary>
    public static AsepriteFile FromStream(string name, Stream stream, bool premultiplyAlpha = true)
    {
        using var ms = new MemoryStream();
        stream.CopyTo(ms);
        var r = new BinaryReader(new MemoryStream(ms.ToArray()));

        r.ReadUInt32();
        if (r.ReadUInt16() != FileMagic) throw new InvalidDataException($"{name} is not an Aseprite file.");
        int frameCount = r.ReadUInt16();
        int width = r.ReadUInt16(), height = r.ReadUInt16();
        int depth = r.ReadUInt16();
        // Only 32-bit RGBA sprites are read in this stub; AsepriteDotNet also reads indexed and
        // grayscale files.
        if (depth != 32) throw new NotSupportedException($"{name}: only RGBA sprites are read ({depth} bpp).");
        r.BaseStream.Position = 128;

        var layers = new List<AsepriteLayer>();
        var frames = new List<AsepriteFrame>();
        var tags = new List<AsepriteTag>();
        for (int f = 0; f < frameCount; f++)
        {
            long frameStart = r.BaseStream.Position;
            uint frameBytes = r.ReadUInt32();
            if (r.ReadUInt16() != FrameMagic) throw new InvalidDataException($"{name}: frame {f} is damaged.");
            r.ReadUInt16();
            int durationMs = r.ReadUInt16();
            r.BaseStream.Position = frameStart + 16;
            var cels = new List<AsepriteCel>();
            // Chunks run to the end of the frame; unknown ones are skipped by their size.
            while (r.BaseStream.Position < frameStart + frameBytes)
            {
                long chunkStart = r.BaseStream.Position;
                uint chunkSize = r.ReadUInt32();
                ushort type = r.ReadUInt16();
                long chunkEnd = chunkStart + chunkSize;
                switch (type)
                {
                    case LayerChunk: layers.Add(ReadLayer(r)); break;
                    case CelChunk:
                        var cel = ReadCel(r, chunkEnd, frames);
                        if (cel is not null) cels.Add(cel);
                        break;
                    case TagsChunk: ReadTags(r, tags); break;
                }
                r.BaseStream.Position = chunkEnd;
            }
            frames.Add(new AsepriteFrame(TimeSpan.FromMilliseconds(durationMs), cels));
            r.BaseStream.Position = frameStart + frameBytes;
        }
        return new AsepriteFile(name, width, height, layers, frames, tags);
    }

    private static string ReadString(BinaryReader r) => Encoding.UTF8.GetString(r.ReadBytes(r.ReadUInt16()));

    private static AsepriteLayer ReadLayer(BinaryReader r)
    {
        // This stub drops the layer's flags, type and blend mode and keeps only opacity and name;
        // AsepriteDotNet keeps them on the layer, including whether it is visible.
        r.ReadBytes(12); // flags, type, child level, default size, blend mode
        byte opacity = r.ReadByte();
        r.ReadBytes(3);
        return new AsepriteLayer(ReadString(r), opacity);
    }

    private static AsepriteCel? ReadCel(BinaryReader r, long chunkEnd, List<AsepriteFrame> frames)
    {
        int layer = r.ReadUInt16();
        int x = r.ReadInt16(), y = r.ReadInt16();
        byte opacity = r.ReadByte();
        int type = r.ReadUInt16();
        r.ReadBytes(7);
        switch (type)
        {
            case 0:
            {
                int w = r.ReadUInt16(), h = r.ReadUInt16();
                return new AsepriteCel(layer, x, y, opacity, w, h, r.ReadBytes(w * h * 4));
            }
            case 1:
            {
                // A linked cel reuses the image of the same layer in an earlier frame.
                int linked = r.ReadUInt16();
                var source = linked < frames.Count ? frames[linked].Cels.FirstOrDefault(c => c.LayerIndex == layer) : null;
                return source is null ? null : source with { X = x, Y = y, Opacity = opacity };
            }
            case 2:
            {
                int w = r.ReadUInt16(), h = r.ReadUInt16();
                var packed = r.ReadBytes((int)(chunkEnd - r.BaseStream.Position));
                using var z = new ZLibStream(new MemoryStream(packed), CompressionMode.Decompress);
                var pixels = new byte[w * h * 4];
                z.ReadExactly(pixels);
                return new AsepriteCel(layer, x, y, opacity, w, h, pixels);
            }
            default:
                return null;
        }
    }

    private static void ReadTags(BinaryReader r, List<AsepriteTag> tags)
    {
        int count = r.ReadUInt16();
        r.ReadBytes(8);
        for (int i = 0; i < count; i++)
        {
            int from = r.ReadUInt16(), to = r.ReadUInt16();
            r.ReadBytes(13); // direction, repeat, reserved, colour
            tags.Add(new AsepriteTag(ReadString(r), from, to));
        }
    }
}
