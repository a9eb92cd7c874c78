/*
 * Holds the mutable settings for one liquid emitter at a grid cell. By default it is a water
 * source emitting at rate 2 and pressure 1, running without limit and starting enabled.
 */
namespace Melreren.Liquids;

public sealed class LiquidSourceData
{
    public string Id { get; set; } = "";
    public string LiquidId { get; set; } = "water";
    public int CellX { get; set; }
    public int CellY { get; set; }
    public float DirectionX { get; set; }
    public float DirectionY { get; set; }
    public float EmissionRate { get; set; } = 2f;
    public float Pressure { get; set; } = 1f;
    public bool Infinite { get; set; } = true;
    public bool RequiresPoolBelow { get; set; }
    public bool StartEnabled { get; set; } = true;
    public float MaxVolume { get; set; }
    public string? TriggerId { get; set; }

    /// <summary>
    /// Copies every property. All of them are value types or strings, so editing the copy never
    /// changes the original. Any new property must be added here too.
    /// </summary>
    public LiquidSourceData Clone() => new()
    {
        Id = Id,
        LiquidId = LiquidId,
        CellX = CellX,
        CellY = CellY,
        DirectionX = DirectionX,
        DirectionY = DirectionY,
        EmissionRate = EmissionRate,
        Pressure = Pressure,
        Infinite = Infinite,
        RequiresPoolBelow = RequiresPoolBelow,
        MaxVolume = MaxVolume,
        StartEnabled = StartEnabled,
        TriggerId = TriggerId
    };
}
