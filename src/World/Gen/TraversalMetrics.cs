namespace Melreren.World.Gen;

/// <summary>
/// The traversal cost model (BSP_STRUCTURES.md §5.4): the body's movement constants and its jump,
/// drop and dash reach, integrated at a fixed 240 Hz step. Every placement reads these windows.
/// </summary>
public static class TraversalMetrics
{
    // Player movement constants (px, px/s, px/s², s).
    public const float Gravity = 2050f;
    public const float RunSpeed = 330f;
    public const float JumpVelocity = 770f;
    public const float DoubleJumpVelocity = 720f;
    public const float DashSpeed = 1100f;
    public const float DashDecel = 3200f;
    public const float DashDuration = 0.30f;
    public const float MaxFallSpeed = 1300f;
    public const float BodyWidth = 39f;
    public const float BodyHeight = 36f;

    /// <summary>§5.7 margins: a jump/drop reads as possible only inside 85%/92% of its limit.</summary>
    public const float HorizontalSafety = 0.85f;
    public const float VerticalSafety = 0.92f;

    private const float DtKinematics = 1f / 240f;

    /// <summary>Single-jump apex, v²/2g.</summary>
    public static float SingleJumpHeight => JumpVelocity * JumpVelocity / (2f * Gravity);
    /// <summary>
    /// With the constants above, the single jump is about 144.6 px and the double jump adds about
    /// 126.4 px, about 271 px in all.
    /// </summary>
    public static float DoubleJumpHeight => SingleJumpHeight + DoubleJumpVelocity * DoubleJumpVelocity / (2f * Gravity);
    /// <summary>
    /// The dash stops at v²/2a, about 189 px; DashDuration is not used here.
    /// </summary>
    public static float DashDistance => DashSpeed * DashSpeed / (2f * DashDecel);

    public static bool CanSingleJump(float gap, float rise) => TryArc(gap, rise, allowDouble: false);
    public static bool CanDoubleJump(float gap, float rise) => TryArc(gap, rise, allowDouble: true);

    /// <summary>A drop from height h into a landing gap: run speed over the free-fall time, with a 20% allowance.</summary>
    public static bool CanDrop(float gap, float drop)
    {
        // This is the free-fall time, sqrt(2h/g), ignoring the fall-speed cap.
        float t = MathF.Sqrt(2f * drop / Gravity);
        return gap <= RunSpeed * t * 1.2f;
    }

    /// <summary>Max level-ledge dash gap: the dash distance plus a 66 px run-in, inside the horizontal margin.</summary>
    public static bool CanDashGap(float gap) => gap <= (DashDistance + 66f) * HorizontalSafety;

    /// <summary>The level-ledge gap a dash-jump covers: the body rises at up to 320 px/s while the
    /// decelerating dash lasts, then moves at run speed under gravity (capped fall speed) until it is
    /// back at take-off height.</summary>
    public static float MaxDashJumpGap
    {
        get
        {
            float x = 0f, y = 0f;
            float vy = JumpVelocity;
            bool dashing = true;
            float dashT = 0f;
            // The simulation runs 960 steps, 4 s at 240 Hz; if the body never returns to take-off
            // height it yields MaxValue, so any gap would pass.
            for (int f = 1; f <= 960; f++)
            {
                if (dashing)
                {
                    dashT += DtKinematics;
                    x += DashSpeed * DtKinematics - DashDecel * dashT * DtKinematics;
                    y += Math.Min(vy, 320f) * DtKinematics;
                    if (dashT >= DashDuration) dashing = false;
                }
                else
                {
                    vy -= Gravity * DtKinematics;
                    if (vy < -MaxFallSpeed) vy = -MaxFallSpeed;
                    y += vy * DtKinematics;
                    x += RunSpeed * DtKinematics;       // post-dash run speed
                }
                // Requiring more than 24 steps (0.1 s) stops the starting height of zero from
                // ending the arc at once.
                if (y <= 0f && f > 24) return x;
            }
            return float.MaxValue;
        }
    }

    /// <summary>A dash-jump clears the gap when it lies inside the horizontal margin of
    /// <see cref="MaxDashJumpGap"/>.</summary>
    public static bool CanDashJumpGap(float gap) => gap <= MaxDashJumpGap * HorizontalSafety;

    private static bool TryArc(float gap, float rise, bool allowDouble)
    {
        float apex = allowDouble ? DoubleJumpHeight : SingleJumpHeight;
        if (rise > apex * VerticalSafety) return false;
        // Simulate the arc: does the body pass rise AND have enough horizontal at that height?
        float x = 0f, y = 0f, vy = JumpVelocity;
        // For a downward target the arc counts as having gone up already, so it only needs to come
        // down to that level.
        bool jumped = false, reachedUp = rise < 0;
        for (int f = 1; f <= 720; f++)
        {
            // The second jump fires at the apex, where vertical speed first reaches zero; this
            // replaces the speed rather than adding to it.
            if (allowDouble && !jumped && vy <= 0) { vy = DoubleJumpVelocity; jumped = true; }
            y += vy * DtKinematics; vy -= Gravity * DtKinematics; x += RunSpeed * DtKinematics;
            if (y > rise + 0.01f) reachedUp = true;
            // Falling through the target height ends the test, and the horizontal distance run by
            // then, less the safety margin, must cover the gap.
            if (reachedUp && vy < 0 && y <= rise)    // descended back to the target row
                return gap <= x * HorizontalSafety;
        }
        return false;
    }
}
