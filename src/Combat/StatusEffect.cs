namespace Melreren.Combat;

/// <summary>Status effects and damage-over-time sources shared by enemies, projectiles, and effect zones.</summary>
public enum StatusEffect : byte
{
    /// <summary>
    /// Byte-backed, so declaration order fixes each number and there is room for at most 256
    /// values.
    /// </summary>
    Burn = 0,
    Poison,
    Frozen,   // movement only; never disables combat, invincibility, or super armor
    Shock,
    Corrupt,  // super-armored enemies may ignore it
    Surge,    // enemy signal only; the run's buff ledger owns the player's bonus
    Blessed,  // heal numbers use the run's Rest/Blessed upgrade
}
