/*
 * Names the string action ids for liquid sources, drains and current strength, and checks whether
 * an id is one of them.
 */
namespace Melreren.Liquids;

public static class LiquidActions
{
    public const string EnableSource = "enable_liquid_source";
    public const string DisableSource = "disable_liquid_source";
    public const string EnableDrain = "enable_liquid_drain";
    public const string DisableDrain = "disable_liquid_drain";
    public const string SetCurrentStrength = "set_current_strength";

    /// <summary>
    /// String == is an ordinal comparison, and a null id matches none, so the method returns false.
    /// </summary>
    public static bool IsKnown(string actionId) =>
        actionId == EnableSource ||
        actionId == DisableSource ||
        actionId == EnableDrain ||
        actionId == DisableDrain ||
        actionId == SetCurrentStrength;
}
