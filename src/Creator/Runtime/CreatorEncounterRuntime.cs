using Microsoft.Xna.Framework;
using Melreren.Creator.Domain;
using Melreren.Enemies;

namespace Melreren.Creator.Runtime;

/// <summary>
/// Spawns a placement list through the same <see cref="CreatorEnemyRuntime"/>
/// path the preview harness uses, so a playable encounter cannot behave
/// differently from the one the creator previewed.
/// </summary>
public static class CreatorEncounterRuntime
{
    /// <summary>
    /// Creates every placement via <paramref name="add"/>. Returns how many
    /// were created; unknown archetypes are skipped rather than thrown, so
    /// one stale reference cannot break the whole encounter.
    /// </summary>
    public static int SpawnPlacements(
        IReadOnlyList<EnemyPlacement> placements,
        Action<IEnemy> add)
    {
        // Counts only successful creations, so the result can be lower than placements.Count.
        int spawned = 0;

        foreach (EnemyPlacement placement in placements)
        {
            try
            {
                // Exceptions other than KeyNotFoundException, including any thrown by add, still
                // propagate and abort the rest of the loop.
                add(CreatorEnemyRuntime.Create(
                    placement.ToEnemyDocument(), new Vector2(placement.X, placement.Y)));
                spawned++;
            }
            catch (KeyNotFoundException)
            {
                // Stale enemy reference: skip this placement.
            }
        }

        return spawned;
    }
}
