using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Melreren.Roguelike;
using Melreren.Structures;
using Melreren.World.Gen;

namespace Melreren.World;

/// <summary>
/// Structured procedural rooms for the roguelike. Sanctums use a fixed layout; every
/// other room comes from RoomGeneratorV2. Reward zones are found once the room is built.
/// </summary>
public static class RoomGenerator
{
    /// <summary>Width of the fixed-layout room.</summary>
    public const int Width = 1600;
    /// <summary>Height of the fixed-layout room.</summary>
    public const int Height = 720;

    public static readonly Vector2 Spawn = new(140f, 640f);
    /// <summary>Spawn area in which damaging floor materials are replaced by stone.</summary>
    public static readonly Rectangle SpawnSafe = new(0, 540, 320, 180);
    public static readonly Vector2 SanctumAltar = new(800f, 598f);

    public static RoomBuildResult Build(GameWorld world, Biome biome, Random rng, RoomNode node)
    {
        // Only Sanctum rooms use the fixed layout; every other type, including Library, goes to
        // RoomGeneratorV2.
        var built = node.Type == RoomType.Sanctum
            ? BuildSanctum(world, biome, rng)
            : RoomGeneratorV2.Build(world, biome, rng, node);
        // Reward zones are found after building so they see the final structure list, which is
        // shared across both paths.
        built.RewardZones = Melreren.World.Gen.RoomPickups.FindZones(built, world.Structures);
        return built;
    }

    private static RoomBuildResult BuildSanctum(GameWorld world, Biome biome, Random rng)
    {
        void Fx(Rectangle rect, Color color) =>
            world.Particles.SpawnBurst(new Vector2(rect.Center.X, rect.Center.Y), 8, color, 50f, 220f, 2f, 4f, 0.3f, 0.7f);

        // The Sanctum stays on the classic 1600x720 layout.
        Material floorMat = Pick(biome.FloorPool, rng);
        // matFn swaps damaging floor cells for stone near spawn, so a hazardous biome floor cannot
        // hurt the player on arrival.
        world.Structures.Add(new ParticleStructure(new Vector2(0f, 640f), 134, 7, floorMat, rng.Next(), onCellBroken: Fx,
            cellMaterial: (c, _) => SafeFloorMaterial(floorMat, c), integrityScale: 1.5f));
        world.Structures.Add(new ParticleStructure(new Vector2(656f, 616f), 24, 2, Material.Stone, rng.Next(), onCellBroken: Fx));
        // A 3x3 celestial block at X 782 spans to about 818, centered near SanctumAltar's X of
        // 800.
        world.Structures.Add(new ParticleStructure(new Vector2(782f, 580f), 3, 3, Material.Celestial, rng.Next()));
        world.Structures.Add(new ParticleStructure(new Vector2(360f, 556f), 2, 6, Material.Stone, rng.Next(), onCellBroken: Fx));
        world.Structures.Add(new ParticleStructure(new Vector2(1238f, 556f), 2, 6, Material.Stone, rng.Next(), onCellBroken: Fx));
        world.Structures.Add(new ParticleStructure(new Vector2(500f, 400f), 7, 2, Material.Spirit, rng.Next()));
        world.Structures.Add(new ParticleStructure(new Vector2(1033f, 400f), 7, 2, Material.Spirit, rng.Next()));
        world.Structures.Add(new ParticleStructure(new Vector2(1540f, 640f), 5, 1, Material.Stone, rng.Next(), onCellBroken: Fx, indestructible: true));
        // The Sanctum has no spawn zones, so no enemies are placed through zones; AttemptsUsed is
        // 0 since no retry loop ran.
        return new RoomBuildResult { Bounds = new Rectangle(0, 0, Width, Height), Spawn = Spawn, Zones = new List<SpawnZone>(), Archetype = "Sanctum", AttemptsUsed = 0 };
    }

    /// Dangerous floor materials become stone inside the spawn area.
    private static Material SafeFloorMaterial(Material mat, int c)
    {
        // c is a column index at 12 px per cell; columns 0..26 (c*12 < 320) fall inside SpawnSafe.
        // Only X is checked, so the whole floor height of those columns is converted.
        return (c * 12 < SpawnSafe.Right) && Materials.DamagesPlayer(mat)
            ? Material.Stone
            : mat;
    }

    private static Material Pick(Material[] pool, Random rng)
    {
        // Throws if the biome's floor pool is empty.
        return pool[rng.Next(pool.Length)];
    }
}

/// <summary>
/// A liquid basin read out of a generated room: a pit spanning <paramref name="L"/>..<paramref name="R"/>
/// below the deck at <paramref name="DeckTopY"/>, with its floor at <paramref name="FloorTopY"/>.
/// </summary>
public readonly record struct LiquidBasin(int L, int R, int DeckTopY, int FloorTopY);

/// <summary>
/// A collector pool laid by the room's main pass, spanning <paramref name="L"/>..<paramref name="R"/>
/// with its surface at <paramref name="SurfaceY"/>.
/// </summary>
public readonly record struct TrayPool(int L, int R, int SurfaceY);

/// <summary>
/// Per-generation debug info for a placed room, so the seed that produced a bad layout is known.
/// </summary>
public sealed class RoomDebugInfo
{
    public int NodeId { get; init; }
    public int Depth { get; init; }
    public string Type { get; init; } = "";
    public string Archetype { get; init; } = "";
    public long Seed { get; init; }
    public int Variant { get; init; }
    public int Width { get; init; }
    public int Height { get; init; }
    /// <summary>
    /// Defaults to the Small name so the HUD shows a size even when none is set.
    /// </summary>
    public string Size { get; init; } = nameof(RoomSize.Small);
    public int MainTop { get; init; }
    public int SectionsCount { get; init; }
    public int Structures { get; init; }
    public int Zones { get; init; }
    public int AttemptsUsed { get; init; }
    public bool HasUpperRoute { get; init; }

    /// <summary>
    /// Tag combines node, variant and archetype into one identifier for a generated layout.
    /// </summary>
    public string Tag => $"node{NodeId}_v{Variant}_{Archetype}";

    /// Four short lines for the debug HUD.
    public string[] Lines => new[]
    {
        $"room  node={NodeId} depth={Depth} type={Type}",
        $"arch  {Archetype}  size={Size} {Width}x{Height}{(SectionsCount > 1 ? $" sections={SectionsCount}" : "")}",
        $"seed  {Seed}{(Variant > 0 ? $" (variant +{Variant})" : "")}",
        $"stats structs={Structures} zones={Zones} attempts={AttemptsUsed} upperRoute={HasUpperRoute}",
    };
}

/// <summary>What a generated room hands back to the world-builder.</summary>
public sealed class RoomBuildResult
{
    public Rectangle Bounds { get; init; }
    public Vector2 Spawn { get; init; }
    public bool HasUpperRoute { get; init; }
    /// <summary>RoomSize this room was generated at.</summary>
    public RoomSize Size { get; init; }
    /// <summary>Archetype tag of the layout, for the HUD and debug lines.</summary>
    public string Archetype { get; init; } = "";
    /// <summary>Generation attempts used to build the room.</summary>
    public int AttemptsUsed { get; init; }
    /// <summary>Where the room's treasure chest sits; null when the room has none.</summary>
    public Vector2? TreasureSpot { get; init; }
    /// <summary>Where the room's secret sits; null when the room has none.</summary>
    public Vector2? SecretSpot { get; init; }
    /// <summary>The room's enemy spawn zones.</summary>
    public List<SpawnZone> Zones { get; init; } = new();
    /// <summary>The section rectangles the room was assembled from.</summary>
    public List<Rectangle> Sections { get; init; } = new();
    /// <summary>Reward spots, assigned after the room is built.</summary>
    public List<RewardZone> RewardZones { get; set; } = new();

    /// <summary>Liquid patch for the room; null when the room rolled dry.</summary>
    public Melreren.Liquids.LiquidRoomSpec? Liquids { get; init; }
}
