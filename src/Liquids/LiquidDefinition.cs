using Microsoft.Xna.Framework;

namespace Melreren.Liquids;

/// <summary>
/// One fluid's domain meaning. Horizontal spread, flow rate and the
/// player-movement multipliers are what make the liquids FEEL different,
/// not just how they are drawn. Pure data, no game dependencies.
/// </summary>
public readonly struct LiquidDefinition
{
    /// <summary>
    /// Explicit constructor so a default-constructed definition has neutral 1x multipliers instead
    /// of zeros, which would freeze movement, jumps and dashes in that liquid.
    /// </summary>
    public LiquidDefinition()
    {
        Kind = LiquidKind.None;
        FlowRate = 0f;
        HorizontalSpread = 0f;
        Viscosity = 0f;
        DamagePerSecond = 0f;
        Visual = default;
        // Empty strings rather than null so the non-nullable string properties hold a value when
        // no initializer sets them.
        Id = "";
        Name = "";
        MoveSpeedMultiplier = 1f;
        JumpMultiplier = 1f;
        DashMultiplier = 1f;
        CurrentForceMultiplier = 1f;
    }

    public LiquidKind Kind { get; init; }
    public string Id { get; init; }
    public string Name { get; init; }
    public float FlowRate { get; init; }
    public float HorizontalSpread { get; init; }
    public float Viscosity { get; init; }
    public float DamagePerSecond { get; init; }
    public float MoveSpeedMultiplier { get; init; }
    public float JumpMultiplier { get; init; }
    public float DashMultiplier { get; init; }
    public float CurrentForceMultiplier { get; init; }

    /// <summary>Colors used when the liquid is drawn.</summary>
    public LiquidVisualProfile Visual { get; init; }
}
