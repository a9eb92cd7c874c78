using System;

namespace Melreren.Creator.Domain;

/// <summary>
/// Lightweight browser projection of an on-disk content document.
/// </summary>
public sealed record ContentSummary(
    Guid            Id,
    CreatorContentType Type,
    string          Name,
    int             SchemaVersion,
    DateTime        ModifiedUtc);
