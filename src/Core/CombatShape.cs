/*
 * Describes a combat hit area as either a rectangle or a circle, with integer Bounds kept for both
 * kinds. Intersects tests against a rectangle: exact circle-to-rectangle distance for circles and
 * rectangle overlap otherwise. Sweep moves a circle of the given radius along a segment and
 * reports the earliest fraction of the move at which it touches the shape. For boxes, Sweep builds
 * that contact region from two slab tests on widened boxes plus four corner-circle tests.
 */
using Microsoft.Xna.Framework;

namespace Melreren.Core;

/// <summary>Axis-aligned rectangle or circle in world space for swing / projectile combat hits.</summary>
public readonly struct CombatShape
{
    public Rectangle Bounds { get; }
    /// <summary>Circle center when IsCircle; otherwise bounds center.</summary>
    public Vector2 Center { get; }
    /// <summary>0 for rectangle shapes; &gt; 0 for circles.</summary>
    public float Radius { get; }

    public bool IsCircle => Radius > 0f;
    public bool IsEmpty => Bounds.Width <= 0 || Bounds.Height <= 0;

    public CombatShape(Rectangle bounds)
    {
        Bounds = bounds;
        Center = bounds.Center.ToVector2();
        Radius = 0f;
    }

    public CombatShape(Vector2 center, float radius)
    {
        Center = center;
        Radius = radius;
        // Example: center (10.5, 20) with radius 3 gives X 7, Y 17 and width and height 7. A
        // radius of 0 still yields 1×1 bounds, and because IsCircle is then false, such a shape
        // acts as that rectangle.
        Bounds = new Rectangle(
            (int)System.MathF.Floor(center.X - radius),
            (int)System.MathF.Floor(center.Y - radius),
            (int)System.MathF.Ceiling(radius * 2f) + 1,
            (int)System.MathF.Ceiling(radius * 2f) + 1);
    }

    public bool Intersects(Rectangle rect)
    {
        if (IsEmpty)
        {
            return false;
        }

        return IsCircle ? CircleRect(Center, Radius, rect) : Bounds.Intersects(rect);
    }

    public static bool CircleRect(Vector2 center, float radius, Rectangle rect)
    {
        if (rect.Width <= 0 || rect.Height <= 0)
        {
            return false;
        }

        // Clamping the center into the rectangle gives its closest point. Touching counts as a
        // hit: center (0,0) with radius 5 against a rectangle whose closest point is (3,4) gives
        // 25 <= 25.
        float nx = System.Math.Clamp(center.X, rect.Left, rect.Right);
        float ny = System.Math.Clamp(center.Y, rect.Top, rect.Bottom);
        return Vector2.DistanceSquared(center, new Vector2(nx, ny)) <= radius * radius;
    }

    /// <summary>Swept broad-phase: does moving <paramref name="from"/>→<paramref name="to"/> pass through this shape (for fast projectiles / thin boxes)?</summary>
    public bool Sweep(Vector2 from, Vector2 to, float radius, out float time)
    {
        time = float.PositiveInfinity;
        if (IsEmpty)
        {
            return false;
        }

        if (IsCircle)
        {
            return SweepCircle(from, to, Center, Radius + radius, out time);
        }

        Rectangle b = Bounds;
        // The box grown by radius is covered by one box widened on X and one grown on Y, plus a
        // circle at each corner (below); the earliest hit time among all of them is kept.
        bool hit = SegmentBox(from, to, b.Left - radius, b.Top, b.Right + radius, b.Bottom, out time);
        if (SegmentBox(from, to, b.Left, b.Top - radius, b.Right, b.Bottom + radius, out float t2))
        {
            time = System.Math.Min(time, t2);
            hit = true;
        }

        for (int i = 0; i < 4; i++)
        {
            // Bit 0 of i picks left or right and bit 1 picks top or bottom, so i = 0..3 visits
            // every corner once.
            Vector2 corner = new((i & 1) == 0 ? b.Left : b.Right, (i & 2) == 0 ? b.Top : b.Bottom);
            if (SweepCircle(from, to, corner, radius, out float tc))
            {
                time = System.Math.Min(time, tc);
                hit = true;
            }
        }

        return hit;
    }

    public static bool SweepCircle(Vector2 from, Vector2 to, Vector2 center, float radius, out float time)
    {
        time = float.PositiveInfinity;
        Vector2 d = to - from;
        Vector2 m = from - center;
        float c = Vector2.Dot(m, m) - radius * radius;
        // A start point already inside the circle counts as a hit at time 0.
        if (c <= 0f)
        {
            time = 0f;
            return true;
        }

        float a = Vector2.Dot(d, d);
        float b = Vector2.Dot(m, d);
        float disc = b * b - a * c;
        // A move of almost zero length, a start moving away from the center (b > 0), or a negative
        // discriminant means the segment never enters the circle.
        if (a < 1e-6f || b > 0f || disc < 0f)
        {
            return false;
        }

        // The smaller root is the entry time. From (0,0) to (10,0) with center (5,0) and radius 1:
        // a 100, b -50, c 24, disc 100, so t = 0.4, entering at x 4.
        float t = (-b - System.MathF.Sqrt(disc)) / a;
        if (t < 0f || t > 1f)
        {
            return false;
        }

        time = t;
        return true;
    }

    public static bool SegmentBox(Vector2 from, Vector2 to, float left, float top, float right, float bottom, out float time)
    {
        // Starting the interval at [0, 1] limits hits to the segment itself, not the infinite
        // line.
        float tEnter = 0f, tExit = 1f;
        Vector2 d = to - from;
        bool ok = Slab(from.X, d.X, left, right, ref tEnter, ref tExit)
               && Slab(from.Y, d.Y, top, bottom, ref tEnter, ref tExit);
        time = ok ? tEnter : float.PositiveInfinity;
        return ok;
    }

    private static bool Slab(float p, float d, float min, float max, ref float enter, ref float exit)
    {
        // For a move parallel to this axis, only whether the start lies between the slab's planes
        // decides the test.
        if (System.Math.Abs(d) < 1e-6f)
        {
            return p >= min && p <= max;
        }

        // a and b are the move fractions where the planes are crossed; the swap makes a the entry
        // time whatever the direction of travel.
        float a = (min - p) / d, b = (max - p) / d;
        if (a > b)
        {
            (a, b) = (b, a);
        }

        enter = System.Math.Max(enter, a);
        exit = System.Math.Min(exit, b);
        // The slab tests are applied in turn; once the latest entry passes the earliest exit, the
        // intervals no longer overlap and the segment misses.
        return enter <= exit;
    }
}
