/*
 * Describes one hit on the player as a mutable struct. Each factory sets only amount, knockback,
 * category and the two positions. ContactPosition and GuardContact stay null, and
 * TimeBeforeStepEnd stays 0.
 */
using Microsoft.Xna.Framework;

namespace Melreren.Combat;

public struct DamageRequest
{
    public float Amount;
    public Vector2 Knockback;
    public DamageCategory Category;
    /// <summary>
    /// PlayerDamageResolver.InArc compares these two positions to decide whether the guard faces
    /// the attacker.
    /// </summary>
    public Vector2 SourcePosition;
    public Vector2 TargetPosition;
    public Vector2? ContactPosition;
    public float TimeBeforeStepEnd;
    /// <summary>
    /// Null or true lets the resolver consider a guard; only false rules it out.
    /// </summary>
    public bool? GuardContact;

    public static DamageRequest Contact(float amount, Vector2 knockback, Vector2 source, Vector2 target) => new()
    {
        Amount = amount, Knockback = knockback, Category = DamageCategory.Contact,
        SourcePosition = source, TargetPosition = target
    };

    public static DamageRequest Projectile(float amount, Vector2 knockback, Vector2 source, Vector2 target) => new()
    {
        Amount = amount, Knockback = knockback, Category = DamageCategory.Projectile,
        SourcePosition = source, TargetPosition = target
    };

    public static DamageRequest Structure(float amount, Vector2 knockback, Vector2 source, Vector2 target) => new()
    {
        Amount = amount, Knockback = knockback, Category = DamageCategory.Structure,
        SourcePosition = source, TargetPosition = target
    };
}
