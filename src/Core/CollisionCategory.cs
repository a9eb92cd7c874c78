/*
 * Bit flags, one per collision layer, that combine into masks; All sets the twelve defined bits,
 * from bit 0 to bit 11.
 */
namespace Melreren.Core;

[System.Flags]
public enum CollisionCategory
{
    PlayerBody = 1 << 0,
    PlayerHurtbox = 1 << 1,
    FootProbes = 1 << 2,
    Guard = 1 << 3,
    PlayerAttack = 1 << 4,
    EnemyBody = 1 << 5,
    EnemyHurtbox = 1 << 6,
    EnemyAttack = 1 << 7,
    Projectile = 1 << 8,
    Terrain = 1 << 9,
    Surfaces = 1 << 10,
    OpaqueBounds = 1 << 11,
    All = (1 << 12) - 1,
}
