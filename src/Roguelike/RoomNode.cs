/*
 * One room in a run map, linked to the rooms that follow it by id; its setters are internal to the
 * assembly.
 */
using Melreren.World;
using Melreren.World.Gen;

namespace Melreren.Roguelike;

public class RoomNode
{
    public int Id { get; internal set; }
    public RoomType Type { get; internal set; }
    public BiomeId Biome { get; internal set; }
    public int Depth { get; internal set; }
    public RoomSize Size { get; internal set; }
    /// <summary>
    /// RunManager sets this only on a region's last room; every other room keeps -1.
    /// </summary>
    public int BossIndex { get; internal set; } = -1;

    // IDs of rooms this one leads directly to.
    public readonly List<int> Exits = new();
}
