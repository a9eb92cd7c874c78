using Melreren.Enemies;

namespace Melreren.Creator.Domain;

/// <summary>
/// Enemy discriminator. Persists only one archetype's tuning knobs —
/// never an id reference back to a room/encounter.
/// </summary>
public sealed class EnemyDocument : ContentDocument
{
    /// <summary>
    /// Bounds for HpScale, SpeedScale and EssenceValue; the setters do not clamp, so values outside
    /// them can still be assigned.
    /// </summary>
    public const float MinHpScale = 0.25f;
    public const float MaxHpScale = 4f;
    public const float MinSpeedScale = 0.25f;
    public const float MaxSpeedScale = 2f;
    public const int MinEssenceValue = 1;
    public const int MaxEssenceValue = 20;

    public EnemyDocument() : base(CreatorContentType.Enemy) {}

    /// <summary>Which of <see cref="EnemyArchetypes.All"/>'s families.</summary>
    public string ArchetypeId { get; set; } = "sludge";

    /// <summary>
    /// Sludge-only size class; ignored for archetypes whose
    /// <see cref="EnemyArchetype.HasSize"/> is false.
    /// </summary>
    public SludgeEnemy.SizeClass SizeClass { get; set; } = SludgeEnemy.SizeClass.Medium;

    /// <summary>Multiplier on the archetype's base max HP (0.25–4.0).</summary>
    public float HpScale { get; set; } = 1f;

    /// <summary>Multiplier on the archetype's base movement speed (0.25–2.0).</summary>
    public float SpeedScale { get; set; } = 1f;

    /// <summary>Shader Essence granted on defeat. Reset to the archetype's
    /// <see cref="EnemyArchetype.DefaultEssence"/>; authored per document
    /// so designers tune it without touching the archetype table.</summary>
    public int EssenceValue { get; set; } = 4;

    /// <summary>
    /// Throws KeyNotFoundException for an unknown archetype id, since ResetTuning goes through
    /// Require.
    /// </summary>
    public static EnemyDocument CreateDefault(string archetypeId)
    {
        var doc = new EnemyDocument();
        ResetTuning(doc, archetypeId);
        return doc;
    }

    /// <summary>Resets exactly one document's tuning fields to defaults —
    /// other enemy documents are independent objects and unaffected.</summary>
    public static void ResetTuning(EnemyDocument doc, string archetypeId)
    {
        // Looks up the archetype first, so an unknown id throws before any field of the document
        // is changed.
        var archetype = EnemyArchetypes.Require(archetypeId);
        // Stores the table's id rather than the argument, so the two always match exactly.
        doc.ArchetypeId = archetype.Id;
        doc.SizeClass = SludgeEnemy.SizeClass.Medium;
        doc.HpScale = 1f;
        doc.SpeedScale = 1f;
        // Essence resets to the archetype's value, e.g. 3 for "spreader", instead of the
        // property's initial 4.
        doc.EssenceValue = archetype.DefaultEssence;
    }

    /// <summary>
    /// Keeps the same Id, so the copy stands for the same document.
    /// </summary>
    public EnemyDocument Clone() => new()
    {
        Id = Id, Name = Name, Description = Description, SchemaVersion = SchemaVersion,
        CreatedUtc = CreatedUtc, ModifiedUtc = ModifiedUtc,
        ArchetypeId = ArchetypeId, SizeClass = SizeClass,
        HpScale = HpScale, SpeedScale = SpeedScale, EssenceValue = EssenceValue,
    };
}
