/*
 * Generates a room's layout and contents from a RoomNode. Build rolls an archetype, size and
 * complexity budget, then runs up to five seeded attempts. In each, the archetype or section
 * builders place grid-snapped structure masks into a shared Ctx, and Validate accepts or rejects
 * the layout by reachability over a TraversalGraph; if every attempt fails, a plain fallback
 * layout is used unvalidated. Commit turns the chosen blueprint into ParticleStructures in the
 * GameWorld, adds exit markers, spawns enemies, settles the treasure spot and builds liquids from
 * the recorded basins and tray pools. Every placement passes through Ctx.TryPlace, which refuses
 * overlaps and keeps the spawn and exit areas clear, so builders must set Ctx.MainTop before
 * placing anything. The public portal helpers define the exit portal shape that PickExit tests
 * chests against.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Melreren.Roguelike;
using Melreren.Structures;
using Melreren.World.Gen;

namespace Melreren.World;

public static class RoomGeneratorV2
{
    /// <summary>
    /// Ctx.FloorTop is the room height less these 80 pixels, rounded down to the 12px grid, so a
    /// 720px room puts the base floor at 636. SpotGrounded also probes this far below a treasure
    /// spot, and two builders reuse it as a random range for widths.
    /// </summary>
    private const int FloorDepth = 80;
    /// <summary>
    /// Besides its public use, this class steps by this value horizontally when laying the slab row
    /// across the Bridge chasm and the island row at the top of the Islands climb.
    /// </summary>
    public const int UpperDoorTop = 170;
    /// <summary>
    /// A surface counts as the upper route only when its Y is at most this value and it reaches
    /// within 24px of the right edge. The same number also serves as a horizontal margin for
    /// galleries, tower tiers, secret pockets and treasure columns.
    /// </summary>
    private const int UpperRouteLimit = 360;
    /// <summary>
    /// The portal shape is a rectangular shaft PortalHeight tall under a semicircular cap whose
    /// radius is this half-width; InPortal tests against that outline.
    /// </summary>
    public const float PortalHalfWidth = 29.25f;
    public const float PortalHeight = 42.75f;

    // Exit-portal spring positions, shared by the room builder and the exit picker so a chest
    // resolves to the same exit everywhere.
    public const float UpperPortalBottomY = 303f;
    /// <summary>
    /// Default height of section galleries above MainTop, and the rise a reachable surface must
    /// reach in Validate for non-small rooms that need a gallery.
    /// </summary>
    public const int GalleryRise = 228;

    /// <summary>
    /// The spring is the cap's circle centre at the top of the shaft, half a width in from rightX
    /// and one portal height above the floor; rightX 1600 and spawnY 636 give (1570.75, 593.25).
    /// </summary>
    public static Vector2 SinglePortalSpring(float rightX, float spawnY) =>
        new(rightX - PortalHalfWidth, spawnY - PortalHeight);

    /// <summary>
    /// The upper portal's bottom is fixed at UpperPortalBottomY, so its spring Y is always 303 -
    /// 42.75 = 260.25 whatever the room height.
    /// </summary>
    public static Vector2 UpperPortalSpring(float rightX) =>
        new(rightX - PortalHalfWidth, UpperPortalBottomY - PortalHeight);

    /// <summary>
    /// Same geometry as the single-exit portal, standing on spawnY; PickExit returns index 1 for
    /// it.
    /// </summary>
    public static Vector2 LowerPortalSpring(float rightX, float spawnY) =>
        new(rightX - PortalHalfWidth, spawnY - PortalHeight);

    /// <summary>
    /// Returns the vertical midpoint of the whole portal outline. The cap top sits halfW above the
    /// spring and the shaft bottom sits height below it, so the midpoint is (height - halfW) / 2
    /// below the spring, 6.75px with the default sizes.
    /// </summary>
    public static Vector2 PortalLightCenter(Vector2 spring, float halfW, float height) =>
        new(spring.X, spring.Y + (height - halfW) / 2f);

    /// <summary>
    /// Maps a chest position to the exit whose portal contains it, or -1 when none does. The
    /// arguments must be the same rightX and spawnY the room used, or the tested shapes will not
    /// line up with the portals.
    /// </summary>
    public static int PickExit(int exitCount, bool hasUpperRoute, Vector2 chest, float rightX, float spawnY)
    {
        if (exitCount == 0) return -1;
        // With one exit the portal stands on spawnY and its index is 0.
        if (exitCount == 1)
            return InPortal(chest, SinglePortalSpring(rightX, spawnY), PortalHalfWidth, PortalHeight) ? 0 : -1;
        // With two exits the upper portal is tested first and only when the room has an upper
        // route, so a point inside both shapes resolves to 0. Without the route only the lower
        // portal, index 1, can match.
        if (hasUpperRoute && InPortal(chest, UpperPortalSpring(rightX), PortalHalfWidth, PortalHeight))
            return 0;
        if (InPortal(chest, LowerPortalSpring(rightX, spawnY), PortalHalfWidth, PortalHeight))
            return 1;
        return -1;
    }

    public static bool InPortal(Vector2 point, Vector2 spring, float halfW, float height)
    {
        // Outside the shaft's horizontal extent, which also bounds the cap, the point is out
        // regardless of height.
        if (point.X < spring.X - halfW || point.X > spring.X + halfW) return false;
        if (point.Y > spring.Y + height) return false;
        // Any point from the spring level down to the shaft bottom is inside, since X was already
        // bounded above.
        if (point.Y >= spring.Y) return true; // shaft
        // Above the spring only points within radius halfW of it count: 20px straight above gives
        // 400 <= 855.56 and is inside, while 30px above gives 900 and is outside.
        float dx = point.X - spring.X;
        float dy = point.Y - spring.Y;
        return dx * dx + dy * dy <= halfW * halfW; // cap
    }

    /// <summary>
    /// Builds one room into the world. The archetype, width, height and budget are rolled once from
    /// rng, so every attempt shares them and only the layout randomness changes between attempts.
    /// </summary>
    public static RoomBuildResult Build(GameWorld world, Biome biome, System.Random rng, RoomNode node)
    {
        var archetype = RoomArchetypes.PickFor(node.Type, biome.Id,
            RunManager.InstabilityForDepth(node.Depth), rng);
        int width = RoomArchetypes.WidthFor(archetype, node.Size, rng);
        int height = RoomArchetypes.HeightFor(archetype, node.Size, rng);
        var budget = ComplexityBudget.For(RunManager.InstabilityForDepth(node.Depth));
        // One seed is drawn from rng and each attempt gets its own Random from seed + attempt *
        // 1000003. The attempts therefore differ, yet the whole sequence is reproducible from
        // rng's state.
        int seed = rng.Next();
        for (int attempt = 0; attempt < 5; attempt++)
        {
            var bp = TryBuild(biome, node, archetype, width, height, budget,
                new System.Random(seed + attempt * 1000003));
            // The attempt index is passed on and ends up in RoomBuildResult.AttemptsUsed.
            if (bp != null) return Commit(world, biome, rng, node, bp, attempt);
        }

        // After five rejected attempts the plain fallback layout is committed with AttemptsUsed 5;
        // it never goes through Validate.
        return Commit(world, biome, rng, node, FallbackBlueprint(node, width, height), 5);
    }

    /// <summary>
    /// Runs one layout attempt into a fresh Ctx and returns the validated blueprint, or null when
    /// Validate rejects it.
    /// </summary>
    private static Blueprint TryBuild(Biome biome, RoomNode node, RoomArchetype archetype, int width, int height,
        ComplexityBudget budget, System.Random rng)
    {
        var ctx = new Ctx(biome, node.Type, node.Size, width, height, rng, budget)
        {
            Archetype = archetype,
            TwoExit = node.Exits.Count == 2,
        };
        // Non-small rooms build as sections; Miniboss/Boss rooms keep their archetype builder.
        if (ctx.Size != RoomSize.Small && node.Type is not (RoomType.Miniboss or RoomType.Boss))
            BuildSections(ctx, node);
        else
            BuildFor(ctx, archetype, node);
        // Two-exit rooms that came out of the builders without a reachable high surface at the
        // right edge get a staircase added before erosion and validation.
        if (node.Exits.Count == 2 && !HasUpperRoute(ctx)) EnsureUpperRoute(ctx);
        foreach (var e in ctx.Out)
        {
            // Erosion runs after every structure has been placed and stamped into Ctx.Graph, so
            // that graph no longer matches the eroded masks; Validate builds a fresh graph from
            // Ctx.Out instead. The predicate handed to Erode picks out the first and last row of
            // each mask.
            if (e.Kind is "cliff" or "island" or "pocket" or "wall" or "mound")
                e.Mask.Erode(rng, budget.Erosion, (col, row) => row == 0 || row == e.Mask.Rows - 1);
        }

        var result = Validate(ctx, node);
        // ArchetypeName records the rolled archetype even when the room was built as sections.
        if (result != null) result.ArchetypeName = archetype.ToString();
        return result;
    }

    /// <summary>
    /// Stamps every emitted mask into a fresh graph and finds the main-floor segment under the
    /// spawn x of 140. It then looks for any segment that reaches within 24px of the right edge at
    /// or above UpperRouteLimit and that a path connects to. Returns false when the spawn floor
    /// segment itself is missing.
    /// </summary>
    private static bool HasUpperRoute(Ctx c)
    {
        var g = new TraversalGraph(c.Width, c.Height);
        foreach (var e in c.Out) g.Stamp(e.Mask, e.Kind);
        g.BuildSegments();
        SurfaceSegment mainSeg = null;
        foreach (var s in g.Segments)
            if (s.Y == c.MainTop && s.X0 <= 140 && 140 < s.X1) { mainSeg = s; break; }
        if (mainSeg == null) return false;
        foreach (var s in g.Segments)
            if (s.X1 >= c.Width - 24 && s.Y <= UpperRouteLimit && g.PathExists(mainSeg, s)) return true;
        return false;
    }

    /// <summary>
    /// Tries the staircase at three anchors in order, 500, 640 and 380 px from the right edge; a
    /// 1600px room tries x = 1100, 960 and 1220, and the first success stops the search.
    /// </summary>
    private static void EnsureUpperRoute(Ctx c)
    {
        int target = 280;
        int[] anchors = { c.Width - 500, c.Width - 640, c.Width - 380 };
        foreach (int a in anchors)
            if (TryStaircase(c, a, target)) return;
    }

    /// <summary>
    /// Places slabs 120px apart going up from 110px above the main floor until y reaches targetY or
    /// 26 steps are made, then adds a 252px stone ledge flush with the right edge. With MainTop 636
    /// and targetY 280 the steps land at 526, 406 and 286, and the loop ends at 166. Slabs placed
    /// before a failed step stay in Ctx.Out, so a later anchor builds among them.
    /// </summary>
    private static bool TryStaircase(Ctx c, int x, int targetY)
    {
        int y = c.MainTop - 110;
        int steps = 0;
        while (y > targetY && steps < 26)
        {
            if (!TryPlaceStep(c, ref x, y)) return false;
            y -= 120;
            steps++;
        }

        // The ledge tries the upper portal's bottom line first, then 24px above and 24px below it;
        // it fails only when all three overlap something.
        foreach (int dy in new[] { 0, -24, 24 })
        {
            int topY = 303 + dy;
            if (c.TryPlace(StructurePrimitives.FloorStrip(c.Width - 252, 252, topY, 3, c.Rng),
                    "floor", Material.Stone)) return true;
        }

        return false;
    }

    /// <summary>
    /// Tries five x positions for one slab at height y: the current x, 150 right (capped at Width -
    /// 260), two fixed spots near the right edge, and 150 left (floored at 260). On success x is
    /// updated by reference, so the next step continues from the slab that landed. allowDoorBand
    /// lets steps near the exit enter the door band.
    /// </summary>
    private static bool TryPlaceStep(Ctx c, ref int x, int y)
    {
        int[] candidates = { x, System.Math.Min(x + 150, c.Width - 260), c.Width - 160, c.Width - 260, System.Math.Max(x - 150, 260) };
        foreach (int cx in candidates)
        {
            // A slab dropped on a tray lip or into its pool would dam the fill.
            if (!ClearOfTrays(c, SnapGrid(cx), SnapGrid(y), 110)) continue;
            if (c.TryPlace(StructurePrimitives.SlabPlatform(cx, y, 110, c.Rng), "slab", PickSlab(c), allowDoorBand: true)) { x = cx; return true; }
        }

        return false;
    }

    /// <summary>
    /// Small rooms and Miniboss/Boss rooms reach this dispatch. An archetype without a case places
    /// nothing, and Validate rejects a room with no structures.
    /// </summary>
    private static void BuildFor(Ctx c, RoomArchetype archetype, RoomNode node)
    {
        switch (archetype)
        {
            case RoomArchetype.Traversal: BuildTraversal(c); break;
            case RoomArchetype.Vertical: BuildVertical(c); break;
            case RoomArchetype.Arena: BuildArena(c, node); break;
            case RoomArchetype.Bridge: BuildBridge(c); break;
            case RoomArchetype.Cavern: BuildCavern(c); break;
            case RoomArchetype.Tower: BuildTower(c); break;
            case RoomArchetype.Islands: BuildIslands(c); break;
            case RoomArchetype.Gauntlet: BuildGauntlet(c); break;
            case RoomArchetype.Secret: BuildSecretRoom(c, node); break;
        }
    }

    /// <summary>
    /// Lays the full-width main floor at MainTop, tinting two or three random column ranges with
    /// the biome accent and, in Challenge rooms, one more range with Voltaic.
    /// </summary>
    private static void PlaceFloor(Ctx c)
    {
        var matClass = Pick(c.Biome.FloorPool, c.Rng);
        var strips = new List<(int L, int R)>();
        // The bound is re-rolled on every check, so the loop always makes two strips and a third
        // half the time.
        for (int i = 0; i < 2 + c.Rng.Next(2); i++)
        {
            int wCols = 5 + c.Rng.Next(5);
            // lCol ranges from 10 to 123 - wCols, so a strip always ends by column 122.
            int lCol = 10 + c.Rng.Next(114 - wCols);
            strips.Add((lCol, lCol + wCols - 1));
        }

        bool challenge = c.Type == RoomType.Challenge;
        if (challenge)
        {
            int wCols = 6 + c.Rng.Next(5);
            int lCol = 10 + c.Rng.Next(114 - wCols);
            // The Challenge strip is added last, which is how the cell function below picks it out
            // as the Voltaic one.
            strips.Add((lCol, lCol + wCols - 1));
        }

        // Six or seven rows, but never more than fit between MainTop and the room bottom; with the
        // default MainTop in a 720px room that is 84 / 12 = 7 rows.
        int depthRows = System.Math.Min(6 + c.Rng.Next(2), (c.Height - c.MainTop) / 12);
        var floorMask = StructurePrimitives.FloorStrip(0, c.Width, c.MainTop, depthRows, c.Rng);
        // Later strips override earlier ones where they overlap, and SafeFloorMaterial then swaps
        // any damaging material back to stone near the spawn. The floor's origin is x = 0, so the
        // mask column is the room column here.
        c.TryPlace(floorMask, "floor", matClass, (col, row) =>
        {
            var mat = matClass;
            for (int i = 0; i < strips.Count; i++)
                if (col >= strips[i].L && col <= strips[i].R)
                    mat = challenge && i == strips.Count - 1 ? Material.Voltaic : c.Biome.AccentMaterial;
            return SafeFloorMaterial(mat, col);
        });
    }

    /// <summary>
    /// Builds the Traversal archetype on a plain main floor: a climb, a cliff, walls, two high
    /// islands, an optional arch route and one optional extra feature.
    /// </summary>
    private static void BuildTraversal(Ctx c)
    {
        PlaceFloor(c);
        // The Math.Max(1, ...) guards keep Random.Next from receiving a negative bound in narrow
        // rooms; most random x values below use the same pattern.
        BuildClimb(c, 420 + c.Rng.Next(System.Math.Max(1, c.Width - 1500)), ClimbTarget(c));
        // Cliff (the old "overhang")
        var cliffMask = StructurePrimitives.Cliff(420 + c.Rng.Next(System.Math.Max(1, (int)(c.Width * 0.3))), c.MainTop - (140 + c.Rng.Next(70)), 130 + c.Rng.Next(90), c.MainTop, c.Rng);
        c.TryPlace(cliffMask, "cliff", Pick(c.Biome.PlatformPool, c.Rng));

        // 1-2 walls off the floor, one more per 800px of extra width.
        int wallCount = 1 + (c.Rng.NextDouble() < 0.5 ? 1 : 0) + (c.Width - 1600) / 800;
        for (int w = 0; w < wallCount; w++)
            PlaceWall(c, 380 + c.Rng.Next(System.Math.Max(1, c.Width - 700)),
                72 + c.Rng.Next(48));
        // Floating islands high above the floor
        PlaceIslandNear(c, 300 + c.Rng.Next(System.Math.Max(1, c.Width - 700)), c.MainTop - (420 + c.Rng.Next(300)));
        PlaceIslandNear(c, 700 + c.Rng.Next(System.Math.Max(1, c.Width - 900)), c.MainTop - (520 + c.Rng.Next(400)));
        // Alt route: an arch over the path with a slab on top of it.
        if (c.Rng.NextDouble() < c.Budget.AltRouteChance)
        {
            int ax = 600 + c.Rng.Next(System.Math.Max(1, c.Width - 800));
            var archMask = StructurePrimitives.Arch(ax, c.MainTop - 200, 240 + c.Rng.Next(120), c.MainTop, c.Rng);
            // The slab sits 36px above the arch's 200px top and is tried only when the arch itself
            // was placed.
            if (c.TryPlace(archMask, "arch", Material.Stone))
                c.TryPlace(StructurePrimitives.SlabPlatform(ax + 60, c.MainTop - 236, 120, c.Rng), "slab", PickSlab(c));
        }
        // One roll splits the extras: below 0.2 a mound, below 0.4 a stalactite, below 0.6 a tray,
        // and the remaining 40% of rooms get none.
        double variety = c.Rng.NextDouble();
        if (variety < 0.2)
        {
            int mw = 168 + c.Rng.Next(97);
            int mx = 420 + c.Rng.Next(System.Math.Max(1, c.Width - mw - 420));
            c.TryPlace(StructurePrimitives.Mound(mx, c.MainTop, mw, 2 + c.Rng.Next(3), c.Rng), "mound", Pick(c.Biome.PlatformPool, c.Rng));
        }
        else if (variety < 0.4)
        {
            int sx = 500 + c.Rng.Next(System.Math.Max(1, c.Width - 700));
            c.TryPlace(StructurePrimitives.Stalactite(sx, 0, 24 + c.Rng.Next(36), 72 + c.Rng.Next(85), c.Rng), "stalactite", Material.Stone);
        }
        else if (variety < 0.6)
        {
            c.PlaceTray(500 + c.Rng.Next(System.Math.Max(1, c.Width - 700)),
                c.MainTop - (140 + c.Rng.Next(61)), 168 + c.Rng.Next(97));
        }
    }

    /// <summary>
    /// Vertical rooms climb to y = 120 and scatter islands, fewer in two-exit rooms. The unguarded
    /// Next calls need Width above 640 and Height above 450, since Random.Next throws on a negative
    /// bound.
    /// </summary>
    private static void BuildVertical(Ctx c)
    {
        PlaceFloor(c);
        BuildClimb(c, 500 + c.Rng.Next(400), 120);
        int islandCount = c.TwoExit ? 2 + c.Rng.Next(2) : 4 + c.Rng.Next(3);
        for (int i = 0; i < islandCount; i++)
            PlaceIslandNear(c, 300 + c.Rng.Next(c.Width - 640), 150 + c.Rng.Next(c.Height - 450));
        PlaceWall(c, 420 + c.Rng.Next(300), 72 + c.Rng.Next(48));
    }

    /// <summary>
    /// Arenas keep a flat main floor with short walls of at least eight columns and a row of
    /// catwalk slabs.
    /// </summary>
    private static void BuildArena(Ctx c, RoomNode node)
    {
        PlaceFloor(c);
        // Boss arenas get one pillar, other arenas two.
        int wallCount = node.Type == RoomType.Boss ? 1 : 2;
        for (int i = 0; i < wallCount; i++)
            PlaceWall(c, 300 + c.Rng.Next(260), 72 + c.Rng.Next(48), 8);

        // Catwalks at MainTop-(180+rand(60)), more in wider arenas.
        int catwalks = 2 + c.Rng.Next(2) + (c.Width - 1600) / 480;
        for (int i = 0; i < catwalks; i++)
            c.TryPlace(StructurePrimitives.SlabPlatform(
                UpperRouteLimit + c.Rng.Next(System.Math.Max(1, c.Width - 720)),
                c.MainTop - (180 + c.Rng.Next(60)), 96 + c.Rng.Next(60), c.Rng), "slab", PickSlab(c));
    }

    /// <summary>
    /// Splits the main floor into left and right ledges around a chasm down to FloorTop, spans it
    /// with a bridge, and adds a row of slabs at the height of the climb's top.
    /// </summary>
    private static void BuildBridge(Ctx c)
    {
        c.MainTop = c.FloorTop - 180; // deep chasm
        // In a 1600px room the chasm runs from 552 to 1032 after snapping to the 12px grid.
        int x0 = SnapGrid((int)(c.Width * 0.35));
        int x1 = SnapGrid((int)(c.Width * 0.645));
        var mat = Pick(c.Biome.FloorPool, c.Rng);
        // Only the left ledge, which holds the spawn, gets the per-cell safe material; the right
        // ledge starts past the 320px zone SafeFloorMaterial guards.
        bool leftPlaced = c.TryPlace(StructurePrimitives.FloorStrip(0, x0, c.MainTop, 6, c.Rng), "floor", mat, SafeCellMat(mat));
        bool rightPlaced = c.TryPlace(StructurePrimitives.FloorStrip(x1, c.Width - x1, c.MainTop, 6, c.Rng), "floor", mat);
        bool basePlaced = c.TryPlace(StructurePrimitives.FloorStrip(0, c.Width, c.FloorTop, 5, c.Rng), "tier", mat);
        // A liquid basin is recorded only when both ledges and the chasm bottom exist, giving it
        // walls on both sides and a floor.
        if (leftPlaced && rightPlaced && basePlaced) c.AddBasin(x0, x1, c.MainTop, c.FloorTop);
        int span = x1 - x0;
        var bridgeMask = StructurePrimitives.Bridge(x0, c.MainTop, span, c.FloorTop, c.Rng);
        c.TryPlace(bridgeMask, "bridge", Material.Stone);
        // Low arch on the chasm floor, centered under the span.
        int archX = (x0 + x1) / 2 - 130;
        c.TryPlace(StructurePrimitives.Arch(archX, c.FloorTop - 96, 260, c.FloorTop, c.Rng), "arch", Material.Stone);
        // ~50% of bridge rooms get a stalactite above the span
        if (c.Rng.NextDouble() < 0.5)
        {
            int sx = x0 + c.Rng.Next(System.Math.Max(1, span - 48));
            c.TryPlace(StructurePrimitives.Stalactite(sx, 0, 24 + c.Rng.Next(36), 96 + c.Rng.Next(73), c.Rng), "stalactite", Material.Stone);
        }
        // BuildClimb returns the highest slab, or its unplaced start point if none landed, and the
        // slab row below uses that Y.
        int routeTopY = BuildClimb(c, 340 + c.Rng.Next(120), ClimbTarget(c)).Item2;
        // Slabs run from 120px left of the chasm to 40px past it, one every UpperDoorTop (170) px.
        for (int x = x0 - 120; x < x1 + 40; x += UpperDoorTop)
            c.TryPlace(StructurePrimitives.SlabPlatform(x, routeTopY, 96 + c.Rng.Next(48), c.Rng), "slab", PickSlab(c));
        PlaceIslandNear(c, 500 + c.Rng.Next(System.Math.Max(1, c.Width - 900)), 600 + c.Rng.Next(300));
    }

    /// <summary>
    /// Cavern rooms raise the main floor 168px, leave a 240px pit in a TierFloor, bridge it, and
    /// hang a pocket from the ceiling with a slab under it.
    /// </summary>
    private static void BuildCavern(Ctx c)
    {
        c.MainTop = c.FloorTop - 168;
        // The pit's left edge sits at 44% of the width plus up to five grid columns.
        int x0 = SnapGrid((int)(c.Width * 0.44)) + c.Rng.Next(6) * 12;
        int x1 = x0 + 240;
        var mat = Pick(c.Biome.FloorPool, c.Rng);
        var climbMask = StructurePrimitives.TierFloor(0, c.Width, c.MainTop, 6, x0, x1, c.Rng);
        bool leftPlaced = c.TryPlace(climbMask, "floor", mat, SafeCellMat(mat));
        bool basePlaced = c.TryPlace(StructurePrimitives.FloorStrip(0, c.Width, c.FloorTop, 5, c.Rng), "tier", mat);
        // The basin needs both the pit floor and the main floor with its gap to be placed.
        if (leftPlaced && basePlaced) c.AddBasin(x0, x1, c.MainTop, c.FloorTop);
        // A low bridge spanning the central pit.
        var bridgeMask = StructurePrimitives.Bridge(x0 + 12, c.MainTop, x1 - x0 - 24, c.FloorTop, c.Rng);
        c.TryPlace(bridgeMask, "bridge", Material.Stone);
        // Hanging pocket with a slab below it.
        int pocketX = (int)(c.Width * 0.24) + c.Rng.Next((int)(c.Width * 0.3));
        int pw = 300 + c.Rng.Next(FloorDepth);
        int ph = 190 + c.Rng.Next(50);
        var pocketMask = StructurePrimitives.CavernPocket(pocketX, 120, pw, ph, c.Rng);
        if (c.TryPlace(pocketMask, "pocket", Material.Stone))
        {
            // topY is the pocket's second-to-last row; the slab goes 96px below it, centred under
            // the pocket for its 120px width.
            int topY = 120 + (pocketMask.Mask.Rows - 2) * 12;
            c.TryPlace(StructurePrimitives.SlabPlatform(pocketX + pw / 2 - 60, topY + 96, 120, c.Rng), "slab", PickSlab(c));
        }

        BuildClimb(c, (int)(c.Width * 0.65) + c.Rng.Next(140), ClimbTarget(c));
        PlaceIslandNear(c, (int)(c.Width * 0.72) + c.Rng.Next(200), 240 + c.Rng.Next(200));
        PlaceIslandNear(c, 300 + c.Rng.Next((int)(c.Width * 0.35)), 600 + c.Rng.Next(300));
        int sx = 400 + c.Rng.Next(System.Math.Max(1, c.Width - 600));
        c.TryPlace(StructurePrimitives.Stalactite(sx, 0, 24 + c.Rng.Next(36), 72 + c.Rng.Next(85), c.Rng), "stalactite", Material.Stone);
    }

    /// <summary>
    /// Stacks up to seven TierFloors 300px apart from MainTop upward, each with a span of 140 to
    /// 219px that is usually kept at least 240px from the previous one, plus two climbing slabs
    /// under every upper tier. A 1400px tall room gets (1400 - 200) / 300 = 4 tiers. The unguarded
    /// Next calls need Width above 720 plus the rolled tier width.
    /// </summary>
    private static void BuildTower(Ctx c)
    {
        var mat = Pick(c.Biome.FloorPool, c.Rng);
        int tierCount = System.Math.Min(7, (c.Height - 200) / 300);
        int lastTierLeft = -999;
        for (int i = 0; i < tierCount; i++)
        {
            int ty = c.MainTop - i * 300;
            // Tiers whose top would be above y = 240 are not built, which also ends the loop.
            if (ty < 240) break;
            int tw = 140 + c.Rng.Next(FloorDepth);
            int tl = UpperRouteLimit + c.Rng.Next(c.Width - 720 - tw);
            while (System.Math.Abs(tl - lastTierLeft) < 240 && c.Rng.NextDouble() < 0.8) tl = UpperRouteLimit + c.Rng.Next(c.Width - 720 - tw);
            lastTierLeft = tl;
            // Tiers 300px apart
            int tr = (i > 0 && c.TwoExit) ? c.Width : tl + tw;
            var tower = StructurePrimitives.TierFloor(0, c.Width, ty, 5, tl, tr, c.Rng);
            // Only the ground tier is tagged "floor", the one kind TryPlace lets into the
            // spawn-safe area; the upper ones are "tier".
            if (i == 0) c.TryPlace(tower, "floor", mat, SafeCellMat(mat));
            else c.TryPlace(tower, "tier", mat);
            if (i > 0)
            {
                // Two slabs beside the tier gap climb up from the tier below.
                int dir = c.Rng.NextDouble() < 0.5 ? -1 : 1;
                // The slab pair sits left of the span (tl - 260) or right of it (tl + tw + 40),
                // clamped into 60..Width - 480.
                int sx = System.Math.Clamp(dir < 0 ? tl - 260 : tl + tw + 40, 60, c.Width - 480);
                // The second slab moves 140px back toward the span and 95px higher, at ty + 105,
                // so the pair climbs from the tier 300px below.
                int step = dir < 0 ? 140 : -140;
                c.TryPlace(StructurePrimitives.SlabPlatform(sx, ty + 200, 120, c.Rng), "slab", PickSlab(c));
                c.TryPlace(StructurePrimitives.SlabPlatform(sx + step, ty + 105, 120, c.Rng), "slab", PickSlab(c));
            }
        }

        PlaceWall(c, 400 + c.Rng.Next(800), 72 + c.Rng.Next(48));
        PlaceIslandNear(c, 300 + c.Rng.Next(c.Width - 640), 300 + c.Rng.Next(500));
        if (c.Rng.NextDouble() < 0.5)
            PlaceIslandNear(c, 300 + c.Rng.Next(c.Width - 640), 500 + c.Rng.Next(600));
    }

    /// <summary>
    /// Islands rooms drop the floor into a chasm 120px deep between a 528px left ledge and a right
    /// ledge starting at 85.5% of the width, then chain islands, slabs and trays across it.
    /// </summary>
    private static void BuildIslands(Ctx c)
    {
        c.MainTop = c.FloorTop - 120; // chasm: base platform only
        var mat = Pick(c.Biome.FloorPool, c.Rng);
        var leftMask = StructurePrimitives.FloorStrip(0, 528, c.MainTop, 6, c.Rng);
        bool leftPlaced = c.TryPlace(leftMask, "floor", mat, SafeCellMat(mat));
        // For a 1600px room the right ledge begins at 1368.
        int basinR = SnapGrid((int)(c.Width * 0.855));
        bool rightPlaced = c.TryPlace(StructurePrimitives.FloorStrip(basinR, c.Width - basinR, c.MainTop, 6, c.Rng), "floor", mat);
        bool basePlaced = c.TryPlace(StructurePrimitives.FloorStrip(0, c.Width, c.FloorTop, 5, c.Rng), "tier", mat);
        // A 120px deep chasm exactly meets AddBasin's minimum depth.
        if (leftPlaced && rightPlaced && basePlaced) c.AddBasin(528, basinR, c.MainTop, c.FloorTop);
        int x = 528;
        int y = c.MainTop - (40 + c.Rng.Next(80));
        // The chain stops at the first failed placement. x advances by the piece width plus a
        // budget-scaled gap of 100 to 260px, and StepY keeps each height jumpable from the last.
        while (x < c.Width - 320)
        {
            int width = 96 + c.Rng.Next(72);
            bool placed;
            // Trays need at least 144px, so only the wider rolls can become one.
            if (width >= 144 && c.Rng.NextDouble() < 0.3)
                placed = c.PlaceTray(x, y, width);
            else
            {
                var mask = c.Rng.NextDouble() < 0.5
                    ? StructurePrimitives.FloatingIsland(x, y, width, c.Rng)
                    : StructurePrimitives.SlabPlatform(x, y, width, c.Rng);
                placed = c.TryPlace(mask, "island", PickSlab(c));
            }
            if (!placed) break;
            x += width + GapRange(c, 100, 260);
            y = StepY(c, y, c.MainTop);
        }

        // Far-right climb, then a row of islands at its top
        var top = BuildClimb(c, 340 + c.Rng.Next(120), ClimbTarget(c));
        // The island row starts 40px right of the climb top, kept within 360..Width - 480, and
        // runs to Width - 320.
        for (int cx = System.Math.Clamp(top.X + 40, UpperRouteLimit, c.Width - 480); cx < c.Width - 320; cx += UpperDoorTop)
            c.TryPlace(StructurePrimitives.FloatingIsland(cx, top.Y, 96 + c.Rng.Next(72), c.Rng), "island", PickSlab(c));
    }

    /// <summary>
    /// Gauntlet rooms raise the floor 168px around a narrow pit, bridge it, and put several walls
    /// and maybe an obelisk beyond it.
    /// </summary>
    private static void BuildGauntlet(Ctx c)
    {
        c.MainTop = c.FloorTop - 168;
        int x0 = SnapGrid((int)(c.Width * 0.3));
        // In a 1600px room the pit spans 480 to 636.
        int x1 = SnapGrid((int)(c.Width * 0.3975));
        var mat = Pick(c.Biome.FloorPool, c.Rng);
        var floorMask = StructurePrimitives.TierFloor(0, c.Width, c.MainTop, 6, x0, x1, c.Rng);
        bool floorPlaced = c.TryPlace(floorMask, "floor", mat, SafeCellMat(mat));
        bool basePlaced = c.TryPlace(StructurePrimitives.FloorStrip(0, c.Width, c.FloorTop, 5, c.Rng), "tier", mat);
        if (floorPlaced && basePlaced) c.AddBasin(x0, x1, c.MainTop, c.FloorTop);
        // The bridge is inset 12px on each side, two grid cells narrower than the pit.
        var bridgeMask = StructurePrimitives.Bridge(x0 + 12, c.MainTop, x1 - x0 - 24, c.FloorTop, c.Rng);
        c.TryPlace(bridgeMask, "bridge", Material.Stone);
        // 3-4 walls past the pit, more in wider rooms
        int wallCount = 3 + c.Rng.Next(2) + (c.Width - 1600) / 560;
        for (int w = 0; w < wallCount; w++)
            PlaceWall(c, x1 + 120 + c.Rng.Next(System.Math.Max(64, c.Width - x1 - 400)), 72 + c.Rng.Next(48));
        if (c.Rng.NextDouble() < 0.5)
        {
            // Small obelisk past the pit - decorative + breaks wall symmetry
            int obeliskHeight = 180 + c.Rng.Next(121);
            var obelisk = StructurePrimitives.Obelisk(
                x1 + 160 + c.Rng.Next(System.Math.Max(1, c.Width - x1 - 400)),
                c.MainTop, obeliskHeight, c.Rng);
            c.TryPlace(obelisk, "obelisk", Pick(c.Biome.PlatformPool, c.Rng));
        }

        BuildClimb(c, (int)(c.Width * 0.425) + c.Rng.Next(240), ClimbTarget(c));
        PlaceIslandNear(c, 300 + c.Rng.Next(System.Math.Max(1, c.Width - 700)), 500 + c.Rng.Next(400));
        PlaceIslandNear(c, 700 + c.Rng.Next(System.Math.Max(1, c.Width - 900)), 600 + c.Rng.Next(400));
    }

    /// <summary>
    /// The Secret archetype's builder for rooms not built as sections: a pocket, a slab ladder up
    /// to it, a fragile Spirit shelf and the treasure spot inside.
    /// </summary>
    private static void BuildSecretRoom(Ctx c, RoomNode node)
    {
        // Secret room: a hanging cavern pocket reached by a slab ladder; its inner shelf holds
        // the reward chest.
        PlaceFloor(c);
        int w = 340 + c.Rng.Next(80);
        int h = 210 + c.Rng.Next(60);
        // The pocket's x is rolled between 35% and 65% of the width and clamped to keep
        // UpperRouteLimit on both sides. Math.Clamp throws when min exceeds max, so this needs a
        // Width of at least w + 720 (up to 1139px).
        int x = System.Math.Clamp((int)(c.Width * (0.35f + c.Rng.NextDouble() * 0.3f)), UpperRouteLimit, c.Width - w - UpperRouteLimit);
        int y = 120 + c.Rng.Next(120);
        var pocket = StructurePrimitives.CavernPocket(x, y, w, h, c.Rng);
        if (c.TryPlace(pocket, "pocket", Material.Stone))
        {
            // topY is the pocket's second-to-last row, the same inner floor used for the treasure
            // spot.
            int topY = y + (pocket.Mask.Rows - 2) * 12;
            // cx is the pocket's middle column in pixels; the ladder slabs are centred on it.
            int cx = x + pocket.Mask.Columns / 2 * 12;
            // Slabs go every 120px from 120 above the main floor while they stay more than 120px
            // below the pocket floor.
            for (int sy = c.MainTop - 120; sy > topY + 120; sy -= 120)
                c.TryPlace(StructurePrimitives.SlabPlatform(cx - 60, sy, 120, c.Rng), "slab", PickSlab(c));
            // The shelf is flagged fragile, which Commit turns into 40% of the normal integrity.
            c.TryPlace(StructurePrimitives.SlabPlatform(x + 60, y + 60, 96, c.Rng), "shelf", Material.Spirit, fragile: true);
            // The spot is 40px above the pocket's inner floor, 60px in from its snapped left edge;
            // TreasureSpotFor gives it priority over the default centre spot.
            c.TreasureSpot = new Vector2(SnapGrid(x) + 60, SnapGrid(y) + (pocket.Rows - 2) * 12 - 40f);
        }

        PlaceIslandNear(c, 300 + c.Rng.Next(300), 260 + c.Rng.Next(160));
        PlaceIslandNear(c, 300 + c.Rng.Next(400), 600 + c.Rng.Next(400));
        PlaceIslandNear(c, 1050 + c.Rng.Next(350), 700 + c.Rng.Next(400));
    }

    /// <summary>
    /// Columns left of 320px (columns 0 to 26) never get a player-damaging material; stone replaces
    /// it around the spawn at x = 140.
    /// </summary>
    private static Material SafeFloorMaterial(Material mat, int col) =>
        col * 12 < 320 && Materials.DamagesPlayer(mat) ? Material.Stone : mat;

    /// <summary>
    /// Wraps SafeFloorMaterial as a per-cell function; the row is ignored and the column passed on
    /// is the mask's own column.
    /// </summary>
    private static System.Func<int, int, Material> SafeCellMat(Material mat) =>
        (col, _) => SafeFloorMaterial(mat, col);

    /// <summary>
    /// A quarter of slabs use the biome's accent material, the rest a random platform material.
    /// </summary>
    private static Material PickSlab(Ctx c) =>
        c.Rng.NextDouble() < 0.25 ? c.Biome.AccentMaterial : Pick(c.Biome.PlatformPool, c.Rng);

    /// <summary>Seeded gap width scaled by this room's complexity budget (baselines come
    /// from the jump constraints at the call sites).</summary>
    private static int GapRange(Ctx c, int min, int max) =>
        min + (int)(c.Rng.NextDouble() * (max - min) * c.Budget.GapScale);

    /// <summary>Next chain step height: up to 120px up or 130px down from the previous step,
    /// clamped between y=140 and 60px above the floor top, kept only when jumpable.</summary>
    private static int StepY(Ctx c, int fromY, int floorTop)
    {
        // Up to eight tries. Each picks a height from 120 above to 130 below fromY, clamped to
        // 140..floorTop - 60, and keeps it if a 160px jump can cover the rise with a single or
        // double jump.
        for (int attempt = 0; attempt < 8; attempt++)
        {
            int ny = System.Math.Clamp(fromY + c.Rng.Next(-120, 131), 140, floorTop - 60);
            // fromY - ny is positive when the new step is higher.
            if (TraversalMetrics.CanSingleJump(160f, fromY - ny) || TraversalMetrics.CanDoubleJump(160f, fromY - ny)) return ny;
        }

        // If no roll is jumpable the step just goes 90px up, but not above y = 140.
        return System.Math.Max(140, fromY - 90);
    }

    /// <summary>
    /// 40% of the room height less up to 119px; a 720px room climbs to somewhere between y = 169
    /// and 288.
    /// </summary>
    private static int ClimbTarget(Ctx c) => (int)(c.Height * 0.4f) - c.Rng.Next(120);

    /// <summary>Zigzag climb from the floor at x=<paramref name="startX"/> toward
    /// <paramref name="targetY"/>; returns the highest slab placed.</summary>
    private static (int X, int Y) BuildClimb(Ctx c, int startX, int targetY)
    {
        // Slabs go up 95 to 134px per step and sideways 70 to 159px, bouncing inside 260..Width -
        // 340; the climb ends at the first slab that cannot be placed.
        int x = startX;
        int y = c.MainTop - (95 + c.Rng.Next(35));
        int dir = c.Rng.NextDouble() < 0.5 ? -1 : 1;
        // top starts at the first, not yet placed, slab, so a climb that places nothing still
        // returns that point.
        var top = (x, y);
        while (y > targetY)
        {
            if (!c.TryPlace(StructurePrimitives.SlabPlatform(x, y, 84 + c.Rng.Next(50), c.Rng), "slab", PickSlab(c))) break;
            top = (x, y);
            x += dir * (70 + c.Rng.Next(90));
            // On hitting a margin the direction flips and x is clamped back in.
            if (x < 260 || x > c.Width - 340) { dir = -dir; x = System.Math.Clamp(x, 260, c.Width - 340); }
            y -= 95 + c.Rng.Next(40);
        }

        return top;
    }

    /// <summary>Wall whose base overlaps the main floor top edge - reads as part of the floor.</summary>
    private static void PlaceWall(Ctx c, int x, int heightPx, int minCols = 0)
    {
        // The mask is rooted on MainTop, so this must run after the builder has set MainTop.
        var mask = StructurePrimitives.WallBlock(x, c.MainTop, heightPx, c.Rng, minCols);
        c.TryPlace(mask, "wall", Material.Stone);
    }

    private static void PlaceIslandNear(Ctx c, int x, int y)
    {
        // Up to six tries, each jittered up to 120px sideways and 80px vertically with a fresh
        // width; gives up silently after six rejections.
        for (int i = 0; i < 6; i++)
        {
            var mask = StructurePrimitives.FloatingIsland(x + c.Rng.Next(-120, 121),
                y + c.Rng.Next(-80, 81), 96 + c.Rng.Next(72), c.Rng);
            if (c.TryPlace(mask, "island", PickSlab(c))) return;
        }
    }

    /// <summary>
    /// pool must not be empty, since indexing an empty array with the 0 from Next(0) fails.
    /// </summary>
    private static Material Pick(Material[] pool, System.Random rng) => pool[rng.Next(pool.Length)];

    /// <summary>
    /// Integer division rounds positive values down to a multiple of 12 (131 becomes 120); negative
    /// values round toward zero.
    /// </summary>
    private static int SnapGrid(int px) => px / 12 * 12;

    /// <summary>Hard per-room structure count: the budget's count plus 18, scaled by room size,
    /// plus a bump for tall and wide rooms.</summary>
    private static int StructureCap(Ctx c) =>
        (int)((c.Budget.StructureCount + 18) * RoomSizes.BudgetScale(c.Size)) + (c.Height - 720) / 90
        + (c.Width - 1600) / 320;

    /// <summary>
    /// Accepts a layout only when the spawn floor connects to the right exit and every
    /// archetype-specific rule holds; any failure returns null so Build tries again.
    /// </summary>
    private static Blueprint Validate(Ctx c, RoomNode node)
    {
        if (c.Out.Count == 0) return null;
        // The graph is rebuilt from Ctx.Out because erosion changed the masks after Ctx.Graph was
        // stamped.
        var g = new TraversalGraph(c.Width, c.Height);
        foreach (var e in c.Out) g.Stamp(e.Mask, e.Kind);
        g.BuildSegments();
        var segs = g.Segments;
        const int DoorBandX = 60;
        SurfaceSegment startSeg = null, endSeg = null;
        // Start and end must both lie exactly on MainTop. The start covers the spawn x of 140 and
        // the end reaches within 60px of the right edge; a floor split by a pit gives separate
        // segments that reachability must join.
        foreach (var s in segs)
            if (s.Y == c.MainTop)
            {
                if (s.X0 <= 140 && 140 < s.X1) startSeg = s;
                if (s.X1 >= c.Width - DoorBandX) endSeg = s;
            }

        if (startSeg == null || endSeg == null) return null;
        // Reachability is computed once from the start segment and reused for every check below.
        var reach = new System.Collections.Generic.HashSet<int>(g.ComputeReachable(g.IndexOf(startSeg)));
        if (!reach.Contains(g.IndexOf(endSeg))) return null;
        // Two-exit rooms need a reachable surface near the right edge at or above UpperRouteLimit,
        // the same rule HasUpperRoute applies before erosion.
        if (node.Exits.Count == 2)
        {
            SurfaceSegment upper = null;
            foreach (var s in segs)
                if (s.X1 >= c.Width - 24 && s.Y <= UpperRouteLimit && reach.Contains(g.IndexOf(s))) { upper = s; break; }
            if (upper == null) return null;
        }

        // Rooms other than Arena and two-exit rooms need a reachable surface high in the room:
        // 45% of the height for Small, GalleryRise above the main floor otherwise.
        if (node.Exits.Count != 2 && c.Archetype != RoomArchetype.Arena)
        {
            // Small rooms need a surface within the top 45% of the height (y <= 324 in a 720px
            // room); larger rooms need one at least GalleryRise above the main floor.
            float rise = c.Size == RoomSize.Small
                ? c.Height * 0.45f
                : c.MainTop - GalleryRise;
            bool hasGallery = false;
            foreach (var s in segs)
                if (s.Y <= rise && reach.Contains(g.IndexOf(s))) { hasGallery = true; break; }

            if (!hasGallery) return null;
        }

        // Rooms with more structures than StructureCap allows are rejected outright.
        if (c.Out.Count > StructureCap(c)) return null;
        // Every section must hold a reachable surface of its own.
        if (c.Sections.Count > 1)
        {
            foreach (var sec in c.Sections)
            {
                bool reaches = false;
                for (int i = 0; i < segs.Count && !reaches; i++)
                {
                    if (!reach.Contains(i)) continue;
                    var s = segs[i];
                    if (s.X1 > sec.X0 + 48 && s.X0 < sec.X1 - 48) reaches = true;
                }

                if (!reaches) return null;
            }
        }

        // Spawn zones are taken from the graph with the spawn-safe area and the door band
        // excluded.
        var exclude = new System.Collections.Generic.List<Rectangle> { c.SpawnSafe, c.DoorBand };
        var zones = g.CollectZones(exclude);
        // A zone is kept only if a reachable segment at the same Y fully covers it.
        zones.RemoveAll(z => !segs.Exists(s => s.Y == z.Y && s.X0 <= z.X0 && s.X1 >= z.X1 && reach.Contains(g.IndexOf(s))));
        // Combat, Challenge and Miniboss rooms need enough zones for enemies: one for Miniboss,
        // two for Arena archetypes, three for Small rooms and three plus the section count
        // otherwise. Boss and other room types skip the count.
        bool arenaLike = node.Type is RoomType.Combat or RoomType.Challenge or RoomType.Miniboss;
        int minSpawnZones = node.Type == RoomType.Miniboss ? 1 : c.Archetype == RoomArchetype.Arena ? 2
            : c.Size == RoomSize.Small ? 3 : 3 + c.Sections.Count;
        if (arenaLike && zones.Count < minSpawnZones) return null;
        // Sections leave as full-height rectangles, and basins and tray pools are handed on for
        // the liquids Commit builds.
        return new Blueprint
        {
            Width = c.Width,
            Height = c.Height,
            MainTop = c.MainTop,
            Structures = c.Out,
            Zones = zones,
            TreasureSpot = c.TreasureSpot,
            Sections = c.Sections.ConvertAll(s => new Rectangle(s.X0, 0, s.X1 - s.X0, c.Height)),
            Basins = c.Basins,
            TrayPools = c.TrayPools,
        };
    }

    /// <summary>
    /// Builds a minimal layout without validation: a stone floor and, outside boss fights, two low
    /// slabs. It uses a null biome, a fixed seed of 42 and the instability-1 budget, so the result
    /// depends only on the node type, size and dimensions.
    /// </summary>
    private static Blueprint FallbackBlueprint(RoomNode node, int width, int height)
    {
        var c = new Ctx(null, node.Type, node.Size, width, height, new System.Random(42),
            ComplexityBudget.For(1));
        // With MainTop at FloorTop this is at most seven rows, all that fit below it.
        int depthRows = System.Math.Min(7, (c.Height - c.MainTop) / 12);
        c.TryPlace(StructurePrimitives.FloorStrip(0, c.Width, c.MainTop, depthRows, c.Rng), "floor", Material.Stone);
        if (node.Type is not (RoomType.Miniboss or RoomType.Boss))
        {
            // The slabs sit 100 and 190px above the floor at x 500 and 900.
            c.TryPlace(StructurePrimitives.SlabPlatform(500, c.MainTop - 100, 120, c.Rng), "slab", Material.Stone);
            c.TryPlace(StructurePrimitives.SlabPlatform(900, c.MainTop - 190, 120, c.Rng), "slab", Material.Stone);
        }

        // Ctx.Graph is used as stamped by TryPlace, since no erosion ran on these masks.
        c.Graph.BuildSegments();
        var exclude = new System.Collections.Generic.List<Rectangle> { c.SpawnSafe, c.DoorBand };
        var zones = c.Graph.CollectZones(exclude);
        return new Blueprint
        {
            Width = width,
            Height = height,
            MainTop = c.MainTop,
            Structures = c.Out,
            Zones = zones,
            ArchetypeName = "Fallback",
        };
    }

    /// <summary>
    /// Turns a blueprint into live ParticleStructures, exit markers, enemies, a treasure spot and
    /// liquids, using the outer rng for structure seeds and spawns.
    /// </summary>
    private static RoomBuildResult Commit(GameWorld world, Biome biome, System.Random rng, RoomNode node, Blueprint bp, int attempts)
    {
        // One burst action shared by every structure, spawning particles at the centre of the
        // rectangle it is given.
        System.Action<Rectangle, Color> burst = (rect, color) =>
            world.Particles.SpawnBurst(new Vector2(rect.Center.X, rect.Center.Y),
                8, color, 50f, 220f, 2f, 4f, 0.3f, 0.7f);
        // Structures lose ~6% integrity per instability level above 1; fragile ones keep 40%.
        int inst = RunManager.InstabilityForDepth(node.Depth);
        // With IntegrityScale 1, instability 1 keeps full integrity and instability 5 gives 1 -
        // 0.24 = 0.76.
        float integrity = biome.IntegrityScale * (1f - 0.06f * (inst - 1));
        foreach (var e in bp.Structures)
        {
            float f = e.Fragile ? integrity * 0.4f : integrity;
            // Each structure reads its shape through a closure over its own mask and receives the
            // blueprint's per-cell material function.
            world.Structures.Add(new ParticleStructure(
                new Vector2(e.Mask.OriginX, e.Mask.OriginY), e.Mask.Columns, e.Mask.Rows, e.Base, rng.Next(),
                (col, row) => e.Mask.Get(col, row), burst, e.CellMat, f));
        }

        // Passable marker on the lower exit footprint at the right edge.
        world.Structures.Add(new ParticleStructure(
            new Vector2(bp.Width - 60, bp.MainTop), 5, 1, Material.Stone, rng.Next(),
            null, burst, null, 1f, true));
        // 2-exit rooms: also mark the upper exit footprint.
        if (node.Exits.Count == 2 && bp.ArchetypeName != "Fallback")
            world.Structures.Add(new ParticleStructure(
                new Vector2(bp.Width - 60, UpperPortalBottomY), 5, 1, Material.Stone, rng.Next(),
                null, burst, null, 1f, true));

        // Enemies are placed after the room's structures are in the world, so the solid checks in
        // PickPos and ClearSpot see them.
        SpawnEnemies(world, biome, rng, node, bp, bp.MainTop);
        var treasureSpot = TreasureSpotFor(node, bp);
        // Only Treasure rooms are checked for ground; a secret spot in other room types is
        // returned as placed.
        if (node.Type == RoomType.Treasure && treasureSpot.HasValue && !SpotGrounded(world, treasureSpot.Value))
        {
            // fall back to a spot resting on a structure rather than a chest floating in the air
            var grounded = GroundedTreasureSpot(world, bp.Width, bp.MainTop, bp.Height);
            // If no grounded column is found the floating spot is kept.
            treasureSpot = grounded ?? treasureSpot;
        }

        // Spawn uses x = 140, the same x Validate requires the start segment to cover; liquids are
        // built last, against every structure now in the world.
        return new RoomBuildResult
        {
            Bounds = new Rectangle(0, 0, bp.Width, bp.Height),
            Spawn = new Vector2(140, bp.MainTop),
            Zones = bp.Zones,
            Archetype = bp.ArchetypeName,
            HasUpperRoute = node.Exits.Count == 2 && bp.ArchetypeName != "Fallback",
            TreasureSpot = treasureSpot,
            SecretSpot = bp.TreasureSpot,
            AttemptsUsed = attempts,
            Size = node.Size,
            Sections = bp.Sections,
            Liquids = ProceduralLiquids.Build(biome, node, rng, bp.Width, bp.Height, bp.Basins, bp.TrayPools, world.Structures),
        };
    }

    /// <summary>
    /// The blueprint's secret-pocket spot wins; otherwise only Treasure rooms get a default spot at
    /// the room centre, 60px above the main floor.
    /// </summary>
    private static Vector2? TreasureSpotFor(RoomNode node, Blueprint bp)
    {
        if (bp.TreasureSpot.HasValue) return bp.TreasureSpot;
        return node.Type == RoomType.Treasure
            ? new Vector2(bp.Width / 2f, bp.MainTop - 60)
            : null;
    }

    /// <summary>
    /// Samples every 6px from the spot down to FloorDepth below it, 14 points from 0 to 78, and
    /// reports whether any lies in a solid structure cell.
    /// </summary>
    private static bool SpotGrounded(GameWorld world, Vector2 spot)
    {
        // a structure resting under the spot
        for (int dy = 0; dy <= FloorDepth; dy += 6)
            if (CellSolid(world, (int)spot.X, (int)spot.Y + dy)) return true;
        return false;
    }

    /// <summary>
    /// Scans every structure in the world; a point counts only if it lies inside a structure's
    /// bounds and the structure reports a cell material there.
    /// </summary>
    private static bool CellSolid(GameWorld world, int x, int y)
    {
        foreach (var s in world.Structures)
            if (s.Bounds.Contains(x, y) && s.TryGetCellMaterialAtWorld(x, y, out _)) return true;
        return false;
    }

    /// <summary>
    /// Searches columns outward from the room centre in 12px steps, left before right, staying
    /// UpperRouteLimit from both walls. In each column it scans down from 240px above the main
    /// floor for the first solid cell with open space above it, and returns a point 40px above that
    /// surface, centred in the cell. A 1600px room tries 800, 788, 812 and so on out to 360 and
    /// 1240.
    /// </summary>
    private static Vector2? GroundedTreasureSpot(GameWorld world, int roomWidth, int mainTop, int roomHeight)
    {
        int rightLimit = roomHeight - 12; // above the bottom boundary band
        for (int center = roomWidth / 2, o = 0; o <= center - UpperRouteLimit; o += 12)
            foreach (int cx in o == 0 ? new[] { center } : new[] { center - o, center + o })
            {
                if (cx < UpperRouteLimit || cx > roomWidth - UpperRouteLimit) continue;
                for (int bottom = mainTop - 240; bottom <= rightLimit; bottom += 12)
                    if (CellSolid(world, cx + 6, bottom) && !CellSolid(world, cx + 6, bottom - 12))
                        return new Vector2(cx + 6, bottom - 40);
            }
        return null;
    }

    private static void SpawnEnemies(GameWorld world, Biome biome, System.Random rng,
        RoomNode node, Blueprint bp, int floorTop)
    {
        // Treasure rooms get no enemies.
        if (node.Type == RoomType.Treasure) return;
        if (node.Type is RoomType.Miniboss or RoomType.Boss)
        {
            // Boss strength is a flat 1.7; a miniboss gains 0.25 per instability level above 1, so
            // instability 3 gives 1.5.
            float strength = node.Type == RoomType.Boss ? 1.7f : 1f + 0.25f * (RunManager.InstabilityForDepth(node.Depth) - 1);
            // The boss body is 140 by 190 and starts near 58% of the width with its centre 92px
            // above the floor, moved sideways until it clears solids.
            var pos = ClearSpot(world, bp.Width * 0.58f, floorTop - 92f, 70, 95, floorTop, bp.Width);
            world.Enemies.Add(Melreren.Enemies.BossCatalog.Create(node.BossIndex, pos, strength, world));
            if (node.Type == RoomType.Boss)
            {
                // Boss rooms add two small Bombers near 40% and 72% of the width.
                world.Enemies.Add(new Melreren.Enemies.Bomber(
                    ClearSpot(world, bp.Width * 0.4f, floorTop - 20f, 17, 17, floorTop, bp.Width)));
                world.Enemies.Add(new Melreren.Enemies.Bomber(
                    ClearSpot(world, bp.Width * 0.72f, floorTop - 20f, 17, 17, floorTop, bp.Width)));
            }

            return;
        }

        int inst = RunManager.InstabilityForDepth(node.Depth);
        // Challenge rooms add one to both bounds, and every two instability levels above 1 raise
        // the minimum; MinEnemies 2 at instability 5 gives a minimum of 4. The Max keeps max from
        // falling below min.
        int min = biome.MinEnemies + (inst - 1) / 2 + (node.Type == RoomType.Challenge ? 1 : 0);
        int max = System.Math.Max(min, biome.MaxEnemies + (node.Type == RoomType.Challenge ? 1 : 0));
        // count is uniform between min and max inclusive.
        int count = min + rng.Next(max - min + 1);

        bool canShoot = biome.Id is BiomeId.AshFields or BiomeId.StormFoundry;
        bool canSpread = biome.Id is BiomeId.RottingGarden or BiomeId.FrozenHollow;
        for (int i = 0; i < count; i++)
        {
            // One roll picks the type: in shooter biomes 15% Shooter and 30% Bomber, in spreader
            // biomes 15% Spreader and 35% Mimic, and sludge for the rest and in every other biome.
            double r = rng.NextDouble();
            if (canShoot && r < 0.15) world.Enemies.Add(new Melreren.Enemies.Shooter(PickPos(world, bp, rng, floorTop, 24)));
            else if (canSpread && r < 0.15) world.Enemies.Add(new Melreren.Enemies.Spreader(PickPos(world, bp, rng, floorTop, 26)));
            else if (canShoot && r < 0.45) world.Enemies.Add(new Melreren.Enemies.Bomber(PickPos(world, bp, rng, floorTop, 20)));
            else if (canSpread && r < 0.50) world.Enemies.Add(new Melreren.Enemies.Mimic(PickPos(world, bp, rng, floorTop, 24)));
            else
            {
                // 45% of sludges are Medium with radius 42, the rest Small with radius 26.
                var size = rng.NextDouble() < 0.45 ? Melreren.Enemies.SludgeEnemy.SizeClass.Medium : Melreren.Enemies.SludgeEnemy.SizeClass.Small;
                float radius = size == Melreren.Enemies.SludgeEnemy.SizeClass.Medium ? 42f : 26f;
                world.Enemies.Add(new Melreren.Enemies.SludgeEnemy(PickPos(world, bp, rng, floorTop, radius), size));
            }
        }
    }

    /// <summary>Enemy sized position: 70% inside a zone, else a scan along the floor.</summary>
    private static Vector2 PickPos(GameWorld world, Blueprint bp, System.Random rng, int floorTop, float r)
    {
        // Radii up to 26 use zones that fit small bodies, larger radii those fitting medium ones.
        var fits = new List<SpawnZone>();
        foreach (var z in bp.Zones)
            if (r <= 26 ? z.FitsSmall : z.FitsMedium) fits.Add(z);

        // Sixteen tries, each 70% from a fitting zone and otherwise a random floor x between 400
        // and Width - 81; the first body box clear of solids wins.
        for (int attempt = 0; attempt < 16; attempt++)
        {
            Vector2 pos;
            if (fits.Count > 0 && rng.NextDouble() < 0.7)
            {
                var z = fits[rng.Next(fits.Count)];
                // The centre stays at least r from the zone's left end, and the body rests on the
                // zone surface with its centre r above z.Y.
                pos = new Vector2(z.X0 + r + rng.Next(System.Math.Max(1, z.Width - (int)(r * 2))), z.Y - (int)r);
            }
            else pos = new Vector2(400 + rng.Next(bp.Width - 480), floorTop - r);

            if (!world.RectIntersectsSolid(BodyBox(pos, r))) return pos;
        }

        // If the random tries fail, the floor is swept every 8px from x = 400; if that fails too,
        // a random floor spot is returned even if it overlaps.
        for (int px = 400; px <= bp.Width - 120; px += 8)
        {
            var pos = new Vector2(px, floorTop - r);
            if (!world.RectIntersectsSolid(BodyBox(pos, r))) return pos;
        }
        return new Vector2(400 + rng.Next(bp.Width - 480), floorTop - r);
    }

    /// <summary>
    /// The box is one pixel shorter than the diameter so its bottom stops above the surface the
    /// body rests on; r = 26 at y = 610 covers 584 to 634 over a floor at 636.
    /// </summary>
    private static Rectangle BodyBox(Vector2 pos, float r) =>
        new((int)(pos.X - r), (int)(pos.Y - r), (int)(r * 2), (int)(r * 2) - 1);

    /// <summary>
    /// Searches outward from x in 8px steps, left before right, skipping centres closer than halfW
    /// + 16 to a wall; the box spans halfH above and below y but never below floorTop. Falls back
    /// to the original point when nothing is clear.
    /// </summary>
    private static Vector2 ClearSpot(GameWorld world, float x, float y, int halfW, int halfH, int floorTop, int roomWidth)
    {
        for (int o = 0; o <= roomWidth / 2; o += 8)
            foreach (float cx in o == 0 ? new[] { x } : new[] { x - o, x + o })
            {
                if (cx < halfW + 16 || cx > roomWidth - halfW - 16) continue;
                int top = (int)(y - halfH);
                // For the boss, y = floorTop - 92 and halfH 95 give a box from floorTop - 187 down
                // to floorTop, 186px tall after the one-pixel trim.
                int bottom = System.Math.Min((int)(y + halfH), floorTop);
                var rect = new Rectangle((int)(cx - halfW), top, halfW * 2, bottom - top - 1);
                if (rect.Height > 0 && !world.RectIntersectsSolid(rect)) return new Vector2(cx, y);
            }

        return new Vector2(x, y);
    }

    // --- Section rooms ---
    // The room is split into sections, each with its own floor (optionally a pit), a gallery
    // row above it and a feature; Large Traversal/Gauntlet rooms add landmarks.
    private static void BuildSections(Ctx c, RoomNode node)
    {
        // This must come before any floor is placed, since the section floors, SpawnSafe and
        // DoorBand all use MainTop.
        c.MainTop = c.FloorTop - 168; // same chasm depth as Cavern
        SplitSections(c);
        PlaceSectionFloors(c);
        var gallery = BuildGallery(c);
        // Landmarks are placed before the section features, which then have to fit around them.
        if (c.Size == RoomSize.Large && c.Archetype is RoomArchetype.Traversal or RoomArchetype.Gauntlet)
            PlaceSubAreaLandmarks(c);
        foreach (var sec in c.Sections) PlaceSectionFeature(c, sec);
        // Runs after the features because arches and tall stalactites among them set
        // TallOverheadPlaced.
        if (c.Archetype is RoomArchetype.Cavern or RoomArchetype.Secret && !c.TallOverheadPlaced) EnsureCavernAnchor(c);
        // The secret uses the gallery spans, and the high route below may also start from any of
        // them.
        MaybePlaceSecret(c, node, gallery);
        if (c.Archetype is not (RoomArchetype.Vertical or RoomArchetype.Arena or RoomArchetype.Tower)
            && c.Rng.NextDouble() < 0.5)
            PlaceHighRoute(c, gallery);
    }

    /// <summary>Cavern-style section rooms get a tall overhead stalactite in the first section
    /// (from a random start) where one fits.</summary>
    private static void EnsureCavernAnchor(Ctx c)
    {
        // Starts at a random section and wraps round, placing one 36px wide, 156px tall stalactite
        // in the first section whose feature span allows it; 156 exceeds the 120 that counts as
        // tall in PlaceSectionFeature.
        int start = c.Rng.Next(c.Sections.Count);
        for (int offset = 0; offset < c.Sections.Count; offset++)
        {
            var sec = c.Sections[(start + offset) % c.Sections.Count];
            if (!FeatureSpan(c, sec, out var x0, out var x1)) continue;
            const int gateWidth = 36;
            int x = x0 + c.Rng.Next(System.Math.Max(1, x1 - x0 - gateWidth));
            if (c.TryPlace(StructurePrimitives.Stalactite(x, 0, gateWidth, 156, c.Rng), "stalactite", Material.Stone))
                return;
        }
    }

    private static void SplitSections(Ctx c)
    {
        // Medium rooms get two or three sections, others three to five.
        int n = c.Size == RoomSize.Medium ? 2 + c.Rng.Next(2) : 3 + c.Rng.Next(3);
        var cuts = new List<int> { 0 };
        int cut = 0;
        // Each cut aims at the average width of what remains, jittered by a third, then clamps so
        // this section and every later one keep 648px. With Width 2400 and three sections the
        // first cut is rolled in 534..1066 and clamped to 648..1104. Math.Clamp throws if the room
        // is narrower than 648px per section.
        for (int i = 0; i < n - 1; i++) // remaining sections keep >= 54 cols (648 px) each
        {
            int remaining = n - 1 - i;
            int avg = (c.Width - cut) / (remaining + 1);
            int next = avg + c.Rng.Next(-avg / 3, avg / 3 + 1);
            next = System.Math.Clamp(next, 54 * 12, c.Width - cut - remaining * 54 * 12);
            cut += SnapGrid(next);
            cuts.Add(cut);
        }

        cuts.Add(c.Width);
        for (int i = 0; i < n; i++)
        {
            // Vertical and Tower galleries climb 96px per section from GalleryRise; other
            // archetypes alternate between 228 and 192 above the main floor.
            int rise = c.Archetype == RoomArchetype.Vertical || c.Archetype == RoomArchetype.Tower
                ? GalleryRise + i * 96 : GalleryRise - (i % 2) * 36;
            c.Sections.Add(new Section { X0 = cuts[i], X1 = cuts[i + 1], GalleryY = c.MainTop - rise });
        }
    }

    /// <summary>
    /// Gives each section either a solid floor or a pit with ledges, a bottom tier and a crossing.
    /// A pit needs 240px of usable span, measured after keeping 420px free at the spawn side and
    /// UpperRouteLimit at the exit side.
    /// </summary>
    private static void PlaceSectionFloors(Ctx c)
    {
        var mat = Pick(c.Biome.FloorPool, c.Rng);
        for (int si = 0; si < c.Sections.Count; si++)
        {
            var sec = c.Sections[si];
            int minX = sec.X0 + (si == 0 ? 420 : 120);
            int maxX = sec.X1 - (si == c.Sections.Count - 1 ? UpperRouteLimit : 120);
            double chance = c.Archetype switch
            {
                RoomArchetype.Bridge => 1.0,
                RoomArchetype.Islands => 0.85,
                RoomArchetype.Gauntlet => 0.65,
                RoomArchetype.Cavern => 0.45,
                RoomArchetype.Traversal => 0.15,
                _ => 0.0,
            };
            // The pit chance depends only on the archetype; Arena, Vertical, Tower and Secret
            // sections never get one.
            sec.Pit = maxX - minX >= 240 && c.Rng.NextDouble() < chance;
            int span = sec.X1 - sec.X0;
            if (!sec.Pit)
            {
                c.TryPlace(StructurePrimitives.FloorStrip(sec.X0, span, c.MainTop, 6, c.Rng), "floor", mat, SafeCellMat(mat));
            }
            else
            {
                // Bridge pits always get a bridge, Islands pits never, and others 60% of the time.
                bool flow = c.Archetype == RoomArchetype.Bridge || (c.Archetype != RoomArchetype.Islands && c.Rng.NextDouble() < 0.6);
                // Pits are 360 to 552px wide, capped by the usable span and snapped to the grid.
                int pw = SnapGrid(System.Math.Min(UpperRouteLimit + c.Rng.Next(193), maxX - minX));
                int px = SnapGrid(minX + c.Rng.Next(System.Math.Max(1, maxX - minX - pw)));
                sec.PitL = px; sec.PitR = px + pw;
                bool leftPlaced = c.TryPlace(StructurePrimitives.FloorStrip(sec.X0, px - sec.X0, c.MainTop, 6, c.Rng), "floor", mat, SafeCellMat(mat));
                bool rightPlaced = c.TryPlace(StructurePrimitives.FloorStrip(sec.PitR, sec.X1 - sec.PitR, c.MainTop, 6, c.Rng), "floor", mat);
                bool pitPlaced = c.TryPlace(StructurePrimitives.FloorStrip(px, pw, c.FloorTop, 5, c.Rng), "tier", mat);
                // The basin spans exactly the pit and is kept only when both ledges and the pit
                // floor exist.
                if (leftPlaced && rightPlaced && pitPlaced) c.AddBasin(sec.PitL, sec.PitR, c.MainTop, c.FloorTop);
                if (flow)
                {
                    // The bridge is fragile whenever the budget allows hazards.
                    c.TryPlace(StructurePrimitives.Bridge(px + 12, c.MainTop, pw - 24, c.FloorTop, c.Rng), "bridge", Material.Stone, fragile: c.Budget.Hazards > 0);
                }
                else if (c.Rng.NextDouble() < 0.35)
                {
                    // dry pits: a tray or a floating island to cross by
                    c.PlaceTray(sec.PitL + (pw - System.Math.Min(192, pw - 48)) / 2, c.MainTop - 84, System.Math.Min(192, pw - 48));
                }
                else
                {
                    // The island is 144px wide and centred over the pit, 84px above the ledges.
                    c.TryPlace(StructurePrimitives.FloatingIsland(px + pw / 2 - 72, c.MainTop - 84, 144, c.Rng), "island", PickSlab(c));
                }
            }
        }
    }

    /// <summary>Large-only sub-area landmarks for Traversal/Gauntlet: a tall arch or a tall wall
    /// near inner section boundaries, so each sub-area reads as its own place.</summary>
    private static void PlaceSubAreaLandmarks(Ctx c)
    {
        // Runs only with three or more sections. Landmarks go at sections n*i/placements: section
        // 1 for three sections, 1 and 2 for four, 1 and 3 for five, anchored on each section's
        // left boundary.
        int n = c.Sections.Count;
        int placements = System.Math.Min(3, n - 1);
        if (placements < 2) return;
        for (int i = 1; i < placements; i++)
        {
            var sec = c.Sections[n * i / placements];
            if (c.Rng.NextDouble() < 0.5)
            {
                // Arches are 360 to 560px wide and tried at the boundary, then 168 and 336px
                // either side, skipping spots near the walls or a pit.
                int aw = UpperRouteLimit + c.Rng.Next(201);
                foreach (int step in new[] { 0, -168, 168, -336, 336 })
                {
                    int ax = sec.X0 + step - aw / 2;
                    if (ax < 120 || ax + aw > c.Width - 120 || OverlapsPit(c, ax, ax + aw)) continue;
                    if (c.TryPlace(StructurePrimitives.Arch(ax, c.MainTop - (420 + c.Rng.Next(181)), aw, c.MainTop, c.Rng), "arch", Material.Stone)) break;
                }
            }
            else
            {
                foreach (int step in new[] { 0, -168, 168 })
                {
                    int wx = sec.X0 + step - 42;
                    if (wx < 120 || wx + 72 > c.Width - 120 || OverlapsPit(c, wx, wx + 72)) continue;
                    // Walls are 300 to 450px tall with at least six columns, tried at the boundary
                    // and 168px either side.
                    if (PlaceWallClear(c, wx, 300 + c.Rng.Next(151), 6)) break;
                }
            }
        }
    }

    /// <summary>True when [x0,x1] touches a section pit or a 48px margin either side of it.</summary>
    private static bool OverlapsPit(Ctx c, int x0, int x1)
    {
        // The 48px margin keeps landmarks off pit rims as well as out of pits.
        foreach (var destination in c.Sections)
            if (destination.Pit && x0 < destination.PitR + 48 && x1 > destination.PitL - 48) return true;

        return false;
    }

    /// <summary>Like PlaceWall, but reports whether the wall was placed.</summary>
    private static bool PlaceWallClear(Ctx c, int x, int heightPx, int minCols = 0)
    {
        var mask = StructurePrimitives.WallBlock(x, c.MainTop, heightPx, c.Rng, minCols);
        return c.TryPlace(mask, "wall", Material.Stone);
    }

    /// <summary>
    /// Picks the horizontal span a section's feature may use and reports whether it is at least
    /// 240px wide. Without a pit it is the section less 120px each side; with one it is the wider
    /// side of the pit less 60px each side, the left on a tie. The first section starts at 360 at
    /// least and the last ends by Width - 300.
    /// </summary>
    private static bool FeatureSpan(Ctx c, Section sec, out int x0, out int x1)
    {
        bool first = sec == c.Sections[0], last = sec == c.Sections[c.Sections.Count - 1];
        if (!sec.Pit) { x0 = sec.X0 + 120; x1 = sec.X1 - 120; }
        else if (sec.PitL - sec.X0 >= sec.X1 - sec.PitR) { x0 = sec.X0 + 60; x1 = sec.PitL - 60; }
        else { x0 = sec.PitR + 60; x1 = sec.X1 - 60; }
        if (first) x0 = System.Math.Max(x0, UpperRouteLimit);
        if (last) x1 = System.Math.Min(x1, c.Width - 300);
        return x1 - x0 >= 240;
    }

    private static void PlaceSectionFeature(Ctx c, Section sec)
    {
        if (!FeatureSpan(c, sec, out int x0, out int x1)) return;
        // With the default mix: 25% wall, 20% cliff, 15% arch, 15% stair, 10% mound and 15% tray.
        double roll = c.Rng.NextDouble();
        string kind;
        switch (c.Archetype)
        {
            case RoomArchetype.Vertical:
            case RoomArchetype.Tower: kind = "climb"; break;
            case RoomArchetype.Cavern:
            case RoomArchetype.Secret:
                kind = roll < 0.5 ? "arch" : roll < 0.8 ? "stalactite" : "tray"; break;
            case RoomArchetype.Islands: kind = roll < 0.6 ? "islands" : roll < 0.8 ? "mound" : "tray"; break;
            case RoomArchetype.Bridge: kind = roll < 0.45 ? "climb" : roll < 0.7 ? "cliff" : roll < 0.85 ? "stalactite" : "tray"; break;
            case RoomArchetype.Gauntlet: kind = roll < 0.5 ? "wall" : roll < 0.75 ? "stair" : "obelisk"; break;
            case RoomArchetype.Arena: kind = "cliff"; break;
            default:
                kind = roll < 0.25 ? "wall" : roll < 0.45 ? "cliff" : roll < 0.6 ? "arch" : roll < 0.75 ? "stair" : roll < 0.85 ? "mound" : "tray"; break;
        }

        switch (kind)
        {
            case "climb":
                // Vertical and Tower climbs go up to 480px above the gallery, never above y = 120;
                // the others end 240px above it.
                SectionClimb(c, x0, x1, c.Archetype == RoomArchetype.Vertical || c.Archetype == RoomArchetype.Tower ? System.Math.Max(120, sec.GalleryY - 480) : sec.GalleryY - 240);
                break;
            case "cliff":
            {
                int ch = 130 + c.Rng.Next(91);
                var mask = StructurePrimitives.Cliff(x0 + c.Rng.Next(System.Math.Max(1, x1 - x0 - ch)), c.MainTop - (140 + c.Rng.Next(71)), ch, c.MainTop, c.Rng);
                c.TryPlace(mask, "cliff", Pick(c.Biome.PlatformPool, c.Rng));
                break;
            }
            case "arch":
            {
                int w = 240 + c.Rng.Next(161);
                int ax = x0 + c.Rng.Next(System.Math.Max(1, x1 - x0 - w));
                bool cavernish = c.Archetype == RoomArchetype.Cavern || c.Archetype == RoomArchetype.Secret;
                // Cavern and Secret arches stand on the section's gallery height instead of the
                // main floor; all arches are 180px tall.
                int baseY = cavernish ? sec.GalleryY : c.MainTop, topY = baseY - 180;
                if (c.TryPlace(StructurePrimitives.Arch(ax, topY, w, baseY, c.Rng), "arch", Pick(c.Biome.PlatformPool, c.Rng)))
                {
                    c.TallOverheadPlaced = true;
                    // Only an arch on the main floor passes: its top is MainTop - 180, so the slab
                    // lands 216 above the floor, within 240, while a gallery arch sits at least
                    // 192px higher.
                    if (c.MainTop - (topY - 36) <= 240)
                        c.TryPlace(StructurePrimitives.SlabPlatform(ax + 60, topY - 36, 120, c.Rng), "slab", PickSlab(c));
                }
                break;
            }
            case "islands":
            {
                int ix = x0 + c.Rng.Next(System.Math.Max(1, x1 - x0 - 120));
                int iy = c.MainTop - (140 + c.Rng.Next(91));
                // The bound is re-rolled on each check, so two islands are always tried and a
                // third half the time; the chain stops at the first failure.
                for (int s = 0; s < 2 + c.Rng.Next(2); s++)
                {
                    var mask = StructurePrimitives.FloatingIsland(ix, iy, 96 + c.Rng.Next(72), c.Rng);
                    if (!c.TryPlace(mask, "island", PickSlab(c))) break;
                    ix += (140 + c.Rng.Next(121)) * (c.Rng.NextDouble() < 0.5 ? -1 : 1);
                    ix = System.Math.Clamp(ix, x0, x1 - 120);
                    iy = StepY(c, iy, c.MainTop);
                }
                break;
            }
            case "stair":
            {
                int rise = 150 + c.Rng.Next(121);
                // The width gives two columns per row of rise plus three: a 150px rise is 13 rows
                // and 348px, a 270px rise 23 rows and 588px.
                int w = ((rise + 12 - 1) / 12 * 2 + 3) * 12;
                // Spans narrower than the stair skip it.
                if (x1 - x0 < w) break;
                int sx = x0 + c.Rng.Next(x1 - x0 - w);
                bool rising = c.Rng.NextDouble() < 0.5;
                c.TryPlace(StructurePrimitives.Staircase(sx, c.MainTop - rise, w, c.MainTop, rising, c.Rng), "stair", Pick(c.Biome.PlatformPool, c.Rng));
                break;
            }
            case "mound":
            {
                int mw = 168 + c.Rng.Next(133);
                if (x1 - x0 < mw) break;
                int mx = x0 + c.Rng.Next(x1 - x0 - mw);
                c.TryPlace(StructurePrimitives.Mound(mx, c.MainTop, mw, 2 + c.Rng.Next(3), c.Rng), "mound", Pick(c.Biome.PlatformPool, c.Rng));
                break;
            }
            case "obelisk":
            {
                int h = 180 + c.Rng.Next(121);
                var mask = StructurePrimitives.Obelisk(x0 + c.Rng.Next(System.Math.Max(1, x1 - x0 - 60)), c.MainTop, h, c.Rng);
                c.TryPlace(mask, "obelisk", Pick(c.Biome.PlatformPool, c.Rng));
                break;
            }
            case "stalactite":
            {
                // Widths are 24, 36 or 48px.
                int sw = (2 + c.Rng.Next(3)) * 12; // up to 4 cols
                int sh = 72 + c.Rng.Next(85);
                int sx = x0 + c.Rng.Next(System.Math.Max(1, x1 - x0 - sw));
                bool placed = c.TryPlace(StructurePrimitives.Stalactite(sx, 0, sw, sh, c.Rng), "stalactite", Material.Stone);
                // Only a stalactite of 120px or more counts as a tall overhead.
                if (placed && sh >= 120) c.TallOverheadPlaced = true;
                break;
            }
            case "tray":
            {
                int w = 168 + c.Rng.Next(121);
                if (x1 - x0 < w) break;
                int tx = x0 + c.Rng.Next(x1 - x0 - w);
                // Half the trays sit 48px above the main floor, the rest 140 to 200px up.
                int y = c.Rng.NextDouble() < 0.5 ? c.MainTop - 48 : c.MainTop - (140 + c.Rng.Next(61));
                c.PlaceTray(tx, y, w);
                break;
            }
            default: // wall
                PlaceWall(c, x0 + c.Rng.Next(System.Math.Max(1, x1 - x0 - 72)), 72 + c.Rng.Next(49));
                // Gauntlet sections always get a second wall, other archetypes half the time.
                if (c.Archetype == RoomArchetype.Gauntlet || c.Rng.NextDouble() < 0.5)
                    PlaceWall(c, x0 + c.Rng.Next(System.Math.Max(1, x1 - x0 - 72)), 72 + c.Rng.Next(49));
                break;
        }
    }

    /// <summary>Zigzag slab climb inside [x0, x1] up to targetY.</summary>
    private static void SectionClimb(Ctx c, int x0, int x1, int targetY)
    {
        // Unlike BuildClimb it keeps climbing past a rejected slab, and it bounces inside x0..x1 -
        // 134, where 134 covers the widest slab of 84 + 49 px.
        int x = x0 + c.Rng.Next(System.Math.Max(1, x1 - x0));
        int y = c.MainTop - (95 + c.Rng.Next(35));
        int dir = c.Rng.NextDouble() < 0.5 ? -1 : 1;
        while (y > targetY)
        {
            c.TryPlace(StructurePrimitives.SlabPlatform(x, y, 84 + c.Rng.Next(50), c.Rng), "slab", PickSlab(c));
            x += dir * (70 + c.Rng.Next(90));
            if (x < x0 || x > x1 - 134) { dir = -dir; x = System.Math.Clamp(x, x0, x1 - 134); }
            y -= 95 + c.Rng.Next(40);
        }
    }

    /// <summary>Stepped slab route climbing from a random gallery platform, higher in Large
    /// rooms; skipped when it could push the room over its structure cap.</summary>
    private static void PlaceHighRoute(Ctx c, List<(int L, int R, int Y)> gallery)
    {
        // Needs at least one gallery platform to start from.
        if (gallery.Count == 0) return;
        if (c.Out.Count + 6 > StructureCap(c)) return; // hard structure-count safety cap
        var (l, r, y) = gallery[c.Rng.Next(gallery.Count)];
        // The route rises 240 to 360px above the chosen platform, plus 240 to 480 more in Large
        // rooms; if that would pass y = 140 it is skipped.
        int rise = 240 + c.Rng.Next(121);
        if (c.Size == RoomSize.Large) rise += 240 + c.Rng.Next(241);
        int top = y - rise;
        if (top < 140) return;
        // Starts 50px left of the platform's middle, snapped, 95 to 134px above it.
        int xP = SnapGrid((l + r) / 2 - 50);
        int yP = y - (95 + c.Rng.Next(35));
        int dir = c.Rng.NextDouble() < 0.5 ? -1 : 1;
        // Bounces within 260..Width - 560 and ends at the first step where TryHighStep finds no
        // place.
        while (yP > top)
        {
            if (!TryHighStep(c, ref xP, ref dir, yP)) break;
            xP += dir * (70 + c.Rng.Next(90));
            if (xP < 260 || xP > c.Width - 560) { dir = -dir; xP = System.Math.Clamp(xP, 260, c.Width - 560); }
            yP -= 95 + c.Rng.Next(40);
        }
    }

    private static bool TryHighStep(Ctx c, ref int x, ref int dir, int y)
    {
        // Tries the current x, 96px ahead and 96px behind, each clamped to the route band and kept
        // clear of tray pools. On failure dir is flipped by reference, though the caller stops at
        // that point.
        foreach (int candidate in new[] { x, x + dir * 96, x - dir * 96 })
        {
            int cx = System.Math.Clamp(candidate, 260, c.Width - 560);
            int width = 84 + c.Rng.Next(50);
            if (!ClearOfTrays(c, cx, y, width)) continue;
            if (c.TryPlace(StructurePrimitives.SlabPlatform(cx, y, width, c.Rng), "slab", PickSlab(c)))
            {
                x = cx;
                return true;
            }
        }

        dir = -dir;
        return false;
    }

    /// <summary>True when a slab [xPx, +width] at topY (36 thick when 6+ columns wide, else 24)
    /// keeps a 12px clearance from every tray pool.</summary>
    private static bool ClearOfTrays(Ctx c, int xPx, int topY, int widthPx)
    {
        // Widths of 72px or more count as 36px thick, so a 110px slab (9 columns) or an 84px one
        // (7 columns) uses 36; only narrower ones count as 24.
        int height = widthPx / 12 >= 6 ? 36 : 24;
        // The slab box is grown 12px on every side, and each pool is a 48px tall box from 12px
        // above its surface, also 12px wider on each side.
        var slab = new Rectangle(xPx - 12, topY - 12, widthPx + 24, height + 24);
        foreach (var pool in c.TrayPools)
            if (slab.Intersects(new Rectangle(pool.L - 12, pool.SurfaceY - 12, pool.R - pool.L + 24, 48)))
                return false;
        return true;
    }

    /// <summary>A row of gallery platforms (or occasional trays) over each section at its
    /// GalleryY; returns the placed spans.</summary>
    private static List<(int L, int R, int Y)> BuildGallery(Ctx c)
    {
        // Fills each section from max(360, X0) to min(Width - 300, X1) with platforms separated by
        // 96px plus a budget-scaled share of 72 more; a section stops once less than 96px remains.
        // x advances even past a failed placement, and only placed pieces are returned.
        var gallery = new List<(int L, int R, int Y)>();
        foreach (var sec in c.Sections)
        {
            int gx0 = System.Math.Max(UpperRouteLimit, sec.X0), gx1 = System.Math.Min(c.Width - 300, sec.X1);
            // Base widths: 144 for Islands, 192 for Cavern and Secret, 216 for Vertical and Tower,
            // 288 otherwise; each roll adds up to 96.
            int maxW = c.Archetype == RoomArchetype.Islands ? 144 : c.Archetype is RoomArchetype.Cavern or RoomArchetype.Secret ? 192 : c.Archetype is RoomArchetype.Vertical or RoomArchetype.Tower ? 216 : 288;
            int x = gx0;
            while (gx1 - x >= 96)
            {
                // Snapping rounds down, so a piece never runs past gx1.
                int w = SnapGrid(System.Math.Min(gx1 - x, maxW + c.Rng.Next(97)));
                bool placed;
                if (w >= 144 && c.Rng.NextDouble() < 0.15) // occasional tray in the gallery
                    placed = c.PlaceTray(x, sec.GalleryY, w);
                else
                {
                    var mask = c.Archetype switch
                    {
                        RoomArchetype.Cavern or RoomArchetype.Islands => StructurePrimitives.FloatingIsland(x, sec.GalleryY, w, c.Rng),
                        _ => StructurePrimitives.SlabPlatform(x, sec.GalleryY, w, c.Rng),
                    };
                    // Islands galleries are tagged "island", so TryBuild erodes them with the
                    // other islands.
                    placed = c.TryPlace(mask, c.Archetype == RoomArchetype.Islands ? "island" : "slab", PickSlab(c));
                }
                if (placed) gallery.Add((SnapGrid(x), SnapGrid(x) + w, sec.GalleryY));
                x += w + SnapGrid(GapRange(c, 96, 168));
            }
        }

        return gallery;
    }

    /// <summary>The section-room secret cavern: every Treasure room seeks one, other rooms roll
    /// the budget's secret chance. A slab below the pocket leads up to its chest shelf.</summary>
    private static void MaybePlaceSecret(Ctx c, RoomNode node, List<(int L, int R, int Y)> gallery)
    {
        // Treasure rooms always try; others try only when a roll falls under the budget's
        // SecretChance.
        if (node.Type != RoomType.Treasure && c.Rng.NextDouble() >= c.Budget.SecretChance) return;
        var candidates = new List<(int L, int R, int Y)>();
        // Candidates are gallery platforms at least 240px wide lying strictly inside
        // UpperRouteLimit of both walls.
        foreach (var g in gallery)
            if (g.R - g.L >= 240 && g.L > UpperRouteLimit && g.R < c.Width - UpperRouteLimit) candidates.Add(g);

        // Up to four attempts; without candidates only the first is made, hanging the pocket over
        // the main floor.
        for (int attempt = 0; attempt < 4; attempt++)
        {
            int waterY, cx;
            if (candidates.Count > 0)
            {
                var g = candidates[c.Rng.Next(candidates.Count)];
                int span = g.R - g.L;
                waterY = g.Y;
                cx = g.L + c.Rng.Next(System.Math.Max(1, span));
            }
            else if (attempt == 0) // no galleries - the cavern hangs over the main floor
            {
                waterY = c.MainTop;
                cx = 480 + c.Rng.Next(System.Math.Max(1, c.Width - 960));
            }
            else break;

            int secHeight = 210 + c.Rng.Next(61);
            int secWidth = 340 + c.Rng.Next(81);
            int x = System.Math.Clamp(cx - secWidth / 2, 300, c.Width - secWidth - 300);
            // The pocket's top is its height plus 180px above the platform, so its bottom sits
            // about 180px above it; tops above y = 60 are skipped.
            int topY = waterY - secHeight - 180;
            if (topY < 60) continue;

            var mask = StructurePrimitives.CavernPocket(x, topY, secWidth, secHeight, c.Rng);
            if (!c.TryPlace(mask, "pocket", Material.Stone)) continue;
            int pcx = x + mask.Mask.Columns / 2 * 12;
            // The slab between platform and pocket sits 120px above the platform. If it cannot be
            // placed the loop moves on to the next attempt, and the pocket already placed stays in
            // the room.
            if (!c.TryPlace(StructurePrimitives.SlabPlatform(pcx - 60, waterY - 120, 120, c.Rng), "slab", PickSlab(c))) continue;
            c.TryPlace(StructurePrimitives.SlabPlatform(x + 60, topY + 60, 96, c.Rng), "shelf", Material.Spirit, fragile: true);
            // Same layout as in BuildSecretRoom: 60px in from the pocket's left and 40px above its
            // second-to-last row.
            c.TreasureSpot = new Vector2(SnapGrid(x) + 60, SnapGrid(topY) + (mask.Mask.Rows - 2) * 12 - 40f);
            return;
        }
    }

    /// <summary>
    /// One accepted structure: the grid-snapped mask, its base and optional per-cell material,
    /// fragility, and the kind tag that TryPlace, erosion and the traversal graph read.
    /// </summary>
    private sealed class Emitted
    {
        public PlacedMask Mask;
        public Material Base;
        public System.Func<int, int, Material> CellMat;
        public bool Fragile;
        public string Kind = "";
    }

    /// <summary>
    /// A vertical slice of a section room from X0 to X1 px with its gallery height; PitL and PitR
    /// are set only when Pit is true.
    /// </summary>
    private sealed class Section
    {
        public int X0;
        public int X1;
        public int GalleryY;
        public bool Pit;
        public int PitL;
        public int PitR;
    }

    /// <summary>
    /// The result of one accepted attempt, or of the fallback, in the form Commit consumes.
    /// </summary>
    private sealed class Blueprint
    {
        public int Width;
        public int Height;
        public int MainTop;
        public Vector2? TreasureSpot;
        public string ArchetypeName = "";
        public List<Emitted> Structures = new();
        public List<SpawnZone> Zones = new();
        public List<Rectangle> Sections = new();
        public List<LiquidBasin> Basins = new();
        public List<TrayPool> TrayPools = new();
    }

    /// <summary>
    /// Mutable state of one build attempt, shared by every builder method through its c parameter.
    /// Graph marks occupied cells so TryPlace can refuse overlaps, Out keeps accepted structures in
    /// placement order, and MainTop must be final before anything is placed because SpawnSafe,
    /// DoorBand and the floors derive from it.
    /// </summary>
    private sealed class Ctx
    {
        public Biome Biome;
        public RoomType Type;
        public RoomArchetype Archetype;
        public bool TwoExit;
        public RoomSize Size;
        public int Width;
        public int Height;
        public System.Random Rng;
        public ComplexityBudget Budget;
        public TraversalGraph Graph;
        public Vector2? TreasureSpot;
        public bool TallOverheadPlaced;
        public int MainTop;
        public List<Emitted> Out = new();
        public List<Section> Sections = new();
        public List<LiquidBasin> Basins = new();
        public List<TrayPool> TrayPools = new();

        public Ctx(Biome biome, RoomType type, RoomSize size, int width, int height, System.Random rng, ComplexityBudget budget)
        {
            Biome = biome;
            Type = type;
            Size = size;
            Width = width;
            Height = height;
            Rng = rng;
            Budget = budget;
            // MainTop starts on the base floor line; chasm-style builders raise it before their
            // first placement.
            MainTop = FloorTop;
            Graph = new TraversalGraph(Width, height);
        }

        /// <summary>
        /// Height 900 gives (900 - 80) / 12 * 12 = 816.
        /// </summary>
        public int FloorTop => (Height - FloorDepth) / 12 * 12;

        /// <summary>
        /// 320 by 180 px above the main floor at the left wall, covering the spawn at x = 140; only
        /// "floor" masks may overlap it.
        /// </summary>
        public Rectangle SpawnSafe => new(0, MainTop - 180, 320, 180);

        /// <summary>
        /// The right 280px, 260px up from the main floor; only "floor" and "tier" masks may enter
        /// unless TryPlace is called with allowDoorBand.
        /// </summary>
        public Rectangle DoorBand => new(Width - 280, MainTop - 260, 280, 260);

        public void AddBasin(int l, int r, int deckTopY, int floorTopY)
        {
            // Pits narrower than 96px or shallower than 120px get no basin; the 120px Islands
            // chasm just qualifies.
            if (r - l < 96 || floorTopY - deckTopY < 120) return;
            Basins.Add(new LiquidBasin(l, r, deckTopY, floorTopY));
        }

        public void AddTrayPool(int l, int r, int surfaceY)
        {
            // Pools narrower than 36px are dropped.
            if (r - l < 36) return;
            TrayPools.Add(new TrayPool(l, r, surfaceY));
        }

        /// <summary>
        /// The lip position is grid-snapped first so the pool matches the placed mask. The pool
        /// runs from two columns in on the left to the start of the tray's second-to-last column,
        /// with its surface at the lip top.
        /// </summary>
        public bool PlaceTray(int xPx, int lipTopY, int widthPx)
        {
            int x = SnapGrid(xPx);
            int y = SnapGrid(lipTopY);
            var tray = StructurePrimitives.LiquidTray(x, y, widthPx, Rng);
            if (!TryPlace(tray, "tray", PickSlab(this))) return false;
            AddTrayPool(x + 24, x + (tray.Mask.Columns - 2) * 12, y);
            return true;
        }

        /// <summary>
        /// The only way structures enter a room. The origin is rounded down to the 12px grid before
        /// the bounds, overlap, spawn-safe and door-band checks, and a rejected mask leaves Graph
        /// and Out untouched; only accepted masks get EnsureBottomAnchor and are stamped.
        /// </summary>
        public bool TryPlace(PlacedMask p, string kind, Material mat, System.Func<int, int, Material> cellMat = null,
            bool fragile = false, bool allowDoorBand = false)
        {
            // Empty masks and negative origins are refused before snapping.
            if (p.Mask.SolidCount == 0) return false;
            if (p.OriginX < 0 || p.OriginY < 0) return false;
            int w = p.Mask.Columns * 12;
            int h = p.Mask.Rows * 12;
            int x = p.OriginX / 12 * 12;
            int y = p.OriginY / 12 * 12;
            // A mask must lie fully inside the room after snapping.
            if (x + w > Width || y + h > Height) return false;
            p = new PlacedMask(p.Mask, x, y);
            var rect = new Rectangle(x, y, w, h);
            if (!Graph.RectClear(rect.X, rect.Y, rect.Width, rect.Height)) return false;
            if (SpawnSafe.Intersects(rect) && kind != "floor") return false;
            if (!allowDoorBand && DoorBand.Intersects(rect) && kind is not ("floor" or "tier")) return false;
            p.Mask.EnsureBottomAnchor(Rng);
            Graph.Stamp(p, kind);
            Out.Add(new Emitted { Mask = p, Kind = kind, Base = mat, CellMat = cellMat, Fragile = fragile });
            return true;
        }
    }
}
