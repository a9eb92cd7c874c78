using System.Text.Json;
using Microsoft.Xna.Framework;

namespace Melreren.Liquids;

/// <summary>Public contract for reusable liquid authoring. Values are enforced before rooms use this data.</summary>
public static class LiquidLimits
{
    public const int MaxRegions = 256;
    public const int MaxSources = 32;
    public const int MaxDrains = 32;
    public const int MaxCurrents = 32;
    /// <summary>Advisory only. A larger region still remains interactive while its bounded slice updates.</summary>
    public const int HeavyLiquidCellWarning = 4096;
    public const float MinEmissionRate = 0f;
    public const float MaxEmissionRate = 50f;
    /// <summary>
    /// Pressure can never be zero; the range from 0.25 to 4 spans a factor of 16.
    /// </summary>
    public const float MinPressure = 0.25f;
    public const float MaxPressure = 4f;
    public const float MaxVolumeLimit = 4096f;
    public const float MinDrainRate = 0f;
    public const float MaxDrainRate = 100f;
    public const float MinCurrentStrength = 0f;
    public const float MaxCurrentStrength = 500f;
    /// <summary>
    /// Fill is a fraction, from 0 for empty to 1 for full.
    /// </summary>
    public const float MinFill = 0f;
    public const float MaxFill = 1f;
    /// <summary>
    /// Identifiers longer than 32 characters exceed the contract.
    /// </summary>
    public const int MaxIdLength = 32;
}
