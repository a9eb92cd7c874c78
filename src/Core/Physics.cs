/*
 * Moves axis-aligned boxes through the world's solids. MoveAndCollide first pushes the body out of
 * any overlap. It then splits the motion into substeps of at most 4 units, moving on X and then on
 * Y, clips each move against nearby solids and zeroes velocity on any blocked axis. Every query
 * refills the world's shared MovementSolids list through CollectSolids, so that list holds only
 * the most recent probe's solids. SeparateFromSolid pushes a body out of one given rectangle, and
 * MoveToward steps a scalar toward a target.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Melreren.World;

namespace Melreren.Core;

public static class Physics
{
    /// <summary>
    /// Positive, because +Y points down here; Grounded probes with +0.05.
    /// </summary>
    public const float Gravity = 2050f;

    private const float MaxStep = 4f;

    /// <summary>
    /// The size is truncated: half-width 5.5 gives width 11, but 5.3 gives 10.
    /// </summary>
    public static Rectangle ToRect(Vector2 center, float halfW, float halfH) =>
        new((int)MathF.Floor(center.X - halfW), (int)MathF.Floor(center.Y - halfH),
            (int)(halfW * 2), (int)(halfH * 2));

    public static void MoveAndCollide(GameWorld world, ref Vector2 center, ref Vector2 velocity,
        float halfW, float halfH, float dt, out bool onGround,
        IReadOnlyList<Rectangle>? extraSolids = null)
    {
        RecoverWorldOverlap(world, ref center, halfW, halfH);

        float dx = velocity.X * dt;
        float dy = velocity.Y * dt;
        // For example, velocity (600, 0) with dt 1/60 gives dx 10, which is ceil(2.5) = 3 substeps
        // of about 3.33.
        int steps = Math.Max(1, (int)Math.Ceiling(MathF.Max(Math.Abs(dx), Math.Abs(dy)) / MaxStep));
        float sx = dx / steps;
        float sy = dy / steps;
        for (int i = 0; i < steps; ++i)
        {
            // Clip changes move only when a solid blocks, so an exact comparison detects a block.
            // The velocity and the remaining substeps on that axis are then zeroed.
            if (MoveAxis(world, ref center, halfW, halfH, sx, true, extraSolids) != sx)
            {
                velocity.X = 0f;
                sx = 0f;
            }
            if (MoveAxis(world, ref center, halfW, halfH, sy, false, extraSolids) != sy)
            {
                velocity.Y = 0f;
                sy = 0f;
            }
        }

        // The body counts as grounded only while not moving upward.
        onGround = velocity.Y >= 0f && Grounded(world, center, halfW, halfH);
    }

    /// <summary>
    /// Takes the union of the bounds of all overlapping solids. It then tries four spots just
    /// outside it (above, below, left, right) and keeps the nearest one that is clear. If all four
    /// overlap, the centre stays where it is.
    /// </summary>
    private static void RecoverWorldOverlap(GameWorld world, ref Vector2 center, float hw, float hh)
    {
        if (!IntersectsBody(world, center, hw, hh))
            return;

        float minX = float.PositiveInfinity, maxX = float.NegativeInfinity;
        float minY = float.PositiveInfinity, maxY = float.NegativeInfinity;
        // Depends on IntersectsBody having just filled MovementSolids around the body.
        foreach (var solid in world.MovementSolids)
        {
            if (center.X + hw <= solid.Left || center.X - hw >= solid.Right ||
                center.Y + hh <= solid.Top || center.Y - hh >= solid.Bottom)
                continue;
            minX = MathF.Min(minX, solid.Left);
            maxX = MathF.Max(maxX, solid.Right);
            minY = MathF.Min(minY, solid.Top);
            maxY = MathF.Max(maxY, solid.Bottom);
        }

        Span<Vector2> candidates =
        [
            new(center.X, minY - hh),
            new(center.X, maxY + hh),
            new(minX - hw, center.Y),
            new(maxX + hw, center.Y),
        ];
        float bestDistance = float.PositiveInfinity;
        Vector2 best = center;
        foreach (var candidate in candidates)
        {
            float distance = Vector2.DistanceSquared(center, candidate);
            // Ties keep the earlier candidate, so the order above, below, left, right breaks them.
            if (distance >= bestDistance || IntersectsBody(world, candidate, hw, hh))
                continue;
            bestDistance = distance;
            best = candidate;
        }
        if (float.IsFinite(bestDistance))
            center = best;
    }

    private static bool IntersectsBody(GameWorld world, Vector2 center, float hw, float hh)
    {
        // The probe is one unit larger than the body so that solids at its edges are collected.
        // The strict 0.0001 comparisons then leave out mere touching.
        var probe = new Rectangle(
            (int)MathF.Floor(center.X - hw),
            (int)MathF.Floor(center.Y - hh),
            (int)MathF.Ceiling(hw * 2f) + 1,
            (int)MathF.Ceiling(hh * 2f) + 1);
        world.CollectSolids(probe, world.MovementSolids);
        foreach (var solid in world.MovementSolids)
        {
            if (center.X + hw > solid.Left + 0.0001f && center.X - hw < solid.Right - 0.0001f &&
                center.Y + hh > solid.Top + 0.0001f && center.Y - hh < solid.Bottom - 0.0001f)
                return true;
        }
        return false;
    }

    public static Rectangle FootProbe(Vector2 feet, float halfWidth, int index)
    {
        // Index 0, 1 and 2 give left, centre and right probes, 2 units in from the edges. For
        // example, half-width 10 at feet.X 100 gives x 92, 100 and 108, each a 2×1 box starting at
        // feet.Y.
        float x = feet.X + (index - 1) * (halfWidth - 2f);
        return new Rectangle((int)MathF.Floor(x - 1f), (int)MathF.Floor(feet.Y), 2, 1);
    }

    /// <summary>
    /// The centre is passed by value, so the trial move does not shift the body. Extra solids are
    /// not passed here, so they play no part in grounding.
    /// </summary>
    private static bool Grounded(GameWorld world, Vector2 center, float halfW, float halfH) =>
        MoveAxis(world, ref center, halfW, halfH, 0.05f, false, null) < 0.05f;

    private static float MoveAxis(GameWorld world, ref Vector2 center, float hw, float hh,
        float delta, bool horizontal, IReadOnlyList<Rectangle>? extras)
    {
        if (delta == 0f)
            return 0f;

        float l = center.X - hw, r = center.X + hw, t = center.Y - hh, b = center.Y + hh;
        // The probe covers the body swept by delta plus a margin of 2 units, so every solid the
        // move could reach is collected.
        var probe = new Rectangle(
            (int)MathF.Floor(l + Math.Min(0f, horizontal ? delta : 0f)),
            (int)MathF.Floor(t + Math.Min(0f, horizontal ? 0f : delta)),
            (int)MathF.Ceiling(hw * 2f + Math.Abs(horizontal ? delta : 0f)) + 2,
            (int)MathF.Ceiling(hh * 2f + Math.Abs(horizontal ? 0f : delta)) + 2);
        world.CollectSolids(probe, world.MovementSolids);

        // Each Clip can only shorten move toward zero: world solids first, then extras.
        float move = delta;
        for (int i = 0; i < world.MovementSolids.Count; ++i)
            Clip(world.MovementSolids[i], l, r, t, b, horizontal, ref move);
        if (extras is not null)
            for (int i = 0; i < extras.Count; ++i)
                Clip(extras[i], l, r, t, b, horizontal, ref move);

        if (horizontal)
            center.X += move;
        else
            center.Y += move;
        return move;
    }

    private static void Clip(Rectangle solid, float l, float r, float t, float b,
        bool horizontal, ref float move)
    {
        if (horizontal)
        {
            // Solids that do not overlap on the other axis are skipped; edges within 0.0001 count
            // as touching, not overlapping.
            if (b <= solid.Top + 0.0001f || t >= solid.Bottom - 0.0001f)
                return;
            // Only solids wholly ahead limit the move, so solids the body already overlaps are
            // ignored here. For example, r = 100, Left = 103 and move 5 give 3.
            if (move > 0f && r <= solid.Left + 0.0001f)
                move = Math.Min(move, Math.Max(0f, solid.Left - r));
            if (move < 0f && l >= solid.Right - 0.0001f)
                move = Math.Max(move, Math.Min(0f, solid.Right - l));
        }
        else
        {
            if (r <= solid.Left + 0.0001f || l >= solid.Right - 0.0001f)
                return;
            if (move > 0f && b <= solid.Top + 0.0001f)
                move = Math.Min(move, Math.Max(0f, solid.Top - b));
            if (move < 0f && t >= solid.Bottom - 0.0001f)
                move = Math.Max(move, Math.Min(0f, solid.Bottom - t));
        }
    }

    /// <summary>
    /// Pushes along the axis of smaller overlap, away from the other rectangle's centre. If the
    /// world blocks that spot, it tries the other axis. If both are blocked, the centre is
    /// unchanged.
    /// </summary>
    public static void SeparateFromSolid(GameWorld world, ref Vector2 center,
        float halfW, float halfH, Rectangle other)
    {
        var self = ToRect(center, halfW, halfH);
        if (!self.Intersects(other))
            return;

        float dx = center.X - other.Center.X;
        float dy = center.Y - other.Center.Y;
        float overlapX = halfW + other.Width * 0.5f - Math.Abs(dx);
        float overlapY = halfH + other.Height * 0.5f - Math.Abs(dy);
        if (overlapX <= 0f && overlapY <= 0f)
            return;

        // Equal overlaps go horizontal, and dx or dy of 0 pushes in the positive direction.
        bool horizontal = overlapX > 0f && overlapX <= overlapY;
        Vector2 preferred = horizontal
            ? new Vector2(dx >= 0f ? 1f : -1f, 0f)
            : new Vector2(0f, dy >= 0f ? 1f : -1f);
        if (TryPush(world, ref center, halfW, halfH, preferred, horizontal ? overlapX : overlapY))
            return;

        Vector2 secondary = horizontal
            ? new Vector2(0f, dy >= 0f ? 1f : -1f)
            : new Vector2(dx >= 0f ? 1f : -1f, 0f);
        TryPush(world, ref center, halfW, halfH, secondary, horizontal ? overlapY : overlapX);
    }

    private static bool TryPush(GameWorld world, ref Vector2 center,
        float halfW, float halfH, Vector2 dir, float amount)
    {
        if (amount <= 0f)
            return false;
        var candidate = center + dir * amount;
        // The test uses world.RectIntersectsSolid on the truncated ToRect box, not MovementSolids.
        if (world.RectIntersectsSolid(ToRect(candidate, halfW, halfH)))
            return false;
        center = candidate;
        return true;
    }

    /// <summary>
    /// Steps toward the target without passing it. For example, (2, 10, 3) gives 5 and (9, 10, 3)
    /// gives 10.
    /// </summary>
    public static float MoveToward(float current, float target, float maxDelta)
    {
        if (current < target)
            return Math.Min(current + maxDelta, target);
        if (current > target)
            return Math.Max(current - maxDelta, target);
        return current;
    }
}
