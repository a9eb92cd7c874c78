/*
 * Converts between the window and a fixed 1920x1080 reference canvas. Build picks one uniform
 * scale plus a centring offset, and UiTransform.WindowToRef inverts that mapping for input points.
 */
using System;
using Microsoft.Xna.Framework;

namespace Melreren.UI;

public static class UiLayout
{
    public const float RefWidth  = 1920f;
    public const float RefHeight = 1080f;

    /// <summary>Uniform fit (letterbox) + global options scale + centering.</summary>
    public static UiTransform Build(float windowW, float windowH, float uiScale)
    {
        float sx = windowW / RefWidth, sy = windowH / RefHeight;
        // Using the smaller ratio keeps the whole canvas visible. For a 2560x1080 window, sx is
        // 1.333 and sy is 1, so at uiScale 1 the scale is 1 and the offset is (320, 0): bars
        // appear at the sides.
        float scale = Math.Min(sx, sy) * uiScale;
        Vector2 off = new((windowW - RefWidth * scale) / 2f, (windowH - RefHeight * scale) / 2f);
        return new UiTransform(scale, off);
    }

    public static Rectangle FullScreen() => new(0, 0, (int)RefWidth, (int)RefHeight);
}

public readonly struct UiTransform
{
    public readonly float Scale;
    public readonly Vector2 Offset;
    public UiTransform(float scale, Vector2 offset) { Scale = scale; Offset = offset; }

    // Window-space point -> reference space.
    public Vector2 WindowToRef(Vector2 p) => (p - Offset) / Scale;
}
