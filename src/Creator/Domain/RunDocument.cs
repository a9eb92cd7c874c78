using System;
using System.Collections.Generic;

namespace Melreren.Creator.Domain;

/// <summary>
/// Ordered multi-stage run carrier, so the browser, inspector, and
/// validator see an explicit authored stage order.
/// </summary>
public sealed class RunDocument : ContentDocument
{
    public RunDocument() : base(CreatorContentType.Run) {}

    /// <summary>
    /// Order is significant: it is the authored stage order. Duplicate ids are not rejected here.
    /// </summary>
    public List<Guid> StageIds { get; set; } = new();

    public static RunDocument CreateDefault() => new();

    public RunDocument Clone() => new()
    {
        Id = Id, Name = Name, Description = Description, SchemaVersion = SchemaVersion,
        CreatedUtc = CreatedUtc, ModifiedUtc = ModifiedUtc,
        StageIds = new List<Guid>(StageIds),
    };
}
