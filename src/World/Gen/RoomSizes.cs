/*
 * Sizes rooms: fixed viewport dimensions, per-size pixel bounds and budget scales, and a random
 * size pick from three settable weights. Pick scales one uniform double by the weight total and
 * compares it to the running sums; the two-argument overload can instead draw without Large.
 */
using System;

namespace Melreren.World.Gen;

public static class RoomSizes
{
    // Single-viewport dimensions.
    public const int ViewW = 1280;
    public const int ViewH = 720;

    // Per-size room bounds, in pixels.
    public static (int MinW, int MaxW, int MinH, int MaxH) Range(RoomSize size) => size switch
    {
        // Small: 1 × 1 to 1.5 × 1.3 viewports.
        RoomSize.Small  => (1344, 1848, 720, 936),
        // Medium: 2 × 1.5 to 3 × 2 viewports.
        RoomSize.Medium => (2688, 3696, 1080, 1584),
        // Large: 3 × 2 to 5 × 3.5 viewports.
        RoomSize.Large  => (3864, 6384, 1440, 2520),
        _ => throw new ArgumentOutOfRangeException(nameof(size)),
    };

    public static float BudgetScale(RoomSize size) => size switch
    {
        RoomSize.Small  => 1.0f,
        RoomSize.Medium => 1.75f,
        RoomSize.Large  => 2.5f,
        _ => throw new ArgumentOutOfRangeException(nameof(size)),
    };

    /// <summary>
    /// Weights are relative and need not sum to 100; with all three at zero, r is 0 and Pick always
    /// returns Large.
    /// </summary>
    public static float SmallWeight { get; set; } = 30f;
    public static float MediumWeight { get; set; } = 50f;
    public static float LargeWeight { get; set; } = 20f;

    // Weighted random pick of a room size.
    public static RoomSize Pick(Random rng)
    {
        float total = SmallWeight + MediumWeight + LargeWeight;
        // With the defaults the total is 100: r 65 is past Small's 30 but under 80, so Medium.
        float r = (float)(rng.NextDouble() * total);
        if (r < SmallWeight) return RoomSize.Small;
        if (r < SmallWeight + MediumWeight) return RoomSize.Medium;
        return RoomSize.Large;
    }

    /// <summary>
    /// Passing true removes Large from the draw; false keeps all three sizes eligible.
    /// </summary>
    public static RoomSize Pick(Random rng, bool mayFollowLarge)
    {
        if (!mayFollowLarge)
            return Pick(rng);
        return PickNoLarge(rng);
    }

    private static RoomSize PickNoLarge(Random rng)
    {
        float total = SmallWeight + MediumWeight;
        float r = (float)(rng.NextDouble() * total);
        return r < SmallWeight ? RoomSize.Small : RoomSize.Medium;
    }
}
