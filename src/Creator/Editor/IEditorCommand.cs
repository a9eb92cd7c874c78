/*
 * An editor action contract: Execute applies a change and Undo reverses it.
 */
namespace Melreren.Creator.Editor;

public interface IEditorCommand
{
    void Execute();
    void Undo();
}
