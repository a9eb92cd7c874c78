using Microsoft.Xna.Framework;

namespace Melreren.World.Gen;

// SpawnZone — a contiguous run of solid cells in one row, with vertical
// clearance above.
public sealed class SpawnZone
{
    public int X0 { get; init; }
    public int X1 { get; init; }
    public int Y { get; init; }
    public float Clearance { get; init; }
    /// <summary>
    /// X1 is exclusive, as in the segment lookups.
    /// </summary>
    public int Width => X1 - X0;
    /// <summary>
    /// Thresholds are pixels of headroom. A larger size fit implies the smaller ones.
    /// </summary>
    public bool FitsSmall => Clearance >= 60f;
    public bool FitsMedium => Clearance >= 100f;
    public bool FitsLarge => Clearance >= 200f;
}
