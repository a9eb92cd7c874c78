/*
 * Builds the ordered publish plan for a run by walking its stages in order, loading each stage's
 * encounter draft and then that encounter's room draft. Sets track ids already added, so each room
 * and encounter appears once, in the order first seen. The first missing encounter or room ends
 * the walk, returning null lists and a message naming its stage.
 */
using System;
using System.Collections.Generic;
using Melreren.Creator.Domain;
using Melreren.Creator.Persistence;

namespace Melreren.Creator.Services
{
    /// <summary>Given a run draft and local drafts, resolves its full dependency graph.
    /// Returns the ORDERED publish plan: rooms first, then encounters. Ensures proper publish order.</summary>
    public static class RunDependencyResolver
    {
        public static (IReadOnlyList<Guid> RoomIds, IReadOnlyList<Guid> EncounterIds, string? Error) Resolve(
            RunDocument doc, LocalContentRepository drafts)
        {
            var roomIds = new List<Guid>();
            var seenRooms = new HashSet<Guid>();
            var encounterIds = new List<Guid>();
            var seenEncounters = new HashSet<Guid>();

            for (int i = 0; i < doc.StageIds.Count; i++)
            {
                var stageEncounterId = doc.StageIds[i];
                var enc = drafts.Load<EncounterDocument>(CreatorContentType.Encounter, stageEncounterId);
                if (enc == null)
                {
                    // Stage numbers in messages are 1-based, so index 0 is reported as Stage 1.
                    return (null, null, $"Stage {i + 1}: the referenced encounter no longer exists.");
                }

                if (seenEncounters.Add(stageEncounterId))
                    encounterIds.Add(stageEncounterId);

                var room = drafts.Load<RoomDocument>(CreatorContentType.Room, enc.RoomId);
                if (room == null)
                {
                    return (null, null, $"Stage {i + 1}: the encounter's room no longer exists.");
                }

                // The room is loaded even for a repeated encounter, but it is added only once. For
                // example, stages using encounters A, B, A, where A and B share room R, give
                // encounters A, B and rooms R.
                if (seenRooms.Add(enc.RoomId))
                    roomIds.Add(enc.RoomId);
            }

            return (roomIds, encounterIds, null);
        }
    }
}
