using Microsoft.Xna.Framework;

namespace Melreren.Combat;

/// <summary>Miscellaneous gameplay specifications shared by projectiles and effect zones.</summary>
public struct ProjectileDefinition
{
    public ProjectileTargets Targets;
    public float Damage;
    public float KnockbackStrength;
    public float Speed;
    public float Radius;
    public float Lifetime;
    public float Gravity;
    public int Pierce;
    public Color Color;
    public float GlowRadius;
    public float GlowIntensity;
    public float TrailRate;
    /// <summary>
    /// Nullable, so a projectile can carry no status; the duration and tick damage belong with it.
    /// </summary>
    public StatusEffect? HitEffect;
    public float HitEffectDuration;
    public float HitEffectDamagePerTick;
}

/// <summary>State of one temporary status effect attached to an enemy.</summary>
public struct EffectInstance
{
    /// <summary>
    /// Holds no StatusEffect, so which effect it is comes from where it is stored.
    /// </summary>
    public float Timer;
    public float TickTimer;
    public float DamagePerTick;
}
