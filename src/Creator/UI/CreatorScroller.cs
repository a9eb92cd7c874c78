/*
 * Keeps a wheel-driven scroll offset clamped between zero and a caller-set MaxOffset.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Melreren.Input;
using Melreren.UI;

namespace Melreren.Creator.UI;

/// <summary>Wheel scrolling helper for editor rows and list panels.</summary>
public sealed class CreatorScroller
{
    public int Offset { get; private set; }
    public int MaxOffset { get; set; }
    public bool Visible => MaxOffset > 0;

    public void Update(InputManager input)
    {
        if (!Visible)
        {
            Offset = 0;
            return;
        }

        int step = 48;
        // Each wheel unit moves 48 px and positive deltas reduce the offset, so Offset 100 with
        // delta 1 becomes 52.
        Offset = System.Math.Clamp(Offset - input.MouseWheelDelta * step, 0, MaxOffset);
    }
}
