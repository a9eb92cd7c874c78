/*
 * Turns an edit of an encounter's action list into one undoable command built from caller-supplied
 * before and after lists. Execute and Undo each give the document a fresh deep copy of one list,
 * so the snapshots survive later edits and can be reapplied repeatedly.
 */
using System.Collections.Generic;
using Melreren.Creator.Domain;

namespace Melreren.Creator.Editor;

/// <summary>Snapshots an encounter document's designer action list for undo.</summary>
public sealed class EncounterActionEditCommand : IEditorCommand
{
    private readonly EncounterDocument _doc;
    private readonly List<EncounterActionData> _before;
    private readonly List<EncounterActionData> _after;

    public EncounterActionEditCommand(
        EncounterDocument doc,
        List<EncounterActionData> before,
        List<EncounterActionData> after)
    {
        _doc = doc;
        _before = before;
        _after = after;
    }

    /// <summary>
    /// This replaces the list reference, so code still holding the previous list keeps its old
    /// contents.
    /// </summary>
    public void Execute() => _doc.Actions = CloneList(_after);
    public void Undo() => _doc.Actions = CloneList(_before);

    private static List<EncounterActionData> CloneList(List<EncounterActionData> source)
    {
        var list = new List<EncounterActionData>(source.Count);
        foreach (var a in source)
            list.Add(a.Clone());
        return list;
    }
}
