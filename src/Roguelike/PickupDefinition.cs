/*
 * A fixed, shared table of pickup settings (category, rarity, value, magnet radius, radius, tint,
 * visual style, audio event name, optional duration and stack cap), looked up by pickup type. Get
 * turns the type's enum value straight into an array index, so the table's order is what ties each
 * entry to its type.
 */
using Microsoft.Xna.Framework;

namespace Melreren.Roguelike;

public sealed record PickupDefinition(
    PickupType Type, PickupCategory Category, PickupRarity Rarity, int Value,
    float MagnetRadius, float Radius, Color Tint, PickupVisual Visual,
    string AudioEvent, float Duration = 0f, int MaxStack = 1)
{
    /// <summary>
    /// Id is the enum member's name, e.g. "SoulMote" for PickupType.SoulMote, so renaming an enum
    /// member changes the id.
    /// </summary>
    public string Id => Type.ToString();
}

public static class PickupDefinitions
{
    /// <summary>
    /// Entry order must follow PickupType's numeric values, one entry each, and Color(r, g, b)
    /// leaves alpha at full. Only the first three entries have a nonzero magnet radius, only
    /// TemporaryBuff entries pass a Duration, and none passes MaxStack, so every entry keeps a
    /// stack cap of 1.
    /// </summary>
    static readonly PickupDefinition[] Definitions =
    {
        new(PickupType.SoulMote, PickupCategory.CommonResource, PickupRarity.Common, 1, 135, 3, new(185,190,255), PickupVisual.Mote, "soul_mote_pickup"),
        new(PickupType.SoulShard, PickupCategory.CommonResource, PickupRarity.Common, 1, 125, 5, new(180,235,255), PickupVisual.Crystal, "soul_shard_pickup"),
        new(PickupType.EssenceWisp, PickupCategory.Recovery, PickupRarity.Common, 1, 170, 4, new(175,125,255), PickupVisual.Wisp, "essence_pickup"),
        new(PickupType.LifeFragment, PickupCategory.Recovery, PickupRarity.Uncommon, 15, 0, 6, new(235,65,105), PickupVisual.Heart, "health_pickup"),
        new(PickupType.DeathMark, PickupCategory.Exploration, PickupRarity.Uncommon, 1, 0, 7, new(160,125,215), PickupVisual.Rune, "rare_pickup"),
        new(PickupType.SoulCore, PickupCategory.RareReward, PickupRarity.Rare, 4, 0, 10, new(210,225,255), PickupVisual.Core, "soul_core_pickup"),
        new(PickupType.ReaperSigil, PickupCategory.Access, PickupRarity.Rare, 1, 0, 8, new(220,190,255), PickupVisual.Rune, "sigil_pickup"),
        new(PickupType.MaterialFragment, PickupCategory.Material, PickupRarity.Rare, 1, 0, 6, new(120,225,205), PickupVisual.Crystal, "rare_pickup"),
        new(PickupType.MemoryFragment, PickupCategory.Lore, PickupRarity.VeryRare, 1, 0, 8, new(255,220,155), PickupVisual.Rune, "secret_reward_pickup"),
        new(PickupType.SoulSurge, PickupCategory.TemporaryBuff, PickupRarity.Uncommon, 1, 0, 7, new(215,115,255), PickupVisual.Buff, "buff_pickup", 25),
        new(PickupType.SoulMagnet, PickupCategory.TemporaryBuff, PickupRarity.Uncommon, 1, 0, 7, new(125,200,255), PickupVisual.Buff, "buff_pickup", 25),
        new(PickupType.DeathWard, PickupCategory.TemporaryBuff, PickupRarity.Rare, 1, 0, 8, new(240,215,170), PickupVisual.Buff, "buff_pickup", 45),
        new(PickupType.SpiritShield, PickupCategory.TemporaryBuff, PickupRarity.Uncommon, 25, 0, 7, new(110,235,215), PickupVisual.Buff, "buff_pickup", 30),
        new(PickupType.ReaperHaste, PickupCategory.TemporaryBuff, PickupRarity.Uncommon, 1, 0, 7, new(150,240,255), PickupVisual.Buff, "buff_pickup", 20),
        new(PickupType.ScytheCharge, PickupCategory.TemporaryBuff, PickupRarity.Rare, 1, 0, 8, new(255,170,225), PickupVisual.Buff, "buff_pickup", 40)
    };

    /// <summary>
    /// A type whose value is outside 0 to 14 throws IndexOutOfRangeException.
    /// </summary>
    public static PickupDefinition Get(PickupType type) => Definitions[(int)type];
}
