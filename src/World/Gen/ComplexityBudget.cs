namespace Melreren.World.Gen;

/// <summary>
/// The single room-complexity dial, INSTABILITY 1..5 (BSP_STRUCTURES.md §6): one number sets every
/// knob.
/// </summary>
public sealed class ComplexityBudget
{
    public int StructureCount { get; init; }          // §2/§6: 4 .. 12
    public float AltRouteChance { get; init; }        // §5.5 diagonal-reach window, by L
    public float SecretChance { get; init; }
    public int Hazards { get; init; }                 // cap (§6 question 2)
    public float Erosion { get; init; }               // §4.7: 0.1 + 0.1·(L-1)
    public float GapScale { get; init; }              // reach cap scale 0.6 .. 0.9

    public static ComplexityBudget For(int instability)
    {
        // Out-of-range values are clamped, so 0 acts as 1 and 9 acts as 5.
        int L = Math.Clamp(instability, 1, 5);
        return new ComplexityBudget
        {
            // Instability adds room density: 4 structures at L1 up to 12 at L5.
            StructureCount = 2 + L * 2,
            AltRouteChance = new float[] { 0f, 0.20f, 0.40f, 0.60f, 0.75f }[L - 1],
            SecretChance = new float[] { 0.15f, 0.30f, 0.40f, 0.55f, 0.70f }[L - 1],
            Hazards = L - 1,                           // 0 at L1
            Erosion = 0.1f + (L - 1) * 0.1f,
            GapScale = 0.6f + (L - 1) * 0.075f,
        };
    }
}
