/*
 * Checks the roguelike run layer: the seeded node map, what each pickup kind does to the player
 * and run resources, pickup physics against a particle structure, and how a structure cell cracks
 * and then breaks. The tests build real RunManager, Reaper, Pickup and ParticleStructure objects
 * and step them with fixed 1/60 s frames where time matters.
 */
using Microsoft.Xna.Framework;
using Melreren.Player;
using Melreren.Roguelike;
using Melreren.Structures;
using Melreren.World.Gen;
using Xunit;

namespace Melreren.Tests;

public class RunTests
{
    [Fact]
    public void SeededRunEndsEachRegionInAGuardianAndTheLastInTheBoss()
    {
        // Seed 12345 must give exactly four guardian nodes: three minibosses, then the boss as the
        // highest node id.
        var run = new RunManager();
        run.NewRun(12345);
        var bosses = Enumerable.Range(0, run.NodeCount).Select(run.Node)
            .Where(n => n.Type is RoomType.Miniboss or RoomType.Boss).ToList();

        Assert.Equal(4, bosses.Count);
        Assert.All(bosses.Take(3), n => Assert.Equal(RoomType.Miniboss, n.Type));
        Assert.Equal(RoomType.Boss, bosses[3].Type);
        Assert.Equal(run.NodeCount - 1, bosses[3].Id);

        // A second manager with the same seed must produce the same sequence of room types, so the
        // map can be reproduced from its seed.
        var again = new RunManager();
        again.NewRun(12345);
        Assert.Equal(Enumerable.Range(0, run.NodeCount).Select(i => run.Node(i).Type),
                     Enumerable.Range(0, again.NodeCount).Select(i => again.Node(i).Type));
    }

    [Fact]
    public void CollectedPickupsFeedThePlayerOrTheRunAsTheirKindSays()
    {
        var player = new Reaper(Vector2.Zero, null);
        // Starting at 50 of 100 HP leaves room for healing to show.
        player.RestoreVitals(50f, 100f);
        var res = new RunResources();

        // A shard with value 3 adds 3 essence. The core is given value 0 and still adds its
        // definition's value.
        Collect(PickupType.SoulShard, 3, player, res);
        Collect(PickupType.SoulCore, 0, player, res);
        Assert.Equal(3 + PickupDefinitions.Get(PickupType.SoulCore).Value, player.Essence);

        Collect(PickupType.LifeFragment, 0, player, res);
        // From 50 HP the life fragment brings the player to 65.
        Assert.Equal(65f, player.Hp);

        Collect(PickupType.DeathMark, 2, player, res);
        var fragment = new Pickup(PickupType.MaterialFragment, Vector2.Zero, Vector2.Zero, 1);
        // Reset gives the fragment the Frost kind, so applying it counts one Frost material in the
        // run resources. The DeathMark with value 2 goes to the run, not the player.
        fragment.Reset(PickupType.MaterialFragment, Vector2.Zero, Vector2.Zero, 1, RewardZoneKind.SecretReward, -1f, MaterialFragmentKind.Frost);
        fragment.Apply(player, res);
        Assert.Equal(2, res.DeathMarks);
        Assert.Equal(1, res.MaterialCount(MaterialFragmentKind.Frost));

        Collect(PickupType.SpiritShield, 0, player, res);
        Collect(PickupType.ScytheCharge, 0, player, res);
        // Shield and scythe charge become buffs with a 25-point shield; SoulSurge was never
        // collected and stays off.
        Assert.True(player.Buffs.Has(BuffType.SpiritShield));
        Assert.Equal(25f, player.Buffs.Shield);
        Assert.True(player.Buffs.Has(BuffType.ScytheCharge));
        Assert.False(player.Buffs.Has(BuffType.SoulSurge));
    }

    private static void Collect(PickupType type, int value, Reaper player, RunResources res)
        => new Pickup(type, Vector2.Zero, Vector2.Zero, value).Apply(player, res);

    [Fact]
    public void PickupFallsOntoAStructureIsPulledInAndCollected()
    {
        // A 20 by 2 stone floor at y 200 inside a 400 by 400 room; the pickup starts above it at y
        // 100.
        var floor = new ParticleStructure(new Vector2(0, 200), 20, 2, Material.Stone, 1);
        var room = new Rectangle(0, 0, 400, 400);
        var pickup = new Pickup(PickupType.SoulShard, new Vector2(100, 100), Vector2.Zero, 1);
        var far = new Vector2(390, 20);
        // Two seconds of frames, with the player far off in the top right, let the pickup fall and
        // settle with Y between 180 and 200, still uncollected.
        for (int i = 0; i < 120; i++) pickup.Update(1 / 60f, far, 1f, new List<ParticleStructure> { floor }, room);

        Assert.InRange(pickup.Position.Y, 180f, 200f);
        Assert.False(pickup.Collected);

        // With the player 80 px to the side and 10 px up, the pickup must be pulled in within a
        // second; the loop stops once it is collected.
        var near = pickup.Position + new Vector2(80, -10);
        for (int i = 0; i < 60 && !pickup.Collected; i++) pickup.Update(1 / 60f, near, 1f, new List<ParticleStructure> { floor }, room);
        Assert.True(pickup.Collected);

        var fading = new Pickup(PickupType.LifeFragment, new Vector2(100, 100), Vector2.Zero, 0);
        // This pickup gets 0.5 in Reset. After 40 frames of 1/60 s, about 0.67 s, with the player
        // far away, it must be Expired.
        fading.Reset(PickupType.LifeFragment, new Vector2(100, 100), Vector2.Zero, 0, RewardZoneKind.MainPathReward, 0.5f, MaterialFragmentKind.Spirit);
        for (int i = 0; i < 40; i++) fading.Update(1 / 60f, far, 1f, new List<ParticleStructure>(), room);
        Assert.True(fading.Expired);
    }

    [Fact]
    public void StructureCellCracksThenBreaks()
    {
        // A single-cell stone structure; the damage circle at (6, 6) with radius 6 is aimed at
        // that cell.
        var s = new ParticleStructure(Vector2.Zero, 1, 1, Material.Stone, 1);
        int broken = 0;
        s.CellBroken += (_, _, _) => broken++;
        var centre = new Vector2(6, 6);

        // The first 60-point hit moves the cell to state 1 and it stays solid. The second moves it
        // to state 2, clears it, raises CellBroken once and leaves no solid cells.
        s.ApplyDamage(centre, 6f, 60f);
        Assert.Equal(1, s.CaptureCells().State[0]);
        Assert.True(s.IsSolidCell(0, 0));

        s.ApplyDamage(centre, 6f, 60f);
        Assert.Equal(2, s.CaptureCells().State[0]);
        Assert.False(s.IsSolidCell(0, 0));
        Assert.Equal(1, broken);
        Assert.Equal(0f, s.SolidFraction);
    }
}
