using System;

namespace Melreren.Creator.Domain;

/// <summary>
/// Base for every browser-visible Creator document. Concrete documents live in
/// their own files.
/// </summary>
public abstract class ContentDocument
{
    public Guid   Id            { get; set; } = Guid.NewGuid();
    public string Name          { get; set; } = "";
    public string Description   { get; set; } = "";
    /// <summary>
    /// New documents default to schema 3; loaded documents overwrite this with their stored value.
    /// </summary>
    public int    SchemaVersion { get; set; } = 3;

    public DateTime CreatedUtc  { get; set; } = DateTime.UtcNow;
    public DateTime ModifiedUtc { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Fixed at construction by the concrete subclass and read-only afterwards, so a document never
    /// changes kind.
    /// </summary>
    public CreatorContentType Type { get; }

    protected ContentDocument(CreatorContentType type) => Type = type;
}
