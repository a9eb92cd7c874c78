using Melreren.Creator.Domain;

namespace Melreren.Creator.Editor;

/// <summary> One authored-cell change in a RoomDocument. </summary>
/// <param name="Before">The cell's material id, null for empty.</param>
/// <param name="After">The new material id, null to clear the cell.</param>
public readonly record struct CellChange(int Column, int Row, string? Before, string? After);

/// <summary>
/// Paint strokes and flood fills on the room grid. Execute applies every
/// change's After, Undo applies every change's Before in reverse.
/// </summary>
public sealed class CellEditCommand : IEditorCommand
{
    private readonly RoomDocument _doc;
    // Private copy of the caller's changes.
    private readonly List<CellChange> _changes;

    /// <summary>
    /// The document is held by reference, so Execute and Undo edit the caller's document directly.
    /// </summary>
    public CellEditCommand(RoomDocument doc, IEnumerable<CellChange> changes)
    {
        _doc = doc;
        // Copying here means later edits to the caller's collection do not change what Execute and
        // Undo replay.
        _changes = new List<CellChange>(changes);
    }

    public int ChangeCount => _changes.Count;

    public void Execute()
    {
        foreach (var c in _changes)
            _doc.SetCell(c.Column, c.Row, c.After);
    }

    public void Undo()
    {
        // Reverse order matters when one cell appears twice: undoing backwards leaves the earliest
        // Before value as the final one.
        for (var i = _changes.Count - 1; i >= 0; i--)
        {
            var c = _changes[i];
            _doc.SetCell(c.Column, c.Row, c.Before);
        }
    }
}
