namespace Melreren.Combat;

public enum AttackPhase
{
    Windup = 0,
    Active,
    Recovery,
}

public enum DamageCategory
{
    /// <summary>Body contact. Never consumes guard meter.</summary>
    Contact = 0,
    /// <summary>
    /// Values follow declaration order, so reordering changes their numbers.
    /// </summary>
    Projectile,
    Structure,
}
