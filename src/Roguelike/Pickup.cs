using System;
using Microsoft.Xna.Framework;

namespace Melreren.Roguelike;

public enum PickupCategory
{
    CommonResource = 0,
    Recovery,
    TemporaryBuff,
    Exploration,
    RareReward,
    Access,
    Material,
    Lore,
}

public enum PickupRarity { Common = 0, Uncommon, Rare, VeryRare }

public enum PickupType
{
    // Common — soul-shard economy, the established loot language.
    SoulMote = 0,       // Tiny Soul Shard — dim drift
    SoulShard = 1,      // Soul Shard — brewing ember
    EssenceWisp = 2,    // Essence Shard — bright violet

    // Recovery
    LifeFragment = 3,

    // Rare
    DeathMark = 4,

    // Very rare
    SoulCore = 5,       // Exceptional Soul Shard
    ReaperSigil = 6,    // Reaper glyph — a brief surge of its own

    // Material (fragment kinds live on the pickup)
    MaterialFragment = 7,

    // Lore
    MemoryFragment = 8,

    // Temporary buffs (buff kind lives on the pickup)
    SoulSurge = 9,
    SoulMagnet = 10,
    DeathWard = 11,
    SpiritShield = 12,
    ReaperHaste = 13,

    // Reaper
    ScytheCharge = 14,
}

public enum PickupVisual { Mote, Crystal, Wisp, Heart, Core, Rune, Buff }

/// <summary>
/// Numbers differ from PickupType: SoulSurge is 0 here but 9 there, so convert by name and not by
/// value.
/// </summary>
public enum BuffType
{
    SoulSurge = 0,
    SoulMagnet,
    DeathWard,
    SpiritShield,
    ReaperHaste,
    ScytheCharge,
    EssenceOverflow,
    DeathsEye,
}

/// <summary>
/// Numbers differ from Material: Ember is 0 here but 1 in Material.
/// </summary>
public enum MaterialFragmentKind
{
    Ember = 0,
    Frost,
    Toxic,
    Electric,
    Spirit,
    Void,
}
