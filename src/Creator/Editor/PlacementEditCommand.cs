/*
 * Turns a change to an encounter's enemy placements into one undoable command built from two
 * caller-supplied lists. Execute installs a deep copy of the after list, and Undo installs a deep
 * copy of the before list.
 */
using System.Collections.Generic;
using Melreren.Creator.Domain;

namespace Melreren.Creator.Editor;

/// <summary>Snapshots an encounter document's enemy placement list for undo.</summary>
public sealed class PlacementEditCommand : IEditorCommand
{
    private readonly EncounterDocument _doc;
    private readonly List<EnemyPlacement> _before;
    private readonly List<EnemyPlacement> _after;

    public PlacementEditCommand(
        EncounterDocument doc,
        List<EnemyPlacement> before,
        List<EnemyPlacement> after)
    {
        _doc = doc;
        _before = before;
        _after = after;
    }

    public void Execute() => _doc.Placements = CloneList(_after);
    public void Undo() => _doc.Placements = CloneList(_before);

    /// <summary>
    /// Each placement is cloned, so later edits to the document's placements cannot alter either
    /// snapshot.
    /// </summary>
    private static List<EnemyPlacement> CloneList(List<EnemyPlacement> source)
    {
        var list = new List<EnemyPlacement>(source.Count);
        foreach (var p in source)
            list.Add(p.Clone());
        return list;
    }
}
