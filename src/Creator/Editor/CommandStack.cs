/*
 * Keeps undo and redo histories as two stacks and raises Changed after each call that alters them.
 * Execute runs a command, records it for undo and empties the redo stack. Undo and Redo each move
 * one command across, calling its Undo or Execute on the way.
 */
using System;
using System.Collections.Generic;

namespace Melreren.Creator.Editor;

/// <summary>
/// Undo/redo history. Each command's <see cref="IEditorCommand.Execute"/>
/// is called when it is first executed and on redo; pops and pushes are O(1).
/// </summary>
public sealed class CommandStack
{
    private readonly Stack<IEditorCommand> _undo = new();
    private readonly Stack<IEditorCommand> _redo = new();

    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;
    public int  UndoDepth => _undo.Count;
    public int  RedoDepth => _redo.Count;

    public event Action? Changed;

    public void Execute(IEditorCommand command)
    {
        // The command runs before it is pushed, so one that throws is never recorded.
        ArgumentNullException.ThrowIfNull(command);
        command.Execute();
        _undo.Push(command);
        // A new edit drops the redo branch: after undoing A and then executing B, redoing A would
        // apply it on top of B.
        _redo.Clear();
        Changed?.Invoke();
    }

    public void Undo()
    {
        if (!CanUndo) return;
        var c = _undo.Pop();
        c.Undo();
        _redo.Push(c);
        Changed?.Invoke();
    }

    public void Redo()
    {
        if (!CanRedo) return;
        var c = _redo.Pop();
        c.Execute();
        _undo.Push(c);
        Changed?.Invoke();
    }

    public void Clear()
    {
        _undo.Clear();
        _redo.Clear();
        Changed?.Invoke();
    }
}
