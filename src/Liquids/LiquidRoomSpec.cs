using System;
using System.Collections.Generic;

namespace Melreren.Liquids;

/// <summary>
/// Typed description of a room's liquids: grid size, regions, sources, drains, currents and
/// scheduled actions.
/// </summary>
public sealed class LiquidRoomSpec
{
    public int Columns { get; init; }
    public int Rows { get; init; }
    /// <summary>
    /// Empty array defaults keep the lists non-null for specs that set only some of them.
    /// </summary>
    public IReadOnlyList<LiquidRegionData> Regions { get; init; } = Array.Empty<LiquidRegionData>();
    public IReadOnlyList<LiquidSourceData> Sources { get; init; } = Array.Empty<LiquidSourceData>();
    public IReadOnlyList<LiquidDrainData> Drains { get; init; } = Array.Empty<LiquidDrainData>();
    public IReadOnlyList<LiquidCurrentData> Currents { get; init; } = Array.Empty<LiquidCurrentData>();
    public IReadOnlyList<LiquidSimulator.ScheduledAction> ScheduledActions { get; init; } = Array.Empty<LiquidSimulator.ScheduledAction>();

    /// <summary>Total cells covered by the regions.</summary>
    public int AuthoredCellCount
    {
        get
        {
            int total = 0;
            for (int i = 0; i < Regions.Count; i++)
                total += Math.Max(0, Regions[i].Width) * Math.Max(0, Regions[i].Height);
            return total;
        }
    }
}
