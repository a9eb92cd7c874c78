/*
 * Applies or reverts an enemy tuning edit by copying fields from one of two caller-supplied
 * documents onto the live document.
 */
using Melreren.Creator.Domain;

namespace Melreren.Creator.Editor;

/// <summary>Snapshots an enemy's tuning block so undo restores every field.</summary>
public sealed class EnemyEditCommand : IEditorCommand
{
    private readonly EnemyDocument _doc;
    private readonly EnemyDocument _before;
    private readonly EnemyDocument _after;

    public EnemyEditCommand(EnemyDocument doc, EnemyDocument before, EnemyDocument after)
    {
        _doc = doc;
        _before = before;
        _after = after;
    }

    public void Execute() => Copy(_after);
    public void Undo()    => Copy(_before);

    /// <summary>
    /// Only the five tuning fields move. Id, name, description and timestamps on the live document
    /// stay unchanged, whatever the snapshots hold.
    /// </summary>
    private void Copy(EnemyDocument source)
    {
        _doc.ArchetypeId    = source.ArchetypeId;
        _doc.SizeClass      = source.SizeClass;
        _doc.HpScale        = source.HpScale;
        _doc.SpeedScale     = source.SpeedScale;
        _doc.EssenceValue   = source.EssenceValue;
    }
}
