/*
 * Pairs a ShapeMask with an integer origin; size, cell lookup and erosion go straight to the
 * wrapped mask and ignore the origin.
 */
using System;
using Microsoft.Xna.Framework;

namespace Melreren.World.Gen;

public readonly record struct PlacedMask(ShapeMask Mask, int OriginX, int OriginY)
{
    public int Columns => Mask.Columns;
    public int Rows => Mask.Rows;
    public bool Get(int col, int row) => Mask.Get(col, row);
    public void Erode(Random rng, float intensity, Func<int, int, bool> keep) => Mask.Erode(rng, intensity, keep);
}
