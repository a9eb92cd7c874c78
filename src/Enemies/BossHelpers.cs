using System;
using Microsoft.Xna.Framework;
using Melreren.Combat;
using Melreren.World;

namespace Melreren.Enemies;

/// <summary>Shared boss helpers: re-emergence spawn resolution and stillness tracking.</summary>
public static partial class BossHelpers
{
    /// <summary>An airborne spot in the current chamber where a boss can appear again. Tries the
    /// chamber's horizontal centre first, then random interior probes; falls back to the middle.</summary>
    public static Vector2 ReemergeSpot(GameWorld world, Random rng)
    {
        var r = world.Room;
        // A degenerate room returns a fixed offset from its corner without probing.
        if (r.Width <= 0 || r.Height <= 0) return new Vector2(r.X + 200, r.Y + 160);
        // Prefer a middle-height airborne spot; probe across the chamber until a free spot is found.
        const int tries = 28;
        for (int i = 0; i < tries; i++)
        {
            // The first probe is the horizontal centre; later probes are random.
            float fx = i == 0 ? 0.5f : (float)rng.NextDouble();
            // Keeps a 140 px margin on each side; Max(1, …) stops rooms narrower than 280 px from
            // giving a negative span.
            int px = (int)(r.X + 140f + fx * Math.Max(1f, r.Width - 280f));
            int py = (int)(r.Y + 120f + rng.Next(70));
            // The 92x100 test box extends 54 px below the spot, leaving room for the boss's body.
            if (world.RectIntersectsSolid(new Rectangle(px - 46, py - 46, 92, 100))) continue;
            return new Vector2(px, py);
        }
        // When all 28 probes hit solids, the centre is returned without any collision check.
        return new Vector2(r.X + r.Width / 2f, r.Y + 150f);
    }
}
