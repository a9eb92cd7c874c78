/*
 * Stores where a contact happened and the two materials in it, as a mutable value type copied on
 * assignment.
 */
using Microsoft.Xna.Framework;

namespace Melreren.Structures;

/// <summary>A recorded contact between two materials.</summary>
public struct Reaction
{
    public Vector2 Position;
    public Material A;
    public Material B;

    public Reaction(Vector2 position, Material a, Material b)
    {
        Position = position;
        A = a;
        B = b;
    }
}
