using System;
using Microsoft.Xna.Framework;

namespace Melreren.World.Gen;

// ShapeMask — a grid of solid/empty cells with the bookkeeping helpers
// the room passes need (set/clear regions, iterate solid cells, erode).
// Pure data — no rendering, no RNG of its own. Callers own the RNG and
// pass it in where needed.
public sealed class ShapeMask
{
    /// <summary>
    /// Row-major storage. Cell (c, r) lives at r * Columns + c.
    /// </summary>
    private readonly bool[] _cells;

    public int Columns { get; }
    public int Rows { get; }

    public ShapeMask(int columns, int rows)
    {
        if (columns <= 0 || rows <= 0) throw new ArgumentException("mask must be non-empty");
        Columns = columns;
        Rows = rows;
        _cells = new bool[columns * rows];
    }

    /// <summary>
    /// Cells outside the mask read as empty, which makes edge cells count as rim in Erode.
    /// </summary>
    public bool Get(int c, int r) =>
        c >= 0 && r >= 0 && c < Columns && r < Rows && _cells[r * Columns + c];

    public void Set(int c, int r, bool value)
    {
        // Out-of-range writes are ignored, so callers can stamp shapes that hang off the mask.
        if (c < 0 || r < 0 || c >= Columns || r >= Rows) return;
        _cells[r * Columns + c] = value;
    }

    // Fill a w × h axis-aligned rectangle of cells with `value`,
    // clipped to the mask.
    public void FillRect(int c0, int r0, int w, int h, bool value)
    {
        for (int r = r0; r < r0 + h; r++)
        {
            for (int c = c0; c < c0 + w; c++)
            {
                Set(c, r, value);
            }
        }
    }

    // Union another mask into this one at an integer cell offset. Cells
    // that fall outside this mask are silently clipped.
    public void UnionWith(ShapeMask other, int dc, int dr)
    {
        for (int r = 0; r < other.Rows; r++)
        {
            for (int c = 0; c < other.Columns; c++)
            {
                if (other.Get(c, r)) Set(c + dc, r + dr, true);
            }
        }
    }

    public void SubtractWith(ShapeMask other, int dc, int dr)
    {
        for (int r = 0; r < other.Rows; r++)
        {
            for (int c = 0; c < other.Columns; c++)
            {
                if (other.Get(c, r)) Set(c + dc, r + dr, false);
            }
        }
    }

    /// <summary>
    /// Clears every cell whose offset counterpart in the other mask is empty, including cells that
    /// fall outside the other mask.
    /// </summary>
    public void IntersectWith(ShapeMask other, int dc, int dr)
    {
        for (int r = 0; r < Rows; r++)
        {
            for (int c = 0; c < Columns; c++)
            {
                if (!other.Get(c - dc, r - dr)) Set(c, r, false);
            }
        }
    }

    // True if at least one solid cell exists.
    public bool HasSolid
    {
        get
        {
            bool found = false;
            ForEachSolid((_, _) => found = true);
            return found;
        }
    }

    // True if the bottom row holds at least one solid cell.
    public bool HasBottomAnchor
    {
        get
        {
            for (int c = 0; c < Columns; c++)
                if (_cells[(Rows - 1) * Columns + c]) return true;
            return false;
        }
    }

    public void EnsureBottomAnchor(Random rng)
    {
        if (HasBottomAnchor) return;
        // An empty mask always anchors at column 0. Only a mask that already has solid cells
        // spends a roll.
        int c = HasSolid ? rng.Next(Columns) : 0;
        Set(c, Rows - 1, true);
    }

    // Iterates every set cell and calls `action(col, row)`. Single pass.
    // Returns true if at least one cell was visited.
    public bool ForEachSolid(Action<int, int> action)
    {
        bool any = false;
        for (int r = 0; r < Rows; r++)
        {
            for (int c = 0; c < Columns; c++)
            {
                if (_cells[r * Columns + c])
                {
                    action(c, r);
                    any = true;
                }
            }
        }
        return any;
    }

    // Number of set cells. Cheap O(N).
    public int SolidCount
    {
        get
        {
            int n = 0;
            ForEachSolid((_, _) => n++);
            return n;
        }
    }

    // Returns the topmost set cell row in a column, or -1 if the column is
    // empty.
    public int TopRowAt(int c)
    {
        if (c < 0 || c >= Columns) return -1;
        for (int r = 0; r < Rows; r++)
        {
            if (_cells[r * Columns + c]) return r;
        }
        return -1;
    }

    // Bounding box of all set cells as (minCol, minRow, maxCol, maxRow).
    // Returns null if the mask is empty.
    public (int MinCol, int MinRow, int MaxCol, int MaxRow)? SolidBounds()
    {
        int minC = int.MaxValue, minR = int.MaxValue, maxC = int.MinValue, maxR = int.MinValue;
        ForEachSolid((c, r) =>
        {
            if (c < minC) minC = c;
            if (r < minR) minR = r;
            if (c > maxC) maxC = c;
            if (r > maxR) maxR = r;
        });
        // Checked after the pass, because the sentinel min and max values stay in place when
        // nothing is set.
        if (!HasSolid) return null;
        return (minC, minR, maxC, maxR);
    }

    public void Erode(Random rng, float intensity, Func<int, int, bool> keep)
    {
        if (intensity <= 0f) return;
        // Collect candidate erosions first so the result is independent
        // of iteration order.
        var willErode = new bool[_cells.Length];
        for (int r = 0; r < Rows; r++)
        {
            for (int c = 0; c < Columns; c++)
            {
                int idx = r * Columns + c;
                if (!_cells[idx]) continue;
                if (keep(c, r)) continue;
                // Only erode the rim — interior cells never erode so the
                // shelf stays solid, just with ragged edges.
                bool onRim = !Get(c - 1, r) || !Get(c + 1, r) || !Get(c, r - 1) || !Get(c, r + 1);
                if (!onRim) continue;
                // One roll is taken per non-kept rim cell, so the number of rolls depends on the
                // mask's shape.
                if (rng.NextDouble() < intensity) willErode[idx] = true;
            }
        }
        for (int i = 0; i < _cells.Length; i++)
        {
            if (willErode[i]) _cells[i] = false;
        }
    }
}
