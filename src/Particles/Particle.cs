/*
 * A particle record holding position, velocity, color, size, remaining and total life, a kind byte
 * and an active flag.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Melreren.Core;

namespace Melreren.Particles;

public struct Particle
{
    public Vector2 Position;
    public Vector2 Velocity;
    public Color Color;
    public float Size;
    public float Life;
    public float MaxLife;
    public byte Kind; // 0 = trail spark, 1 = impact ring, 2 = ember
    public bool Active;
}
