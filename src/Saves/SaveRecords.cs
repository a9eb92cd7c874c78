/*
 * Plain data records that hold a saved run: the player, the current room's structures, enemies and
 * pickups, the run's stats and its resource counters. Every field is a settable property with a
 * default, so an object built empty already holds usable values. Kinds and types are kept as bytes
 * or ints, and their meaning belongs to the code that writes and reads them. RunStatsData is the
 * only type here with methods: From copies each RunStats field into a new record, and ApplyTo
 * writes them back, so the two must name the same fields.
 */
using System.Collections.Generic;
using Melreren.Roguelike;

namespace Melreren.Saves;

/// <summary>One active status effect; Type is the StatusEffect value as a byte.</summary>
public sealed class StatusEffectSaveData
{
    /// <summary>
    /// Kept as a byte, so the enum it comes from needs values below 256 that stay the same between
    /// saving and loading.
    /// </summary>
    public byte Type { get; set; }
    public float Timer { get; set; }
    public float TickTimer { get; set; }
    public float DamagePerTick { get; set; }
}

/// <summary>One active temporary buff; Type is the buff's slot index.</summary>
public sealed class BuffSaveData
{
    public byte Type { get; set; }
    public float Remaining { get; set; }
}

/// <summary>Every field of <see cref="RunStats"/>, as settable properties so it serializes.</summary>
public sealed class RunStatsData
{
    public float TimeSurvived { get; set; }
    public int RoomsVisited { get; set; }
    public int EnemiesKilled { get; set; }
    public int OrbsCollected { get; set; }
    public int UpgradesTaken { get; set; }
    public int MaxDepth { get; set; }
    public float DamageDealt { get; set; }
    public int ParticlesDestroyed { get; set; }
    public float DistanceTraveled { get; set; }
    public float DamageTaken { get; set; }
    public int PlatformsDestroyed { get; set; }
    public int EliteEnemiesKilled { get; set; }
    public int BossesKilled { get; set; }
    public int SecretsFound { get; set; }
    /// <summary>
    /// Starts as an empty string rather than null, so a record built without a cause still holds a
    /// non-null value.
    /// </summary>
    public string DeathCause { get; set; } = "";

    public static RunStatsData From(RunStats s) => new()
    {
        TimeSurvived = s.TimeSurvived, RoomsVisited = s.RoomsVisited, EnemiesKilled = s.EnemiesKilled,
        OrbsCollected = s.OrbsCollected, UpgradesTaken = s.UpgradesTaken, MaxDepth = s.MaxDepth,
        DamageDealt = s.DamageDealt, ParticlesDestroyed = s.ParticlesDestroyed,
        DistanceTraveled = s.DistanceTraveled, DamageTaken = s.DamageTaken,
        PlatformsDestroyed = s.PlatformsDestroyed, EliteEnemiesKilled = s.EliteEnemiesKilled,
        BossesKilled = s.BossesKilled, SecretsFound = s.SecretsFound, DeathCause = s.DeathCause,
    };

    /// <summary>
    /// Overwrites each field of s in place rather than building a new RunStats, so any other holder
    /// of s sees the loaded values.
    /// </summary>
    public void ApplyTo(RunStats s)
    {
        s.TimeSurvived = TimeSurvived; s.RoomsVisited = RoomsVisited; s.EnemiesKilled = EnemiesKilled;
        s.OrbsCollected = OrbsCollected; s.UpgradesTaken = UpgradesTaken; s.MaxDepth = MaxDepth;
        s.DamageDealt = DamageDealt; s.ParticlesDestroyed = ParticlesDestroyed;
        s.DistanceTraveled = DistanceTraveled; s.DamageTaken = DamageTaken;
        s.PlatformsDestroyed = PlatformsDestroyed; s.EliteEnemiesKilled = EliteEnemiesKilled;
        // A null cause, which deserialized data can still hold despite the initializer, is stored
        // as an empty string.
        s.BossesKilled = BossesKilled; s.SecretsFound = SecretsFound; s.DeathCause = DeathCause ?? "";
    }
}

/// <summary>The run's resource counters; Materials holds one count per fragment kind.</summary>
public sealed class RunResourcesData
{
    public int DeathMarks { get; set; }
    public int ReaperSigils { get; set; }
    public int MemoryFragments { get; set; }
    /// <summary>
    /// Six zeroed slots by default; an array assigned from outside replaces it with whatever length
    /// it has.
    /// </summary>
    public int[] Materials { get; set; } = new int[6];
}

/// <summary>How many times one upgrade was taken.</summary>
public sealed class UpgradeStackData
{
    public string Id { get; set; } = "";
    public int Count { get; set; }
}

public sealed class PlayerSaveData
{
    public float X { get; set; }
    public float Y { get; set; }
    /// <summary>
    /// Facing and the multipliers below start at 1, not 0, so a record built empty describes a
    /// neutral player rather than one with zeroed damage and cooldown scales.
    /// </summary>
    public int Facing { get; set; } = 1;
    public float Hp { get; set; }
    public float MaxHp { get; set; }
    public int Essence { get; set; }
    public float BaseDamage { get; set; } = 1f;
    public float StructureDamageMultiplier { get; set; } = 1f;
    public float DashCooldownScale { get; set; } = 1f;
    public float ContactDamageScale { get; set; } = 1f;
    public float Shield { get; set; }
    public List<BuffSaveData> Buffs { get; set; } = new();
    public List<StatusEffectSaveData> Effects { get; set; } = new();
}

/// <summary>The current room's changes over what its seed rebuilds.</summary>
public sealed class RoomSaveData
{
    /// <summary>
    /// Rooms with no changes can leave all three lists empty; the rest of the room comes from its
    /// seed.
    /// </summary>
    public List<StructureCellData> Structures { get; set; } = new();
    public List<EnemySaveData> Enemies { get; set; } = new();
    public List<PickupSaveData> Pickups { get; set; } = new();
}

/// <summary>Per-cell arrays of one structure, laid out as ParticleStructure.CaptureCells writes them.</summary>
public sealed class StructureCellData
{
    public int Columns { get; set; }
    public int Rows { get; set; }
    public byte[] State { get; set; } = [];
    public byte[] Integrity { get; set; } = [];
    public byte[] Material { get; set; } = [];
    public byte[] Tint { get; set; } = [];
}

/// <summary>A surviving enemy; Type is the number GameWorld's CaptureEnemy and SpawnEnemy agree on.</summary>
public sealed class EnemySaveData
{
    public int Type { get; set; }
    public float X { get; set; }
    public float Y { get; set; }
    public float Hp { get; set; }
    public byte SizeClass { get; set; }
    public float Scale { get; set; } = 1f;
    /// <summary>
    /// Null when no part values are kept; Scale defaults to 1 for the same reason as the player's
    /// multipliers.
    /// </summary>
    public float[]? Parts { get; set; }
    public List<StatusEffectSaveData> Effects { get; set; } = new();
}

public sealed class PickupSaveData
{
    public byte Type { get; set; }
    public float X { get; set; }
    public float Y { get; set; }
    public int Value { get; set; }
    public byte Zone { get; set; }
    public byte Material { get; set; }
}
