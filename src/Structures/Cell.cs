/*
 * The state of one cell in a composite stone prop: current and maximum integrity, material and
 * state bytes, a positional jitter and a tint.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Melreren.Core;
using Melreren.Liquids;
using Melreren.Particles;
using Melreren.Rendering;

namespace Melreren.Structures;

/// <summary>One stone cell of a composite prop.</summary>
public struct Cell
{
    public float Integrity;
    public float MaxIntegrity;
    public byte Material;
    public byte State;
    public Vector2 Jitter;
    public Color Tint;
}
