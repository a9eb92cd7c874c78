/*
 * Holds the fixed liquid definitions for water, acid and sludge. Each one pairs flow, spread,
 * viscosity, damage and movement multipliers with a colour profile. All lists them in that order,
 * and every lookup scans it linearly: by id through TryGet and Require, or by kind through
 * ForKind. Require and ForKind throw KeyNotFoundException instead of returning nothing.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Melreren.Liquids;

public static class LiquidCatalog
{
    /// <summary>
    /// Baseline liquid with no viscosity or damage; movement slows to 82% while jump, dash and
    /// current force stay at full strength.
    /// </summary>
    public static readonly LiquidDefinition Water = new()
    {
        Kind = LiquidKind.Water,
        Id = "water",
        Name = "Water",
        FlowRate = 7.5f,
        HorizontalSpread = 5f,
        Viscosity = 0f,
        DamagePerSecond = 0f,
        MoveSpeedMultiplier = 0.82f,
        JumpMultiplier = 1f,
        DashMultiplier = 1f,
        CurrentForceMultiplier = 1f,
        Visual = new LiquidVisualProfile
        {
            Body    = new Color(46, 130, 220),
            Surface = new Color(150, 214, 255),
            Foam    = new Color(210, 240, 255),
            Splash  = new Color(170, 220, 255),
            Mist    = new Color(200, 235, 255),
            BodyAlpha = 0.78f
        }
    };

    /// <summary>
    /// Handles like water apart from slightly lower flow and spread, and deals 8 damage per second.
    /// </summary>
    public static readonly LiquidDefinition Acid = new()
    {
        Kind = LiquidKind.Acid,
        Id = "acid",
        Name = "Acid",
        FlowRate = 6f,
        HorizontalSpread = 4f,
        Viscosity = 0.1f,
        DamagePerSecond = 8f,
        MoveSpeedMultiplier = 0.85f,
        JumpMultiplier = 1f,
        DashMultiplier = 1f,
        CurrentForceMultiplier = 1f,
        Visual = new LiquidVisualProfile
        {
            Body    = new Color(150, 220, 40),
            Surface = new Color(210, 255, 120),
            Foam    = new Color(230, 255, 170),
            Splash  = new Color(190, 245, 90),
            Mist    = new Color(215, 250, 160),
            BodyAlpha = 0.80f
        }
    };

    /// <summary>
    /// Heaviest liquid: slowest flow and spread, highest viscosity and opacity, and every movement
    /// multiplier below one, including how hard currents push.
    /// </summary>
    public static readonly LiquidDefinition Sludge = new()
    {
        Kind = LiquidKind.Sludge,
        Id = "sludge",
        Name = "Sludge",
        FlowRate = 3f,
        HorizontalSpread = 2f,
        Viscosity = 0.45f,
        DamagePerSecond = 0f,
        MoveSpeedMultiplier = 0.55f,
        JumpMultiplier = 0.72f,
        DashMultiplier = 0.6f,
        CurrentForceMultiplier = 0.6f,
        Visual = new LiquidVisualProfile
        {
            Body    = new Color(92, 112, 48),
            Surface = new Color(150, 170, 90),
            Foam    = new Color(170, 190, 110),
            Splash  = new Color(130, 150, 70),
            Mist    = new Color(160, 180, 100),
            BodyAlpha = 0.9f
        }
    };

    /// <summary>
    /// Every lookup below searches only this list, so a definition left out of it cannot be found
    /// by id or by kind.
    /// </summary>
    public static readonly IReadOnlyList<LiquidDefinition> All = new[] { Water, Acid, Sludge };

    /// <summary>
    /// Case-sensitive ordinal match on Id, so "Water" finds nothing; a null or unknown id returns
    /// null.
    /// </summary>
    public static LiquidDefinition? TryGet(string id)
    {
        for (int i = 0; i < All.Count; i++)
            if (string.Equals(All[i].Id, id, System.StringComparison.Ordinal))
                return All[i];
        return null;
    }

    public static LiquidDefinition Require(string id)
    {
        var def = TryGet(id);
        if (def is null)
            throw new KeyNotFoundException($"Unknown liquid id '{id}'.");
        return def.Value;
    }

    public static LiquidDefinition ForKind(LiquidKind kind)
    {
        for (int i = 0; i < All.Count; i++)
            if (All[i].Kind == kind)
                return All[i];
        throw new KeyNotFoundException($"Liquid kind {kind} has no catalog entry in this build.");
    }
}
