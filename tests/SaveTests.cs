/*
 * Round-trips a full run save through RunSaveStore and restores each part with the methods the
 * game world uses. It also checks that missing, corrupt and unsupported slot files read as empty.
 * xUnit makes a new instance for each test, so each test gets its own temporary root folder, which
 * Dispose deletes.
 */
using Microsoft.Xna.Framework;
using Melreren.Combat;
using Melreren.Roguelike;
using Melreren.Saves;
using Melreren.Structures;
using Xunit;

namespace Melreren.Tests;

public sealed class SaveTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "melreren-saves-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_root)) Directory.Delete(_root, true);
    }

    [Fact]
    public void SavedRunLoadsBackWithEveryPartGameWorldRestores()
    {
        // Damage at (6, 6) with 500 points breaks cell (0, 0) of the 3 by 2 frost structure while
        // cell (2, 1) stays solid; the rebuilt copy below must show the same.
        var structure = new ParticleStructure(Vector2.Zero, 3, 2, Material.Frost, 4);
        structure.ApplyDamage(new Vector2(6, 6), 6f, 500f);
        var effects = new StatusEffects();
        effects.Apply(StatusEffect.Poison, 3f, 2f);
        var buffs = new TemporaryBuffs();
        buffs.Apply(BuffType.SoulMagnet, 12f);
        var stats = new RunStats { RoomsVisited = 5, EnemiesKilled = 9, DistanceTraveled = 1234.5f, DeathCause = "fell" };

        // Fills every section of the save: run progress, stats, resources, upgrades, player vitals
        // with buffs and effects, and the room's structures, enemies and pickups.
        var saved = new RunSaveData
        {
            SavedAtUtc = DateTime.UtcNow, Seed = 77, NodeId = 4, VisitedNodes = { 0, 2, 4 },
            Stats = RunStatsData.From(stats), MatterAmount = 12.5f,
            Resources = new RunResourcesData { DeathMarks = 2, Materials = new[] { 0, 3, 0, 0, 1, 0 } },
            Upgrades = { new UpgradeStackData { Id = "harvest", Count = 2 } },
            Player = new PlayerSaveData { X = 40, Y = 600, Facing = -1, Hp = 62, MaxHp = 110, Essence = 31, Shield = 8, Buffs = buffs.Capture(), Effects = effects.Capture() },
            Room = new RoomSaveData
            {
                Structures = { structure.CaptureCells() },
                Enemies = { new EnemySaveData { Type = 7, X = 900, Y = 500, Scale = 1.2f, Parts = new[] { 10f, 0f, 35f } } },
                Pickups = { new PickupSaveData { Type = (byte)PickupType.MaterialFragment, X = 300, Y = 610, Value = 1, Material = (byte)MaterialFragmentKind.Void } },
            },
        };
        var store = new RunSaveStore(_root);
        store.Save(2, saved);
        // Load returns null for an empty slot, so the ! here relies on the slot 2 save just
        // written.
        var loaded = store.Load(2)!;

        Assert.Equal(77, loaded.Seed);
        Assert.Equal(new[] { 0, 2, 4 }, loaded.VisitedNodes);
        var restoredStats = new RunStats();
        // Stats come back into a fresh RunStats through ApplyTo rather than being read from the
        // data object.
        loaded.Stats.ApplyTo(restoredStats);
        Assert.Equal(9, restoredStats.EnemiesKilled);
        Assert.Equal("fell", restoredStats.DeathCause);
        Assert.Equal(new[] { 0, 3, 0, 0, 1, 0 }, loaded.Resources.Materials);
        Assert.Equal("harvest", loaded.Upgrades.Single().Id);
        Assert.Equal(-1, loaded.Player.Facing);
        Assert.Equal(62f, loaded.Player.Hp);

        var restoredBuffs = new TemporaryBuffs();
        // The shield value is stored apart from the buff list and is passed in alongside it.
        restoredBuffs.Restore(loaded.Player.Shield, loaded.Player.Buffs);
        Assert.True(restoredBuffs.Has(BuffType.SoulMagnet));
        var restoredEffects = new StatusEffects();
        restoredEffects.Restore(loaded.Player.Effects);
        Assert.True(restoredEffects.Has(StatusEffect.Poison));

        // A structure built with the same constructor arguments takes the saved cell states
        // through ApplyCells.
        var rebuilt = new ParticleStructure(Vector2.Zero, 3, 2, Material.Frost, 4);
        rebuilt.ApplyCells(loaded.Room.Structures[0]);
        Assert.False(rebuilt.IsSolidCell(0, 0));
        Assert.True(rebuilt.IsSolidCell(2, 1));
        Assert.Equal(new[] { 10f, 0f, 35f }, loaded.Room.Enemies[0].Parts);
        Assert.Equal((byte)MaterialFragmentKind.Void, loaded.Room.Pickups[0].Material);

        // The slot's metadata, formatted for display, must begin with "Room 3".
        Assert.StartsWith("Room 3", RunSaveStore.FormatMeta(store.GetMeta(2)!));
    }

    [Fact]
    public void EmptyAndCorruptSlotsReadAsEmpty()
    {
        var store = new RunSaveStore(_root);
        // A slot that was never written gives no data and no metadata, and AnySave is false.
        Assert.Null(store.Load(1));
        Assert.Null(store.GetMeta(1));
        Assert.False(store.AnySave);

        // The folder is created by hand so that garbage can be written at a slot path before any
        // save exists.
        Directory.CreateDirectory(_root);
        // Unparseable JSON loads as null and doesn't count toward AnySave.
        File.WriteAllText(store.SlotPath(3), "{ not json");
        Assert.Null(store.Load(3));
        Assert.False(store.AnySave);

        // Valid JSON whose schemaVersion is 99 is rejected as well.
        File.WriteAllText(store.SlotPath(1), "{\"schemaVersion\": 99}");
        Assert.Null(store.Load(1));

        // A real save over the corrupt slot 3 replaces it and makes AnySave true.
        store.Save(3, new RunSaveData { Seed = 5 });
        Assert.True(store.AnySave);
        Assert.Equal(5, store.Load(3)!.Seed);
    }
}
