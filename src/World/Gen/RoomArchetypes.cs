namespace Melreren.World.Gen;

using Melreren.Roguelike;

public static class RoomArchetypes
{
    /// <summary>Per-archetype width/height draws as fractions of the range (§6 question 3: drawn from
    /// each range by archetype — a tower is narrow, an arena intermediate).</summary>
    private static (float lo, float hi) WidthFrac(RoomArchetype a) => a switch
    {
        RoomArchetype.Vertical or RoomArchetype.Tower => (0f, 0.35f),
        RoomArchetype.Secret => (0.15f, 0.45f),
        RoomArchetype.Arena => (0.25f, 0.6f),
        RoomArchetype.Traversal => (0.4f, 0.9f),
        RoomArchetype.Bridge or RoomArchetype.Cavern or RoomArchetype.Islands => (0.45f, 0.95f),
        _ => (0.7f, 1f),     // gauntlets and anything wide
    };

    private static (float lo, float hi) HeightFrac(RoomArchetype a) => a switch
    {
        RoomArchetype.Vertical or RoomArchetype.Tower => (0.75f, 1f),
        RoomArchetype.Secret => (0.6f, 0.95f),
        RoomArchetype.Arena => (0.3f, 0.6f),
        RoomArchetype.Traversal => (0.45f, 0.85f),
        _ => (0.55f, 0.9f),
    };

    public static int HeightFor(RoomArchetype archetype, RoomSize size, Random rng)
    {
        var (_, _, minH, maxH) = RoomSizes.Range(size);
        var (v0, v1) = HeightFrac(archetype);
        float f = v0 + (float)rng.NextDouble() * (v1 - v0);
        // Adding 6 before the division rounds to the nearest 12 px tile; the clamp keeps the
        // rounded value within range.
        return Math.Clamp((minH + (int)(f * (maxH - minH)) + 6) / 12 * 12, minH, maxH); // whole tiles
    }

    public static int WidthFor(RoomArchetype archetype, RoomSize size, Random rng)
    {
        var (minW, maxW, _, _) = RoomSizes.Range(size);
        var (v0, v1) = WidthFrac(archetype);
        float f = v0 + (float)rng.NextDouble() * (v1 - v0);
        // This rounds down to a multiple of 168 px, then clamps back up to minW if the result
        // falls below it.
        return Math.Clamp((minW + (int)(f * (maxW - minW))) / 168 * 168, minW, maxW); // whole 14-tile cells
    }

    /// <summary>
    /// The node type's archetype (DUNGEON_MAP.md §3), drawn uniformly from a per-type pool; boss and
    /// miniboss rooms are always arenas.
    /// </summary>
    public static RoomArchetype PickFor(RoomType nodeType, System.Random rng) => nodeType switch
    {
        RoomType.Combat => Pick(rng, RoomArchetype.Traversal, RoomArchetype.Traversal,
            RoomArchetype.Arena, RoomArchetype.Gauntlet, RoomArchetype.Cavern,
            RoomArchetype.Islands, RoomArchetype.Vertical),
        RoomType.Challenge => Pick(rng, RoomArchetype.Bridge, RoomArchetype.Vertical,
            RoomArchetype.Gauntlet, RoomArchetype.Tower),
        RoomType.Treasure => Pick(rng, RoomArchetype.Secret, RoomArchetype.Cavern, RoomArchetype.Islands),
        RoomType.Miniboss or RoomType.Boss => RoomArchetype.Arena,
        _ => RoomArchetype.Traversal,
    };

    private static RoomArchetype Pick(System.Random rng, params RoomArchetype[] options)
        => options[rng.Next(options.Length)];

    /// <summary>All archetypes, in weighting order.</summary>
    public static readonly IReadOnlyList<RoomArchetype> All = new[]
    {
        RoomArchetype.Traversal, RoomArchetype.Vertical, RoomArchetype.Arena, RoomArchetype.Bridge,
        RoomArchetype.Cavern, RoomArchetype.Tower, RoomArchetype.Islands, RoomArchetype.Gauntlet,
        RoomArchetype.Secret,
    };

    /// <summary>
    /// The WEIGHTED pick (BSP_STRUCTURES.md §2; §3): room type first, then a biome tint and a
    /// low-instability bonus for traversal and arena rooms.
    /// </summary>
    public static RoomArchetype PickFor(Melreren.Roguelike.RoomType type, BiomeId biome, int instability, System.Random rng)
    {
        if (type is RoomType.Boss or RoomType.Miniboss) return RoomArchetype.Arena;
        // Sanctum rooms are handled here but not by the unweighted overload, which sends them to
        // the default case.
        if (type == RoomType.Sanctum) return RoomArchetype.Traversal;

        // Base weight by room type: treasure and challenge rooms draw from their own pools, other
        // rooms favour traversal and never roll a secret.
        static int Base(Melreren.Roguelike.RoomType t, RoomArchetype a) => (t, a) switch
        {
            (RoomType.Treasure, RoomArchetype.Cavern or RoomArchetype.Islands or RoomArchetype.Secret) => 2,
            (RoomType.Treasure, _) => 0,
            (RoomType.Challenge, RoomArchetype.Vertical or RoomArchetype.Bridge or RoomArchetype.Tower or RoomArchetype.Gauntlet) => 2,
            (RoomType.Challenge, _) => 0,
            _ => a == RoomArchetype.Secret ? 0 : a == RoomArchetype.Traversal ? 4 : 2,
        };
        int Biome(RoomArchetype a) => biome switch
        {
            BiomeId.AshFields => a == RoomArchetype.Traversal || a == RoomArchetype.Bridge ? 3 : 1,
            BiomeId.FrozenHollow => a == RoomArchetype.Vertical || a == RoomArchetype.Cavern ? 3 : 1,
            BiomeId.RottingGarden => a == RoomArchetype.Islands || a == RoomArchetype.Secret ? 3 : 1,
            BiomeId.StormFoundry => a == RoomArchetype.Bridge || a == RoomArchetype.Tower ? 3 : 1,
            BiomeId.TheVoid => a is RoomArchetype.Tower or RoomArchetype.Islands or RoomArchetype.Gauntlet ? 3 : 1,
            _ => 1,
        };

        // Weighted draw over all archetypes.
        int total = 0;
        foreach (var a in All) total += Weight(a);
        // If every weight were zero, Next(0) would return 0 and the final fallback would give
        // Traversal.
        int pick = rng.Next(total);
        foreach (var a in All) { pick -= Weight(a); if (pick < 0) return a; }
        return RoomArchetype.Traversal;

        int Weight(RoomArchetype a)
        {
            int b = Base(type, a);
            if (b == 0) return 0;
            // A tint multiplies by 3 rather than adding the biome value; with the low-instability
            // bonus, traversal in ash fields at L1 weighs 4 × 3 × 2 = 24.
            if (Biome(a) > 1) b *= 3;                     // biome tint
            if (instability <= 1 && (a == RoomArchetype.Traversal || a == RoomArchetype.Arena)) b *= 2; // low-instability bonus
            return b;
        }
    }
}
