using Melreren.Creator.Domain;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Melreren.Creator.Domain;

/// <summary>
/// Encounter discriminator. Persists enemy placements and designer
/// actions for one room.
/// </summary>
public sealed class EncounterDocument : ContentDocument
{
    public EncounterDocument() : base(CreatorContentType.Encounter) {}

    /// <summary>
    /// The room this encounter lays out enemies into. Encounter bytes
    /// never embed room bytes; only this id links them.
    /// </summary>
    public Guid RoomId { get; set; }

    public List<EnemyPlacement> Placements { get; set; } = new();

    /// <summary>
    /// Designer-authored level-flow actions, persisted verbatim.
    /// </summary>
    public List<EncounterActionData> Actions { get; set; } = new();

    /// <summary>
    /// Placements and Actions start empty; only the room link is set.
    /// </summary>
    public static EncounterDocument CreateDefault(Guid roomId)
        => new() { RoomId = roomId };

    /// <summary>
    /// Keeps the same Id, so the clone refers to the same content document rather than a new one.
    /// </summary>
    public EncounterDocument Clone() => new()
    {
        Id = Id, Name = Name, Description = Description, SchemaVersion = SchemaVersion,
        CreatedUtc = CreatedUtc, ModifiedUtc = ModifiedUtc, RoomId = RoomId,
        Placements = Placements.Select(p => p.Clone()).ToList(),
        Actions = Actions.Select(a => a.Clone()).ToList(),
    };
}
