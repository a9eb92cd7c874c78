/*
 * Swaps a run's ordered stage id list between two caller-supplied versions as one undoable edit.
 */
using System;
using System.Collections.Generic;
using Melreren.Creator.Domain;

namespace Melreren.Creator.Editor;

/// <summary>
/// Replaces a run's ordered stage list as one undoable edit.
/// </summary>
public sealed class StageEditCommand : IEditorCommand
{
    private readonly RunDocument _doc;
    private readonly List<Guid> _before;
    private readonly List<Guid> _after;

    public StageEditCommand(RunDocument doc, List<Guid> before, List<Guid> after)
    {
        _doc = doc;
        _before = before;
        _after = after;
    }

    /// <summary>
    /// Guid is a value type, so copying the list fully separates it from the snapshots.
    /// </summary>
    public void Execute() => _doc.StageIds = new List<Guid>(_after);
    public void Undo()    => _doc.StageIds = new List<Guid>(_before);
}
