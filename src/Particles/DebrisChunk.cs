using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Melreren.Core;
using Melreren.Rendering;
using Melreren.Structures;

namespace Melreren.Particles;

/// <summary>A shard that outlived its particle. Gravity gives it a crisp, convincing arc; it
/// never collides, so it cannot disturb gameplay while props are being shattered into it.</summary>
public struct DebrisChunk
{
    public Vector2 Position;
    public Vector2 Velocity;
    public float SizeX;          // irregular — a tall sliver and a wide slab both occur
    public float SizeY;
    public float Rotation;
    public float AngularVel;
    public Color Color;
    public float Mass;           // > 1 falls faster, so a chunk's gravity may differ from the world's
    public Material Material;
    /// <summary>
    /// Active separates live chunks from unused slots; the struct has no lifetime field.
    /// </summary>
    public bool Active;
    public Texture2D? Pattern;   // resolved at spawn so Update never allocates a key string
    /// <summary>
    /// One seed per chunk, kept alongside its other spawn-time values.
    /// </summary>
    public int Seed;
}
