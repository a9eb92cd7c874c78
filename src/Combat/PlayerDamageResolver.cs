/*
 * Turns a damage request into a hit result for the player from the guard snapshot and an
 * invulnerability flag, and writes nothing back. Checks run in order: immunity, then guard
 * (perfect, block or break), then full damage.
 */
using System;
using Microsoft.Xna.Framework;

namespace Melreren.Combat;

public static class PlayerDamageResolver
{
    public static PlayerHitResult Resolve(DamageRequest req, PlayerGuardSnapshot guard, bool invulnerable)
    {
        if (invulnerable)
            return new PlayerHitResult { Outcome = PlayerHitOutcome.Immune, MeterAfter = guard.Meter };

        // A guard counts only if the meter is above 0, GuardContact is not false and the attacker
        // is inside the facing arc.
        if (guard.Guarding && req.GuardContact != false && guard.Meter > 0f && InArc(req, guard.Facing))
        {
            // A PressTime of at most 0.14 is a perfect guard: no damage or knockback, and the
            // meter gains 25, capped at 100.
            if (guard.PressTime <= 0.14f)
                return new PlayerHitResult
                {
                    Outcome = PlayerHitOutcome.Perfect, DamageDealt = 0f,
                    Knockback = Vector2.Zero, MeterAfter = Math.Min(100f, guard.Meter + 25f)
                };
            // A block costs 18 meter and lets through 10% damage and 35% knockback. For example,
            // meter 40 and amount 30 give 3 damage and meter 22.
            if (guard.Meter >= 18f)
                return new PlayerHitResult
                {
                    Outcome = PlayerHitOutcome.Blocked, DamageDealt = req.Amount * .1f,
                    Knockback = req.Knockback * .35f, MeterAfter = guard.Meter - 18f
                };
            // A meter between 0 and 18 breaks the guard: full damage and knockback, and the meter
            // drops to 0.
            return new PlayerHitResult
            {
                Outcome = PlayerHitOutcome.Applied, DamageDealt = req.Amount,
                Knockback = req.Knockback, MeterAfter = 0f, GuardBroken = true
            };
        }

        return new PlayerHitResult
        {
            Outcome = PlayerHitOutcome.Applied, DamageDealt = req.Amount,
            Knockback = req.Knockback, MeterAfter = guard.Meter
        };
    }

    public static bool InArc(DamageRequest req, int facing)
    {
        var toSource = req.SourcePosition - req.TargetPosition;
        float length = toSource.Length();
        // A source on top of the target counts as in front.
        if (length < 0.001f)
            return true;
        toSource /= length;
        // cos 67.5° ≈ 0.383, so the arc is a 135° cone centred on the horizontal facing.
        return Vector2.Dot(new Vector2(facing, 0f), toSource) >= MathF.Cos(67.5f * MathF.PI / 180f);
    }
}
