/*
 * Holds two kinds of fixed world data: a spec for a hand-authored stage, and a set of five biomes.
 * A stage spec describes its cells through delegates taking a column and row, and adds a spawn
 * point, optional liquids and a callback that receives the built GameWorld. Each biome bundles a
 * tint, floor and platform material pools, an accent material, an integrity scale, three behaviour
 * flags and an enemy count range, all set once through a private constructor. Callers look up a
 * biome with ForId, which maps an id's integer value to one of the static instances.
 */
using Microsoft.Xna.Framework;
using Melreren.Liquids;
using Melreren.Structures;

namespace Melreren.World;

/// <summary>
/// Describes an authored stage: its grid of blocks, the player spawn, optional liquids
/// and an optional hook run once the world is loaded.
/// </summary>
public sealed class CreatorStageSpec
{
    public required int Columns { get; init; }
    public required int Rows { get; init; }

    /// <summary>(column,row) -> whether a block is authored there.</summary>
    public required Func<int, int, bool> CellEnabled { get; init; }

    /// <summary>(column,row) -> material for an authored cell.</summary>
    public required Func<int, int, Material> CellMaterial { get; init; }

    /// <summary>Player spawn, in world coordinates.</summary>
    public required Vector2 Spawn { get; init; }

    /// <summary>Optional liquids for the stage.</summary>
    public LiquidRoomSpec? Liquids { get; init; }

    /// <summary>Optional extra work after the world is built (entities, spawns, etc.).</summary>
    public Action<GameWorld>? OnLoaded { get; init; }
}

/// <summary>
/// Canonical biome data — environment only.
///
/// Anything that asks "what is this biome?" should go through <see cref="ForId"/>.
/// </summary>
public class Biome
{
    public BiomeId Id { get; }
    public string Name { get; }

    public Microsoft.Xna.Framework.Color Tint { get; }
    /// <summary>
    /// The pool arrays are stored and exposed as passed, without copying, so writing an element
    /// through one of these changes that shared static biome for every caller. Every biome below
    /// includes Stone in its floor pool.
    /// </summary>
    public Material[] FloorPool { get; }
    public Material[] PlatformPool { get; }
    public Material AccentMaterial { get; }
    /// <summary>
    /// Across the five biomes this ranges from 0.8 (AshFields) to 1.3 (StormFoundry).
    /// </summary>
    public float IntegrityScale { get; }
    /// <summary>
    /// Each of these three flags is true for exactly one biome: Sliding for FrozenHollow,
    /// Regenerating for RottingGarden and Mutating for TheVoid.
    /// </summary>
    public bool Sliding { get; }
    public bool Regenerating { get; }
    public bool Mutating { get; }
    /// <summary>
    /// In every biome below, MinEnemies is no greater than MaxEnemies, for example 3 to 5 for
    /// TheVoid.
    /// </summary>
    public int MinEnemies { get; }
    public int MaxEnemies { get; }

    /// <summary>
    /// Private, so the five static fields are the only Biome instances.
    /// </summary>
    private Biome(
        BiomeId id, string name, Microsoft.Xna.Framework.Color tint,
        Material[] floor, Material[] platform, Material accent,
        float integrity, bool sliding, bool regenerating, bool mutating, int minEnemies, int maxEnemies)
    {
        Id = id; Name = name; Tint = tint;
        FloorPool = floor; PlatformPool = platform; AccentMaterial = accent;
        IntegrityScale = integrity; Sliding = sliding; Regenerating = regenerating;
        Mutating = mutating; MinEnemies = minEnemies; MaxEnemies = maxEnemies;
    }

    /// <summary>The biome for an id.</summary>
    public static Biome ForId(BiomeId id) => Order[(int)id];

    // ------------------------------------------------------------------
    // The five biomes.
    // ------------------------------------------------------------------

    public static readonly Biome AshFields = new Biome(
        BiomeId.AshFields, "Ash Fields", new Microsoft.Xna.Framework.Color(120, 60, 40),
        floor: new[] { Material.Stone },
        platform: new[] { Material.Stone, Material.Ember },
        accent: Material.Ember,
        integrity: 0.8f, sliding: false, regenerating: false, mutating: false,
        minEnemies: 2, maxEnemies: 4);

    public static readonly Biome FrozenHollow = new Biome(
        BiomeId.FrozenHollow, "Frozen Hollow", new Microsoft.Xna.Framework.Color(70, 110, 160),
        floor: new[] { Material.Frost, Material.Stone },
        platform: new[] { Material.Frost, Material.Stone },
        accent: Material.Frost,
        integrity: 1.05f, sliding: true, regenerating: false, mutating: false,
        minEnemies: 2, maxEnemies: 3);

    public static readonly Biome RottingGarden = new Biome(
        BiomeId.RottingGarden, "Rotting Garden", new Microsoft.Xna.Framework.Color(80, 120, 50),
        floor: new[] { Material.Toxic, Material.Stone },
        platform: new[] { Material.Toxic, Material.Stone },
        accent: Material.Toxic,
        integrity: 0.95f, sliding: false, regenerating: true, mutating: false,
        minEnemies: 2, maxEnemies: 4);

    public static readonly Biome StormFoundry = new Biome(
        BiomeId.StormFoundry, "Storm Foundry", new Microsoft.Xna.Framework.Color(110, 110, 90),
        floor: new[] { Material.Stone, Material.Voltaic },
        platform: new[] { Material.Stone, Material.Voltaic },
        accent: Material.Voltaic,
        integrity: 1.3f, sliding: false, regenerating: false, mutating: false,
        minEnemies: 3, maxEnemies: 4);

    /// <summary>
    /// The only biome with three-entry pools and the only one whose platform pool has no Stone.
    /// </summary>
    public static readonly Biome TheVoid = new Biome(
        BiomeId.TheVoid, "The Void", new Microsoft.Xna.Framework.Color(90, 50, 130),
        floor: new[] { Material.Void, Material.Stone, Material.Toxic },
        platform: new[] { Material.Void, Material.Spirit, Material.Frost },
        accent: Material.Void,
        integrity: 0.9f, sliding: false, regenerating: false, mutating: true,
        minEnemies: 3, maxEnemies: 5);

    /// <summary>
    /// Static field initializers run in textual order, so this array must stay below the five
    /// biomes; declared above them, it would capture nulls.
    /// </summary>
    private static readonly Biome[] Order =
    {
        AshFields, FrozenHollow, RottingGarden, StormFoundry, TheVoid
    };
}
