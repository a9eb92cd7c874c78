using System;

namespace Melreren.Particles;

/// <summary>Stored matter. Absorbed matter accumulates here (with
/// efficiency applied) up to capacity; consumers extract.</summary>
public sealed class MatterStore
{
    /// <summary>
    /// Capacity starts here and is never changed by the code shown.
    /// </summary>
    public const int BaseCapacity = 100;

    public float Amount { get; private set; }
    public float PullRadiusScale { get; internal set; } = 1f;
    public float PullSpeedScale  { get; internal set; } = 1f;
    public float Efficiency      { get; internal set; } = 1f;   // efficiency multiplier on intake

    public int Capacity { get; private set; } = BaseCapacity;
    /// <summary>
    /// The 0.001 slack lets float sums that land just under capacity still count as full.
    /// </summary>
    public bool Full => Amount >= Capacity - 0.001f;

    // Adds absorbed matter, applying efficiency and capping at capacity.
    // Returns the net amount actually gained.
    public float Add(float amount)
    {
        // Zero or negative intake is ignored rather than draining the store.
        if (amount <= 0) return 0;
        float before = Amount;
        // Efficiency scales intake before the cap; with efficiency 0.5, adding 10 at 95 of 100
        // gains 5.
        Amount = Math.Min(Capacity, Amount + amount * Efficiency);
        return Amount - before;
    }

    // Deducts `cost` if it can be afforded; returns false otherwise.
    public bool Consume(float cost)
    {
        // A zero or negative cost always succeeds and leaves the amount unchanged.
        if (cost <= 0) return true;
        // Same 0.001 tolerance as Full, so a cost equal to the stored amount after rounding still
        // succeeds; the amount may then dip slightly below zero.
        if (Amount < cost - 0.001f) return false;
        Amount -= cost;
        return true;
    }

    public void Clear() => Amount = 0;
    public void SetAmount(float amount) => Amount = Math.Clamp(amount, 0, Capacity);
}
