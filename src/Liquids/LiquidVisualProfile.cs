/*
 * Immutable set of colours and body opacity used to draw one liquid.
 */
using Microsoft.Xna.Framework;

namespace Melreren.Liquids;

/// <summary>Palette for one liquid.</summary>
public readonly struct LiquidVisualProfile
{
    /// <summary>
    /// The explicit constructor lets BodyAlpha default to 0.78 under new;
    /// default(LiquidVisualProfile) still gives 0.
    /// </summary>
    public LiquidVisualProfile()
    {
    }

    public Color Body { get; init; }
    public Color Surface { get; init; }
    public Color Foam { get; init; }
    public Color Splash { get; init; }
    public Color Mist { get; init; }
    public float BodyAlpha { get; init; } = 0.78f;
}
