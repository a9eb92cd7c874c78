using Microsoft.Xna.Framework;
using Melreren.Liquids;

namespace Melreren.Creator.Runtime;

/// <summary>
/// Cell-paint algebra for liquid regions: rectangles stay the on-disk
/// storage, brushes work per cell. <see cref="AddCell"/> subtracts other
/// liquids at the painted cell first and merges 1x1 paints into touching
/// same-liquid rects.
/// </summary>
public static class LiquidRegionOps
{
    /// <summary>
    /// Adds cell (column, row) to a single region of <paramref name="liquidId"/>,
    /// subtracting the cell from every other kind's regions first. Merges a
    /// 1x1 paint extending a same-liquid single-row or single-column region
    /// into that region by growing its bounds. False if the cell already belongs to this liquid.
    /// </summary>
    public static bool AddCell(List<LiquidRegionData> regions, int column, int row, string liquidId)
    {
        // This early return makes repainting the same cell with the same liquid a no-op that
        // leaves the region list unchanged.
        if (CoveredBy(regions, column, row, liquidId)) return false;
        // Other liquids are removed first, so afterwards the cell belongs to at most this one
        // liquid.
        SubtractCellFromAll(regions, column, row, except: liquidId);

        LiquidRegionData? target = null;
        foreach (LiquidRegionData region in regions)
        {
            if (!string.Equals(region.LiquidId, liquidId, StringComparison.Ordinal)) continue;
            Rectangle box = region.Bounds;
            bool contained = box.Contains(column, row);
            // A cell counts as expandable only when box plus cell is still a rectangle: it extends
            // a single-row box along its row or a single-column box along its column
            // (Rectangle.Right and Bottom are exclusive). The first matching region wins.
            bool expandable = (box.Height == 1 && row == box.Top
                    && (column == box.Left - 1 || column == box.Right))
                || (box.Width == 1 && column == box.Left
                    && (row == box.Top - 1 || row == box.Bottom));
            if (contained || expandable) { target = region; break; }
        }
        if (target is not null)
        {
            // Growing to the union bounding box covers exactly the box and the painted cell. For
            // example, box (0,0,3x1) plus cell (3,0) becomes (0,0,4x1).
            int left = Math.Min(target.X, column), top = Math.Min(target.Y, row);
            int right = Math.Max(target.X + target.Width, column + 1);
            int bottom = Math.Max(target.Y + target.Height, row + 1);
            target.X = left; target.Y = top;
            target.Width = right - left; target.Height = bottom - top;
        }
        else regions.Add(new LiquidRegionData
            { X = column, Y = row, Width = 1, Height = 1, LiquidId = liquidId });
        return true;
    }

    /// <summary>
    /// Removes cell (column, row) from every region covering it, splitting
    /// each into the surrounding rectangles. False if no region covers the
    /// cell.
    /// </summary>
    public static bool SubtractCell(List<LiquidRegionData> regions, int column, int row)
        => SubtractCellFromAll(regions, column, row, except: null);

    private static bool SubtractCellFromAll(List<LiquidRegionData> regions, int column, int row,
        string? except)
    {
        bool removed = false;
        // The list is walked backwards because SubtractFrom replaces one entry with up to four at
        // the same index; those new entries lie beyond the walk and no longer contain the cell.
        for (int index = regions.Count - 1; index >= 0; index--)
        {
            LiquidRegionData region = regions[index];
            if (string.Equals(region.LiquidId, except, StringComparison.Ordinal)) continue;
            if (!region.Bounds.Contains(column, row)) continue;
            SubtractFrom(regions, index, column, row);
            removed = true;
        }
        return removed;
    }

    private static void SubtractFrom(List<LiquidRegionData> regions, int index, int column, int row)
    {
        LiquidRegionData removed = regions[index];
        int x = removed.X, y = removed.Y, width = removed.Width, height = removed.Height;

        var replacements = new List<LiquidRegionData>(4);
        // The split is a full-width band above the cell, a full-width band below it, and one-row
        // strips to its left and right. For example, a 3x3 box minus its centre gives 4 regions
        // covering 8 cells.
        if (row > y)
            replacements.Add(new LiquidRegionData { X = x, Y = y, Width = width, Height = row - y, LiquidId = removed.LiquidId });
        if (row + 1 < y + height)
            replacements.Add(new LiquidRegionData { X = x, Y = row + 1, Width = width, Height = y + height - row - 1, LiquidId = removed.LiquidId });
        if (column > x)
            replacements.Add(new LiquidRegionData { X = x, Y = row, Width = column - x, Height = 1, LiquidId = removed.LiquidId });
        if (column + 1 < x + width)
            replacements.Add(new LiquidRegionData { X = column + 1, Y = row, Width = x + width - column - 1, Height = 1, LiquidId = removed.LiquidId });

        // Replacements are inserted in place of the removed region to keep list order stable.
        regions.RemoveAt(index);
        for (int offset = 0; offset < replacements.Count; offset++)
            regions.Insert(index + offset, replacements[offset]);
    }

    /// <summary>True when some region of <paramref name="liquidId"/> covers cell (column, row).</summary>
    public static bool CoveredBy(List<LiquidRegionData> regions, int column, int row, string liquidId)
    {
        foreach (LiquidRegionData region in regions)
        {
            if (string.Equals(region.LiquidId, liquidId, StringComparison.Ordinal)
                && region.Bounds.Contains(column, row)) return true;
        }
        return false;
    }

    public static LiquidSourceData? SourceAt(IReadOnlyList<LiquidSourceData> sources, int column, int row)
    {
        foreach (LiquidSourceData source in sources)
            if (source.CellX == column && source.CellY == row) return source;
        return null;
    }

    public static LiquidDrainData? DrainAt(IReadOnlyList<LiquidDrainData> drains, int column, int row)
    {
        foreach (LiquidDrainData drain in drains)
            if (drain.Bounds.Contains(column, row)) return drain;
        return null;
    }

    public static LiquidCurrentData? CurrentAt(IReadOnlyList<LiquidCurrentData> currents, int column, int row)
    {
        foreach (LiquidCurrentData current in currents)
            if (current.Bounds.Contains(column, row)) return current;
        return null;
    }

    /// <summary>
    /// Union cell count across all regions on the grid, overlaps counted once.
    /// </summary>
    public static int CoveredCellCount(List<LiquidRegionData> regions, int columns, int rows)
    {
        // Regions are clipped to the grid, and negative sizes are treated as empty, so
        // out-of-range regions cannot index outside the array.
        var covered = new bool[columns * rows];
        foreach (LiquidRegionData region in regions)
        {
            int left = Math.Max(0, region.X), top = Math.Max(0, region.Y);
            int right = Math.Min(columns, region.X + Math.Max(0, region.Width));
            int bottom = Math.Min(rows, region.Y + Math.Max(0, region.Height));
            for (int row = top; row < bottom; row++)
                for (int column = left; column < right; column++)
                    covered[row * columns + column] = true;
        }
        int count = 0;
        foreach (bool cell in covered) if (cell) count++;
        return count;
    }
}
