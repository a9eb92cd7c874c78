/*
 * Draws debug outlines of combat shapes and rectangles using one white texture, stretched by
 * SpriteBatch scale. DrawShape skips empty shapes, then sends circles to DrawCircle's ring of dots
 * and rectangles to DrawRect's four edge strips at 1-pixel thickness.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Melreren.Core;

/// <summary>Debug outlines for hurtbox, hitbox, and collider overlays, drawn with a stretched white texture.</summary>
public static class CollisionDebug
{
    /// <summary>Opt-in verbose logging for collision diagnostics.</summary>
    public static bool Logging { get; set; } = false;

    /// <summary>
    /// Calls to this method are removed by the compiler unless the DEBUG symbol is defined.
    /// </summary>
    [System.Diagnostics.Conditional("DEBUG")]
    public static void Log(string message)
    {
        _ = Logging;
    }

    public static void DrawShape(SpriteBatch sb, Texture2D white, CombatShape shape, Color color)
    {
        if (shape.IsEmpty)
        {
            return;
        }

        if (shape.IsCircle)
        {
            DrawCircle(sb, white, shape.Center, shape.Radius, color);
        }
        else
        {
            DrawRect(sb, white, shape.Bounds, color, 1);
        }
    }

    public static void DrawRect(SpriteBatch sb, Texture2D white, Rectangle r, Color color, int thickness = 2)
    {
        if (r.Width <= 0 || r.Height <= 0)
        {
            return;
        }

        // Every scale is divided by 4, so the white texture is taken to be 4 pixels square;
        // thickness 2 gives a scale of 0.5, which draws a 2-pixel edge.
        float t = thickness / 4f;
        sb.Draw(white, new Vector2(r.X, r.Y), null, color, 0f, Vector2.Zero, new Vector2(r.Width / 4f, t), SpriteEffects.None, 0f);
        // The bottom and right strips start thickness pixels back from r.Bottom and r.Right, so
        // the whole outline stays inside r.
        sb.Draw(white, new Vector2(r.X, r.Bottom - thickness), null, color, 0f, Vector2.Zero, new Vector2(r.Width / 4f, t), SpriteEffects.None, 0f);
        sb.Draw(white, new Vector2(r.X, r.Y), null, color, 0f, Vector2.Zero, new Vector2(t, r.Height / 4f), SpriteEffects.None, 0f);
        sb.Draw(white, new Vector2(r.Right - thickness, r.Y), null, color, 0f, Vector2.Zero, new Vector2(t, r.Height / 4f), SpriteEffects.None, 0f);
    }

    /// <summary>Circle via a ring of small hard-edged dots.</summary>
    public static void DrawCircle(SpriteBatch sb, Texture2D white, Vector2 center, float radius, Color color, int segments = 28)
    {
        if (radius <= 0f)
        {
            return;
        }

        for (int i = 0; i < segments; i++)
        {
            float a = MathHelper.TwoPi * i / segments;
            Vector2 p = center + new Vector2(System.MathF.Cos(a), System.MathF.Sin(a)) * radius;
            // Each dot is the texture at 0.75 scale, which is 3 pixels across, and shifting it
            // back by 1.5 centers it on the ring point.
            sb.Draw(white, p - new Vector2(1.5f, 1.5f), null, color, 0f, Vector2.Zero, new Vector2(0.75f, 0.75f), SpriteEffects.None, 0f);
        }
    }
}
