/*
 * Holds the records for room reward zones, placed pickups and pickup budgets, with
 * PickupBudget.For choosing the budget counts from a room's size.
 */
using Microsoft.Xna.Framework;
using Melreren.Roguelike;

namespace Melreren.World.Gen;

/// <summary>
/// Room reward zones, placed pickups and per-room-size pickup budgets.
/// </summary>
public sealed record RewardZone(
    Vector2 Position,
    RewardZoneKind Kind,
    int Section,
    int SurfaceIndex);

/// <summary>
/// Value and Material default to 0 and Spirit when a spawn omits them.
/// </summary>
public readonly record struct PickupSpawn(
    PickupType Type,
    Vector2 Position,
    RewardZoneKind Zone,
    int Section,
    int Value = 0,
    MaterialFragmentKind Material = MaterialFragmentKind.Spirit);

public readonly record struct PickupBudget(
    int CommonMin,
    int CommonMax,
    int RecoveryMin,
    int RecoveryMax,
    int OptionalMax)
{
    /// <summary>
    /// Adds one to the summed maxima, so Medium gives 6 + 2 + 1 + 1 = 10.
    /// </summary>
    public int TotalMax => CommonMax + RecoveryMax + OptionalMax + 1;

    /// <summary>
    /// Every size other than Small or Medium falls through to the largest budget.
    /// </summary>
    public static PickupBudget For(RoomSize size) =>
        size switch
        {
            RoomSize.Small  => new PickupBudget(1, 3, 0, 1, 1),
            RoomSize.Medium => new PickupBudget(3, 6, 1, 2, 1),
            _               => new PickupBudget(5, 10, 2, 4, 2)
        };
}
