using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Melreren.Liquids;

/// <summary>
/// Authored drain: a cell group that removes liquid at a constant rate.
/// </summary>
public sealed class LiquidDrainData
{
    /// <summary>
    /// Width and Height default to 1 so a drain authored with only a position still covers one
    /// cell.
    /// </summary>
    public string Id { get; set; } = "";
    public int X { get; set; }
    public int Y { get; set; }
    public int Width { get; set; } = 1;
    public int Height { get; set; } = 1;
    /// <summary>Fill removed per second, over the whole group.</summary>
    public float DrainRate { get; set; } = 4f;
    /// <summary>
    /// Copied into a new list so edits to a clone's accepted ids never reach the source drain.
    /// </summary>
    public List<string> AcceptedLiquidIds { get; set; } = new();
    public bool StartEnabled { get; set; } = true;
    public string? TriggerId { get; set; }

    public Rectangle Bounds => new(X, Y, Width, Height);

    public LiquidDrainData Clone() => new()
    {
        Id = Id,
        X = X,
        Y = Y,
        Width = Width,
        Height = Height,
        DrainRate = DrainRate,
        AcceptedLiquidIds = new List<string>(AcceptedLiquidIds),
        StartEnabled = StartEnabled,
        TriggerId = TriggerId
    };
}
