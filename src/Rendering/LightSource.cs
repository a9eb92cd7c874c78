using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Melreren.Rendering;

/// <summary>A light gathered this frame, in world space.</summary>
public struct LightSource
{
    public Vector2 Position;
    public float Radius;
    public Color Color;
    /// <summary>
    /// Kept apart from Color, so brightness can change without changing hue.
    /// </summary>
    public float Intensity;
}
