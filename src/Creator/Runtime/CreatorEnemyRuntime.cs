using Microsoft.Xna.Framework;
using Melreren.Creator.Domain;
using Melreren.Enemies;

namespace Melreren.Creator.Runtime;

/// <summary>
/// Turns a saved <see cref="EnemyDocument"/> into a live enemy by selecting
/// the archetype's runtime class.
/// </summary>
public static class CreatorEnemyRuntime
{
    /// <summary>
    /// Authored scales are clamped on every build, so out-of-range saved values still produce
    /// playable enemies. For example, HpScale 10 becomes 4 and EssenceValue 0 becomes 1.
    /// </summary>
    public static EnemyTuning BuildTuning(EnemyDocument doc)
        => new(
            Math.Clamp(doc.HpScale,    0.25f, 4f),
            Math.Clamp(doc.SpeedScale, 0.25f, 2f),
            Math.Clamp(doc.EssenceValue, 1, 20));

    /// <summary>
    /// Creates a live enemy. Throws <see cref="KeyNotFoundException"/> for an
    /// unknown archetype id so a stale placement reference is handled once at
    /// the encounter-resolution boundary.
    /// </summary>
    public static IEnemy Create(EnemyDocument doc, Vector2 position)
    {
        // Throws KeyNotFoundException for an unknown id before the switch is reached.
        EnemyArchetype archetype = EnemyArchetypes.Require(doc.ArchetypeId);
        EnemyTuning tuning = BuildTuning(doc);

        // A registered archetype with no case here also ends in KeyNotFoundException, so encounter
        // spawning skips it the same way as a stale id.
        return archetype.Id switch
        {
            "sludge" => new SludgeEnemy(position, doc.SizeClass, tuning: tuning),
            "shooter" => new Shooter(position, tuning),
            "spreader" => new Spreader(position, tuning),
            "bomber" => new Bomber(position, tuning),
            "mimic" => new Mimic(position, tuning),
            _ => throw new KeyNotFoundException(
                $"Unknown enemy archetype '{doc.ArchetypeId}'."),
        };
    }
}
