/*
 * Builds and holds the room graph for one run, along with the run's status, stats and resources.
 * NewRun grows four regions of layered rooms from a seed. It then assigns sizes, depths and exits,
 * so every room in a layer links to every room in the next. NewLinearRun builds a plain chain
 * instead. Both reset stats and resources and clear the old map first, and node ids equal list
 * indices, which Node relies on.
 */
using System.Text;
using Melreren.World;
using Melreren.World.Gen;

namespace Melreren.Roguelike;

public class RunManager
{
    readonly List<RoomNode> _nodes = new();

    public long Seed { get; private set; }
    public string SeedCode => ToSeedCode(Seed);
    public int NodeCount => _nodes.Count;
    public int StartNodeId => 0;
    public RunStatus Status { get; private set; }
    public RunStats Stats { get; } = new();
    public RunResources Resources { get; } = new();

    /// <summary>
    /// Only a non-empty cause replaces DeathCause, so a bare call keeps any earlier cause; cause
    /// must not be null.
    /// </summary>
    public void MarkDead(string cause = "") { Status = RunStatus.Dead; if (cause.Length > 0) Stats.DeathCause = cause; }
    public void MarkComplete() => Status = RunStatus.Complete;
    public void MarkAbandoned() => Status = RunStatus.Abandoned;
    public static long NewSeed() => Random.Shared.NextInt64();
    public RoomNode Node(int id) => _nodes[id];
    /// <summary>
    /// Depth 0 to 3 gives 1, each further four layers add one, capped at 5; e.g. depth 9 gives 1 +
    /// 2 = 3.
    /// </summary>
    public static int InstabilityForDepth(int depth) => Math.Min(5, 1 + depth / 4);

    public void NewRun(long seed)
    {
        Seed = seed;
        Status = RunStatus.Active;
        Stats.Reset();
        Resources.Reset();
        _nodes.Clear();

        // XOR of the seed's two halves fits it into System.Random's 32-bit seed, so the same seed
        // rebuilds the same map.
        var rng = new Random(unchecked((int)(seed ^ (seed >> 32))));
        BiomeId[] biomes = { BiomeId.AshFields, BiomeId.FrozenHollow, BiomeId.RottingGarden, BiomeId.StormFoundry };

        var layers = new List<List<RoomNode>>();
        int nextId = 0;

        for (int b = 0; b < biomes.Length; b++)
        {
            int rooms = 6 + rng.Next(3);
            for (int i = 0; i < rooms; i++)
            {
                bool isLast = i == rooms - 1;
                RoomType type;
                // Only the fourth region ends in Boss; earlier regions get Miniboss with
                // BossIndex equal to the region index, and the final boss picks index 0 to 2.
                if (isLast)      type = b == biomes.Length - 1 ? RoomType.Boss : RoomType.Miniboss;
                else if (i % 3 == 2) type = RoomType.Sanctum;
                else             type = PickType(rng);

                var node = AddNode(nextId++, type, biomes[b]);
                if (isLast) node.BossIndex = b == biomes.Length - 1 ? rng.Next(3) : b;

                var layer = new List<RoomNode> { node };
                // Gives 30% of ordinary layers a second room; last and Sanctum layers stay single.
                if (!isLast && type != RoomType.Sanctum && rng.NextDouble() < 0.3f)
                    layer.Add(AddNode(nextId++, PickType(rng), biomes[b]));
                layers.Add(layer);
            }
        }

        for (int l = 0; l < layers.Count; l++)
        {
            // Sizes go layer by layer, so the previous layer's sizes are already set; the first
            // layer and every Sanctum are Small.
            bool precededByLarge = l > 0 && layers[l - 1].Any(n => n.Size == RoomSize.Large);
            foreach (var n in layers[l])
                n.Size = (l == 0 || n.Type == RoomType.Sanctum) ? RoomSize.Small : RoomSizes.Pick(rng, precededByLarge);
        }

        // Depth is the layer index across all regions, and the final layer gets no exits.
        for (int l = 0; l < layers.Count; l++)
            foreach (var n in layers[l])
            {
                n.Depth = l;
                if (l + 1 < layers.Count)
                    foreach (var t in layers[l + 1])
                        n.Exits.Add(t.Id);
            }
    }

    /// <summary>
    /// Builds a chain of Combat rooms ending in Boss, with a fresh random seed; a stageCount
    /// of zero leaves the map empty.
    /// </summary>
    public void NewLinearRun(int stageCount)
    {
        Seed = NewSeed();
        Status = RunStatus.Active;
        Stats.Reset();
        Resources.Reset();
        _nodes.Clear();
        for (int i = 0; i < stageCount; i++)
        {
            var type = i == stageCount - 1 ? RoomType.Boss : RoomType.Combat;
            var node = AddNode(i, type, BiomeId.AshFields);
            node.Depth = i;
            if (i + 1 < stageCount) node.Exits.Add(i + 1);
        }
    }

    RoomNode AddNode(int id, RoomType type, BiomeId biome)
    {
        var n = new RoomNode { Id = id, Type = type, Biome = biome };
        _nodes.Add(n);
        return n;
    }

    static RoomType PickType(Random rng)
    {
        double r = rng.NextDouble();
        if (r < 0.16f) return RoomType.Treasure;
        if (r < 0.32f) return RoomType.Challenge;
        return RoomType.Combat;
    }

    public int SeedForNode(int nodeId)
    {
        unchecked
        {
            // Shifts and a multiply scatter nearby node ids into unrelated values, kept to the low
            // 32 bits; the same Seed and id always give the same result.
            long h = Seed + nodeId * 1000003L;
            h = (h ^ (h >> 30)) * unchecked((long)0xbf58476d1ce4e5b9);
            h = h ^ (h >> 27);
            h = h ^ (h >> 31);
            return (int)h;
        }
    }

    public static string ToSeedCode(long seed)
    {
        // Writes the seed as unsigned base 36, most significant digit first. Thirteen digits fit
        // any 64-bit value, negative seeds give long codes, and the do-while yields "0" for 0; 37
        // gives "11".
        StringBuilder sb = new StringBuilder(13);
        ulong v = (ulong)seed;
        do
        {
            sb.Insert(0, "0123456789abcdefghijklmnopqrstuvwxyz"[(int)(v % 36)]);
            v /= 36;
        } while (v > 0);
        return sb.ToString();
    }

}
