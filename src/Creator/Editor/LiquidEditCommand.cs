using Melreren.Creator.Domain;

namespace Melreren.Creator.Editor;

/// <summary>
/// Restores a room's liquid state from before/after snapshots as a
/// single undo entry.
/// </summary>
public sealed class LiquidEditCommand : IEditorCommand
{
    private readonly RoomDocument    _doc;
    private readonly LiquidSnapshot  _before;
    private readonly LiquidSnapshot  _after;

    public LiquidEditCommand(RoomDocument doc, LiquidSnapshot before, LiquidSnapshot after)
    {
        _doc = doc;
        _before = before;
        _after = after;
    }

    /// <summary>
    /// The same snapshot objects are reused on every redo and undo; ApplyTo clones from them, so
    /// both stay unchanged.
    /// </summary>
    public void Execute() => _after.ApplyTo(_doc);
    public void Undo()    => _before.ApplyTo(_doc);
}
