namespace Melreren.Creator.Domain;

/// <summary>
/// One authored enemy instance inside an encounter — an archetype + its
/// inspector tuning + a room-space origin, never a ref to an
/// <see cref="EnemyDocument"/>/<see cref="RoomDocument"/>'s blob.
/// </summary>
public sealed class EnemyPlacement
{
    public string ArchetypeId { get; set; } = "sludge";
    public Melreren.Enemies.SludgeEnemy.SizeClass SizeClass
        { get; set; } = Melreren.Enemies.SludgeEnemy.SizeClass.Medium;
    /// <summary>
    /// Tuning defaults match a freshly constructed EnemyDocument.
    /// </summary>
    public float HpScale { get; set; } = 1f;
    public float SpeedScale { get; set; } = 1f;
    public int EssenceValue { get; set; } = 4;

    public float X { get; set; }
    public float Y { get; set; }

    /// <summary>
    /// Copies position as well as tuning; ToEnemyDocument below leaves out X and Y.
    /// </summary>
    public EnemyPlacement Clone() => new()
    {
        ArchetypeId = ArchetypeId, SizeClass = SizeClass,
        HpScale = HpScale, SpeedScale = SpeedScale, EssenceValue = EssenceValue,
        X = X, Y = Y,
    };

    /// <summary>
    /// Copies this placement's archetype and tuning into a new enemy document.
    /// </summary>
    public EnemyDocument ToEnemyDocument() => new()
    {
        ArchetypeId = ArchetypeId, SizeClass = SizeClass,
        HpScale = HpScale, SpeedScale = SpeedScale, EssenceValue = EssenceValue,
    };
}
