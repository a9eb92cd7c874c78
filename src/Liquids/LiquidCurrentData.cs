/*
 * Mutable description of a rectangular current region with a push direction, a strength and flags
 * for acting on liquid, the player and enemies. Bounds rebuilds the rectangle from X, Y, Width and
 * Height on every read.
 */
using Microsoft.Xna.Framework;

namespace Melreren.Liquids;

public sealed class LiquidCurrentData
{
    public string Id { get; set; } = "";
    public int X { get; set; }
    public int Y { get; set; }
    public int Width { get; set; } = 4;
    public int Height { get; set; } = 2;
    public float DirectionX { get; set; } = 1f;
    public float DirectionY { get; set; } = 0f;
    public float Strength { get; set; } = 60f;
    public bool AffectLiquid { get; set; } = true;
    public bool AffectPlayer { get; set; } = true;
    public bool AffectEnemies { get; set; } = true;

    public Rectangle Bounds => new(X, Y, Width, Height);

    /// <summary>
    /// Copies every property one by one, so later edits to the clone leave the source untouched.
    /// </summary>
    public LiquidCurrentData Clone() => new()
    {
        Id = Id,
        X = X,
        Y = Y,
        Width = Width,
        Height = Height,
        DirectionX = DirectionX,
        DirectionY = DirectionY,
        Strength = Strength,
        AffectLiquid = AffectLiquid,
        AffectPlayer = AffectPlayer,
        AffectEnemies = AffectEnemies
    };
}
