using System.Collections.Generic;

namespace Melreren.Creator.Domain;

/// <summary>
/// One enemy family the enemy editor can tune. Owns the base values
/// every instance starts from before its individual
/// <see cref="EnemyDocument"/>'s tuning multipliers apply on top.
/// </summary>
/// <param name="Id">Stable authored/runtime id (e.g. "sludge").</param>
/// <param name="Label">User-facing name.</param>
/// <param name="DefaultEssence">Starting Shader Essence value; the
/// per-document tuning field can move off this without changing the
/// archetype itself.</param>
/// <param name="HasSize">Whether this archetype has a meaningful
/// small/medium/large size class at all.</param>
public sealed record EnemyArchetype(
    string Id,
    string Label,
    int    DefaultEssence,
    bool   HasSize);

/// <summary>
/// The fixed roster the editor offers.
/// </summary>
public static class EnemyArchetypes
{
    /// <summary>
    /// Lookups compare Id ordinally, so ids are case-sensitive and should be unique; the first
    /// match wins.
    /// </summary>
    public static readonly IReadOnlyList<EnemyArchetype> All = new[]
    {
        new EnemyArchetype("sludge",   "Sludge",    DefaultEssence: 4, HasSize: true),
        new EnemyArchetype("shooter",  "Shooter",   DefaultEssence: 4, HasSize: false),
        new EnemyArchetype("spreader", "Spreader",  DefaultEssence: 3, HasSize: false),
        new EnemyArchetype("bomber",   "Bomber",    DefaultEssence: 3, HasSize: false),
        new EnemyArchetype("mimic",    "Mimic",     DefaultEssence: 3, HasSize: false),
    };

    /// <summary>
    /// Returns null for an unknown or null id instead of throwing; callers that need a value use
    /// Require.
    /// </summary>
    public static EnemyArchetype TryGet(string id)
    {
        foreach (var a in All)
            if (string.Equals(a.Id, id, System.StringComparison.Ordinal))
                return a;
        return null;
    }

    /// <summary>
    /// Throws KeyNotFoundException naming the id, e.g. "Unknown enemy archetype 'slime'.".
    /// </summary>
    public static EnemyArchetype Require(string id)
        => TryGet(id) ?? throw new System.Collections.Generic.KeyNotFoundException(
            $"Unknown enemy archetype '{id}'.");
}
