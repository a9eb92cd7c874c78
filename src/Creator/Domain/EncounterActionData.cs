/*
 * Stores one timed encounter action as four settable values plus a method that copies them.
 */
namespace Melreren.Creator.Domain;

/// <summary>One designer-authored timed action inside an encounter.</summary>
public sealed class EncounterActionData
{
    public float Time { get; set; }
    public string ActionId { get; set; } = "";
    public string TargetId { get; set; } = "";
    public float Value { get; set; }

    /// <summary>
    /// Copies each field; strings are immutable, so the copy shares nothing mutable with this
    /// action.
    /// </summary>
    public EncounterActionData Clone() => new()
    {
        Time = Time, ActionId = ActionId, TargetId = TargetId, Value = Value,
    };
}
