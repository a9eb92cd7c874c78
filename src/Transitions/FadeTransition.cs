/*
 * A timed fade-out, swap and fade-in driven purely by accumulated time. While ShouldSwap is false
 * the overlay alpha rises from 0 to 1 over FadeOut. The owner then swaps screens and sets Swapped,
 * after which the alpha falls back to 0 over FadeIn until Done.
 */
using System;

namespace Melreren.Transitions;

public class FadeTransition
{
    public readonly float FadeOut;
    public readonly float FadeIn;
    public float Elapsed { get; private set; }
    public bool Swapped { get; internal set; }
    public FadeTransition(float fadeOut = 0.35f, float fadeIn = 0.35f) { FadeOut = fadeOut; FadeIn = fadeIn; }
    public void Update(float dt) => Elapsed += dt;     // screens are static while faded
    public bool ShouldSwap => !Swapped && Elapsed >= FadeOut;
    public float PhaseProgress => Swapped ? Math.Clamp((Elapsed - FadeOut) / FadeIn, 0, 1)
                                          : Math.Clamp(Elapsed / FadeOut, 0, 1);
    public bool Done => Swapped && Elapsed >= FadeOut + FadeIn;
    /// <summary>
    /// Elapsed keeps counting while the overlay is fully opaque. If Swapped is set late, the
    /// fade-in therefore starts part-way. With the 0.35 s defaults, Elapsed 0.525 after the swap
    /// gives 1 - (0.175/0.35) = 0.5.
    /// </summary>
    public float OverlayAlpha => Swapped ? 1 - Math.Clamp((Elapsed - FadeOut) / FadeIn, 0, 1)
                                         : Math.Clamp(Elapsed / FadeOut, 0, 1);
}
