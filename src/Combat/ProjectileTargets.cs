using Microsoft.Xna.Framework;

namespace Melreren.Combat;

/// <summary>Which side a projectile hurts.</summary>
[System.Flags]
public enum ProjectileTargets
{
    /// <summary>
    /// Flags: Player | Enemy (3) names both sides, and 0 names neither.
    /// </summary>
    None = 0,
    Player = 1,
    Enemy = 2,
}
