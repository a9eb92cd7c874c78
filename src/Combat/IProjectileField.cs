/*
 * Gives projectiles access to the room, solid tests, player, enemies, particles and audio. The
 * default SweepSolid builds on RectIntersectsSolid.
 */
using Microsoft.Xna.Framework;
using Melreren.Audio;
using Melreren.Enemies;
using Melreren.Particles;
using Melreren.Player;

namespace Melreren.Combat;

public interface IProjectileField
{
    Rectangle Room { get; }
    bool RectIntersectsSolid(Rectangle r);
    Melreren.Player.Reaper Player { get; }
    System.Collections.Generic.IReadOnlyList<Enemies.IEnemy> Enemies { get; }
    ParticleManager Particles { get; }
    Audio.AudioManager Audio { get; }

    /// <summary>Dense test against grid boundaries for fast energy crossing thin stone.</summary>
    bool SweepSolid(Vector2 from, Vector2 to, float radius, out float time)
    {
        // Takes about one sample per unit of distance, with at least one, so a zero-length sweep
        // still tests the start point.
        int steps = System.Math.Max(1, (int)System.MathF.Ceiling(Vector2.Distance(from, to)));
        for (int i = 0; i <= steps; ++i)
        {
            // ToRect with radius as both half sizes gives a square of side 2 × radius, truncated.
            if (RectIntersectsSolid(Core.Physics.ToRect(Vector2.Lerp(from, to, i / (float)steps), radius, radius)))
            {
                // Time is the fraction from 0 to 1 of the first touching sample. For example, a
                // sweep from (0,0) to (10,0) that first hits at sample 4 gives 0.4.
                time = i / (float)steps;
                return true;
            }
        }
        time = float.PositiveInfinity;
        return false;
    }
}
