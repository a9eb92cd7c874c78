using Microsoft.Xna.Framework;

namespace Melreren.Structures;

// Shared scatter primitive: bake-split composites and level decals emit the same dot soup.
public struct BakeDot
{
    /// <summary>
    /// R is presumably a radius; C is the colour.
    /// </summary>
    public float X, Y, R;
    public Color C;
    public BakeDot(float x, float y, float r, Color c) { X = x; Y = y; R = r; C = c; }
}
