using Microsoft.Xna.Framework;
using Melreren.Creator.Domain;

namespace Melreren.Creator.Runtime;

/// <summary>
/// Turns a playable <see cref="RunDocument"/> — an ordered chain of
/// encounters — into its resolved stages, in stage order.
/// </summary>
public static class CreatorRunRuntime
{
    /// <summary>
    /// Resolves every stage in order. Returns an error message (and null)
    /// for an empty run or a referenced encounter or room that no longer
    /// exists.
    /// </summary>
    public static (IReadOnlyList<Stage>? Stages, string? Error) Resolve(
        RunDocument doc,
        Func<Guid, EncounterDocument?> loadEncounter,
        Func<Guid, RoomDocument?> loadRoom)
    {
        // An empty run returns an error, so callers never receive an empty stage list.
        if (doc.StageIds.Count == 0)
        {
            return (null, "This run has no stages yet.");
        }

        var stages = new List<Stage>(doc.StageIds.Count);

        // Stops at the first unresolved stage, and the message gives its 1-based position.
        foreach (Guid encounterId in doc.StageIds)
        {
            EncounterDocument? encounter = loadEncounter(encounterId);

            if (encounter is null)
            {
                return (null,
                    $"Stage {stages.Count + 1}: the referenced encounter no longer exists.");
            }

            RoomDocument? room = loadRoom(encounter.RoomId);

            if (room is null)
            {
                return (null,
                    $"Stage {stages.Count + 1}: the encounter's room no longer exists.");
            }

            // Placements are shared with the encounter, not copied.
            stages.Add(new Stage(room, encounter.Placements));
        }

        return (stages, null);
    }

    /// <summary>One playable stage: a resolved room and its enemy placements.</summary>
    public sealed record Stage(
        RoomDocument Room,
        IReadOnlyList<EnemyPlacement> Placements);
}
