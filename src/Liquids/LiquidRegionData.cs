using Microsoft.Xna.Framework;

namespace Melreren.Liquids;

/// <summary>
/// One authored fluid region in cell coordinates: a rectangular bulk fill. Pure data
/// with no game-type dependencies.
/// </summary>
public sealed class LiquidRegionData
{
    public int X { get; set; }
    public int Y { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    /// <summary>Catalog id of the liquid.</summary>
    public string LiquidId { get; set; } = "water";
    /// <summary>0..1 normalized fill. Never a discrete block count.</summary>
    public float Fill { get; set; } = 1f;

    public LiquidRegionData Clone() => new()
    {
        X = X,
        Y = Y,
        Width = Width,
        Height = Height,
        LiquidId = LiquidId,
        Fill = Fill
    };

    /// <summary>
    /// Width and Height are not clamped here; ApplyRegion treats negative sizes as empty.
    /// </summary>
    public Rectangle Bounds => new(X, Y, Width, Height);
}
