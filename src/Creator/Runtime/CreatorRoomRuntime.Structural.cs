/*
 * Finds which terrain cells fall away in a room's cell map. A breadth-first flood fill labels each
 * 8-connected body of occupied cells, then a bounding box is taken for each label. Each body is
 * then mirrored into a ParticleStructure, and the slices its detachment sheds are mapped back to
 * grid cells. The order matters: labelling must finish before bounds are measured, and each
 * structure's cell mask reads the finished labels.
 */
using Microsoft.Xna.Framework;
using Melreren.Creator.Domain;
using Melreren.Structures;

namespace Melreren.Creator.Runtime;

public static partial class CreatorRoomRuntime
{
    /// <summary>
    /// Groups the room's occupied cells into 8-connected bodies, mirrors each body into a
    /// particle structure and runs its detachment. Returns the grid cells (column, row) of
    /// every slice shed as unsupported.
    /// </summary>
    public static List<(int Column, int Row)> SimulateCollapse(int columns, int rows, string?[] cells)
    {
        var shed = new List<(int, int)>();
        // A non-positive size or a cell array of the wrong length returns an empty list instead of
        // throwing.
        if (columns <= 0 || rows <= 0 || cells.Length != columns * rows) return shed;
        // Holds each cell's body label in row-major order; -1 marks empty or not yet visited
        // cells.
        var chunk = new int[columns * rows];
        Array.Fill(chunk, -1);
        var queue = new System.Collections.Generic.Queue<int>();
        for (int start = 0; start < chunk.Length; start++)
        {
            if (cells[start] is null || chunk[start] >= 0) continue;
            // The label is the index of the body's first cell in scan order, which no other body
            // can share.
            int label = start;
            chunk[start] = label;
            queue.Enqueue(start);
            while (queue.Count > 0)
            {
                int cell = queue.Dequeue();
                int cellX = cell % columns, cellY = cell / columns;
                // All eight neighbours are checked, so cells touching only at a corner still join
                // one body.
                for (int dy = -1; dy <= 1; dy++)
                    for (int dx = -1; dx <= 1; dx++)
                    {
                        if (dx == 0 && dy == 0) continue;
                        int nx = cellX + dx, ny = cellY + dy;
                        if (nx < 0 || ny < 0 || nx >= columns || ny >= rows) continue;
                        int index = nx + ny * columns;
                        if (cells[index] is null || chunk[index] >= 0) continue;
                        chunk[index] = label;
                        queue.Enqueue(index);
                    }
            }
        }
        // Bounds are inclusive. For example, cells at columns 2 and 4 give Left 2 and Right 4, so
        // the width is 3.
        var bounds = new Dictionary<int, (int Left, int Right, int Top, int Bottom)>();
        for (int index = 0; index < chunk.Length; index++)
        {
            if (chunk[index] < 0) continue;
            int cellX = index % columns, cellY = index / columns;
            if (bounds.TryGetValue(chunk[index], out var box))
            {
                bounds[chunk[index]] = (System.Math.Min(box.Left, cellX), System.Math.Max(box.Right, cellX),
                    System.Math.Min(box.Top, cellY), System.Math.Max(box.Bottom, cellY));
            }
            else bounds[chunk[index]] = (cellX, cellX, cellY, cellY);
        }
        foreach (var (label, box) in bounds)
        {
            int width = box.Right - box.Left + 1, height = box.Bottom - box.Top + 1;
            // The cellEnabled test masks the box to this body's own cells, so other bodies inside the
            // same box are not mirrored.
            var body = new ParticleStructure(Vector2.Zero, width, height, Material.Stone,
                seed: 1,
                cellEnabled: (column, row) => chunk[(box.Left + column) + (box.Top + row) * columns] == label);
            // The slices are collected before Dispose is called. Each slice is mapped back by
            // dividing its X and Y by 12 and adding the box origin. For example, Left 5 and
            // slice.X 30 give column 7.
            var slices = body.DetachUnsupported();
            body.Dispose();
            foreach (var slice in slices)
                shed.Add((box.Left + slice.X / 12, box.Top + slice.Y / 12));
        }
        return shed;
    }
}
