using System;
using System.Collections.Generic;
using Melreren.Liquids;
using Melreren.Roguelike;
using Melreren.Structures;
using Melreren.World.Gen;

namespace Melreren.World;

/// <summary>
/// Data-driven liquid generation driven by the actual generated room geometry.
/// Cavern basins get deep pools, optionally fed by a waterfall source with a drain below,
/// and collector trays on the ground get shallow pools. Some rooms roll dry and get no liquid at all.
/// </summary>
public static class ProceduralLiquids
{
    /// <summary>Sim grid cell size in pixels.</summary>
    private const int Cell = 12;
    private const int MaxPitPools = 2;
    private const int MaxPoolsPerRoom = 3;
    /// <summary>How many cells deep the collector tray pools get.</summary>
    private const int TrayDepth = 2;

    /// <summary>Chance a basin pool gets a waterfall source.</summary>
    private const float WaterfallChance = 0.5f;
    /// <summary>Chance a pool gets a gentle current field.</summary>
    private const float CurrentChance = 0.35f;
    private const float SourceRate = 3f;
    private const float DrainRate = 4f;

    /// <summary>
    /// Builds the liquid patch for one generated room, or returns null when the room rolls dry.
    /// Geometry comes straight from the room's recorded features: <paramref name="basins"/> are
    /// the cavern pits (DeckTopY = the deck above, FloorTopY = the basin floor below),
    /// and <paramref name="trays"/> are the collector pools the main pass laid on the ground.
    /// All region, source and drain coordinates are in sim cells.
    /// </summary>
    public static LiquidRoomSpec? Build(
        Biome biome, RoomNode node, Random rng, int widthPx, int heightPx,
        IReadOnlyList<LiquidBasin> basins, IReadOnlyList<TrayPool> trays, IReadOnlyList<ParticleStructure> structures)
    {
        // This room type never gets liquid, so rng is not drawn for it.
        if (node.Type is RoomType.Sanctum) return null;
        if (basins.Count == 0 && trays.Count == 0) return null;

        string liquidId = biome.Id switch
        {
            BiomeId.RottingGarden => "sludge",
            BiomeId.StormFoundry => "acid",
            _ => "water",
        };
        double clarity = biome.Id switch
        {
            BiomeId.AshFields => 0.7,
            BiomeId.TheVoid => 0.6,
            _ => 0.8,
        };
        // One roll per room decides dry or wet; with clarity 0.8 a room stays wet 80% of the time.
        if (rng.NextDouble() >= clarity) return null;

        var regions = new List<LiquidRegionData>();
        var sources = new List<LiquidSourceData>();
        var drains = new List<LiquidDrainData>();
        var currents = new List<LiquidCurrentData>();

        // The grid rounds up so partial edge cells count; 1600 px gives 134 columns, and a zero
        // size still gives one.
        int cols = Math.Max(1, (int)Math.Ceiling(widthPx / (float)Cell));
        int rows = Math.Max(1, (int)Math.Ceiling(heightPx / (float)Cell));

        // Deep cavern pits: pools resting on the basin floor, up to a few cells deep.
        int pitPlaced = 0;
        // Basin pools come first, so they can use up the shared MaxPoolsPerRoom before any tray
        // pool is placed.
        for (int i = 0; i < basins.Count && pitPlaced < MaxPitPools; i++)
        {
            LiquidBasin b = basins[i];
            // One cell in from each basin wall on both sides; a basin needs at least four interior
            // columns (cEnd - c0 >= 3) to be considered.
            int c0 = b.L / Cell + 1;
            int cEnd = (b.R / Cell) - 1;
            if (cEnd - c0 < 3) continue;
            int floorTopRow = b.FloorTopY / Cell;
            // Depth is the deck-to-floor gap, less 84 px, in 12 px cells, kept to 3..5; a 156 px
            // gap gives (156-84)/12 = 6, clamped to 5.
            int depth = Math.Clamp((b.FloorTopY - b.DeckTopY - 84) / Cell, 3, 5);
            int topRow = floorTopRow - depth;
            EachClearRun(c0, cEnd, topRow, depth, 3, cols, rows, structures, (a, z) =>
            {
                // EachClearRun keeps walking after the cap is reached, so every extra run lands
                // here and is dropped.
                if (pitPlaced >= MaxPitPools) return;
                regions.Add(new LiquidRegionData
                {
                    X = a,
                    Y = topRow,
                    Width = z - a + 1,
                    Height = depth,
                    LiquidId = liquidId,
                });
                pitPlaced++;

                bool waterfall = rng.NextDouble() < WaterfallChance;
                int mid = (a + z) / 2;
                // The feeder drops from just under a solid ledge above the pool.
                // Search outward from the pool's middle.
                int dropC = mid, dropRow = -1;
                // Columns are tried in the order mid, mid-2, mid+2, mid-4, mid+4, skipping any
                // outside the pool run a..z.
                int[] offsets = new[] { 0, -2, 2, -4, 4 };
                foreach (int off in offsets)
                {
                    int c = mid + off;
                    if (c < a || c > z) continue;
                    // Scans upward from two rows above the pool top to at most nine rows above,
                    // stopping at row 0, for a solid cell with open space under it.
                    for (int r = topRow - 2; r >= Math.Max(0, topRow - 9); r--)
                    {
                        if (GameWorld.IsCellSolidIn(structures, c, r) && !GameWorld.IsCellSolidIn(structures, c, r + 1))
                        {
                            dropC = c;
                            dropRow = r + 1;
                            break;
                        }
                    }
                    if (dropRow >= 0) break;
                }
                // With no ledge found, the source falls back to four rows above the pool top or
                // four cells below the deck, whichever is higher; it can go negative and then
                // yields no source.
                if (dropRow < 0) dropRow = Math.Min(topRow - 4, b.DeckTopY / Cell + 4);
                var drop = waterfall && dropRow >= 0 && !GameWorld.IsCellSolidIn(structures, dropC, dropRow);
                // Source and drain are added only when the drop cell is open and both drain cells
                // just above the basin floor are open.
                var openTop = !GameWorld.IsCellSolidIn(structures, a, floorTopRow - 1)
                              && !GameWorld.IsCellSolidIn(structures, a + 1, floorTopRow - 1);
                if (drop && openTop)
                {
                    sources.Add(new LiquidSourceData
                    {
                        Id = "gen-src-" + regions.Count,
                        LiquidId = liquidId,
                        CellX = dropC,
                        CellY = dropRow,
                        DirectionX = 0f,
                        DirectionY = 1f,
                        EmissionRate = SourceRate,
                        Infinite = true,
                        RequiresPoolBelow = true,
                    });
                    drains.Add(new LiquidDrainData
                    {
                        Id = "gen-drain-" + regions.Count,
                        X = a,
                        Y = floorTopRow - 1,
                        Width = 2,
                        Height = 1,
                        DrainRate = DrainRate,
                    });
                }

                if (rng.NextDouble() < CurrentChance)
                    AddCurrent(currents, regions.Count, a, topRow, z - a + 1, depth, rng);
            });
        }

        // Surface collector pools: low (2-cell) liquid bodies laid on the deck floor.
        for (int i = 0; i < trays.Count && regions.Count < MaxPoolsPerRoom; i++)
        {
            TrayPool t = trays[i];
            // Unlike basins, trays start at their left edge cell and trim only the right edge;
            // they need three columns.
            int c0 = t.L / Cell;
            int cEnd = (t.R / Cell) - 1;
            if (cEnd - c0 < 2) continue;
            int topRow = t.SurfaceY / Cell;
            EachClearRun(c0, cEnd, topRow, TrayDepth, 2, cols, rows, structures, (a, z) =>
            {
                if (regions.Count >= MaxPoolsPerRoom) return;
                regions.Add(new LiquidRegionData { X = a, Y = topRow, Width = z - a + 1, Height = TrayDepth, LiquidId = liquidId });
                if (rng.NextDouble() < CurrentChance)
                    AddCurrent(currents, regions.Count, a, topRow, z - a + 1, TrayDepth, rng);
            });
        }

        if (regions.Count == 0) return null;
        return new LiquidRoomSpec { Columns = cols, Rows = rows, Regions = regions, Sources = sources, Drains = drains, Currents = currents };
    }

    /// <summary>Walks <paramref name="c0"/>..<paramref name="cEnd"/> and yields each maximal run of clear columns at least <paramref name="minRun"/> wide.</summary>
    private static void EachClearRun(
        int c0, int cEnd, int topRow, int depth, int minRun, int cols, int rows,
        IReadOnlyList<ParticleStructure> structures, Action<int, int> onRun)
    {
        int runStart = -1;
        // The loop runs one column past cEnd so a run that reaches the end is still closed and
        // reported.
        for (int c = c0; c <= cEnd + 1; c++)
        {
            var clear = c <= cEnd && ColumnClear(c, topRow, depth, cols, rows, structures);
            if (clear)
            {
                if (runStart < 0) runStart = c;
                continue;
            }
            if (runStart >= 0)
            {
                int a = runStart;
                int z = c - 1;
                runStart = -1;
                // Runs shorter than minRun are dropped silently, so a long span broken by solids
                // may yield nothing.
                if (z - a + 1 >= minRun) onRun(a, z);
            }
        }
    }

    private static void AddCurrent(List<LiquidCurrentData> currents, int idx, int x, int y, int width, int height, Random rng)
    {
        currents.Add(new LiquidCurrentData
        {
            Id = "gen-cur-" + idx,
            X = x,
            Y = y,
            Width = width,
            Height = height,
            DirectionX = rng.NextDouble() < 0.5 ? -1f : 1f,
            Strength = 24f + (float)(rng.NextDouble() * 24.0),
        });
    }

    /// <summary>True when every cell of the column strip is inside the grid and solid-free.</summary>
    private static bool ColumnClear(int c, int topRow, int depth, int cols, int rows, IReadOnlyList<ParticleStructure> structures)
    {
        if (c < 0 || c >= cols) return false;
        for (int row = topRow; row < topRow + depth; row++)
        {
            // Any row outside the grid counts as blocked, so pools cannot hang off the top or
            // bottom edge.
            if (row < 0 || row >= rows || GameWorld.IsCellSolidIn(structures, c, row)) return false;
        }
        return true;
    }
}
