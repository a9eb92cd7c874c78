using Microsoft.Xna.Framework;

namespace Melreren.Combat;

/// <summary>
/// Tunables for the player's shield guard — 10% incoming damage, perfect-block timing,
/// stamina drain, and the front-facing arc. Values mirror guard_contract.md.
/// </summary>
public static class GuardConfig
{
    /// <summary>
    /// Blocked hits keep 10% of their damage: a 40-damage hit deals 4.
    /// </summary>
    public const float DamageMultiplier = 0.10f;
    public const float PerfectWindow = 0.14f;
    public const float MeterMax = 100f;
    public const float BreakDuration = 0.9f;
    public const float ArcDegrees = 135f;
    /// <summary>
    /// A full 100 meter lasts about 3.8 s at 26 per second and refills from empty in about 4.5 s at
    /// 22.
    /// </summary>
    public const float DrainPerSecond = 26f;
    public const float RegenPerSecond = 22f;
    /// <summary>
    /// Five hits at 18 cost 90 of the 100 meter; a sixth would need 108.
    /// </summary>
    public const float MeterCostPerHit = 18f;
    public const float PerfectRefund = 25f;
    public const float GuardMoveSpeed = 0.25f;
}

public enum PlayerHitOutcome
{
    /// <summary>Invincible, or the source is same-faction and exempt.</summary>
    Immune = 0,
    Perfect,
    Blocked,
    Applied,
}

/// <summary>Read-only snapshot of the guard for HUD and draw code.</summary>
public struct PlayerGuardSnapshot
{
    public bool Guarding;
    public float Meter;
    public int Facing;
    public float PressTime;
}

/// <summary>Result of resolving damage against the player this frame.</summary>
public struct PlayerHitResult
{
    public PlayerHitOutcome Outcome;
    public float DamageDealt;
    public Vector2 Knockback;
    public float MeterAfter;
    public bool GuardBroken;
}
