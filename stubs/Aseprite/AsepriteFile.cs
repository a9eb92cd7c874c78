// Stand-in for AsepriteDotNet (not served by any registry here): the parsed document of an
// Aseprite file, with only what the game's sprite sheet needs.
namespace AsepriteDotNet.Aseprite;

/// <summary>A parsed .aseprite file: canvas size, layers, frames with their cels, and tags.</summary>
public sealed class AsepriteFile
{
    public string Name { get; }
    public int CanvasWidth { get; }
    public int CanvasHeight { get; }
    public IReadOnlyList<AsepriteLayer> Layers { get; }
    public IReadOnlyList<AsepriteFrame> Frames { get; }
    public IReadOnlyList<AsepriteTag> Tags { get; }

    public AsepriteFile(string name, int width, int height, IReadOnlyList<AsepriteLayer> layers,
        IReadOnlyList<AsepriteFrame> frames, IReadOnlyList<AsepriteTag> tags)
    {
        Name = name; CanvasWidth = width; CanvasHeight = height; Layers = layers; Frames = frames; Tags = tags;
    }
}

public sealed record AsepriteLayer(string Name, byte Opacity);

/// <summary>One cel: an RGBA image (4 bytes a pixel, straight alpha) placed on one layer of one frame.</summary>
public sealed record AsepriteCel(int LayerIndex, int X, int Y, byte Opacity, int Width, int Height, byte[] Pixels);

public sealed record AsepriteFrame(TimeSpan Duration, IReadOnlyList<AsepriteCel> Cels);

public sealed record AsepriteTag(string Name, int From, int To);
