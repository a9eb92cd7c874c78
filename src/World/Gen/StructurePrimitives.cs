namespace Melreren.World.Gen;

using Microsoft.Xna.Framework;

/// <summary>
/// Structure as mask transforms (BSP_STRUCTURES.md §2.4): each archetype is (mask, rules). The PAINTER
/// renders masks so every structure is one input per archetype.
/// </summary>
public static class StructurePrimitives
{
    public const int Cell = 12;

    /// <summary>
    /// Integer division drops any partial cell, so 30 px gives 2 columns; widths under one cell
    /// still yield one column so a mask is never empty.
    /// </summary>
    public static int ColsFor(int widthPx) => Math.Max(1, widthPx / Cell);

    /// <summary>A full-width walkable floor strip at <paramref name="topY"/> (2+ rows).</summary>
    public static PlacedMask FloorStrip(int xPx, int widthPx, int topY, int rows, Random rng)
    {
        int cols = ColsFor(widthPx);
        var m = new ShapeMask(cols, Math.Max(2, rows));
        m.FillRect(0, 0, cols, m.Rows, true);
        return new PlacedMask(m, xPx, topY);
    }

    /// <summary>Full-width floor with the columns between the gap bounds carved out as a pit.</summary>
    public static PlacedMask TierFloor(int xPx, int widthPx, int topY, int rows, int gapX0, int gapX1, Random rng)
    {
        int cols = ColsFor(widthPx);
        var m = new ShapeMask(cols, Math.Max(2, rows));
        m.FillRect(0, 0, cols, m.Rows, true);
        // The gap start rounds down and the gap end rounds up, so any column the pixel gap touches
        // is carved; with xPx 0, gapX0 30 and gapX1 50, columns 2 through 4 are cleared.
        int g0 = Math.Max(0, (gapX0 - xPx) / Cell), g1 = Math.Min(cols - 1, (gapX1 - xPx + Cell - 1) / Cell);
        for (int c = g0; c <= g1; c++)
            for (int r = 0; r < m.Rows; r++) m.Set(c, r, false);   // carve the pit
        return new PlacedMask(m, xPx, topY);
    }

    /// <summary>
    /// A cliff block from <paramref name="topY"/> down to the floor, the top of its outer columns sometimes roughened.
    /// </summary>
    public static PlacedMask Cliff(int xPx, int topY, int widthPx, int floorTopY, Random rng)
    {
        int cols = ColsFor(widthPx);
        // Height rounds up to whole cells, so a cliff always reaches the floor top; it is never
        // less than two rows tall.
        int rows = Math.Max(2, (floorTopY - topY + Cell - 1) / Cell);
        var m = new ShapeMask(cols, rows);
        m.FillRect(0, 0, cols, rows, true);
        for (int c = 0; c < cols; c++)
        {
            // Only the two outer columns on each side may be roughened, by up to three rows but
            // never the bottom row; row 0 is always kept, so the cliff keeps a solid top line.
            int top = c < 2 || c >= cols - 2 ? Math.Min(rows - 1, 3) : 1;
            if (top > 1 && rng.Next(0, 3) == 0)   // rougher cliff top
                for (int r = 1; r <= rng.Next(1, top + 1); r++) m.Set(c, r, false);
        }
        return new PlacedMask(m, xPx, topY);
    }

    /// <summary>A thin floating slab: 2-3 rows, mostly full width, with notched underside corners.</summary>
    public static PlacedMask SlabPlatform(int xPx, int topY, int widthPx, Random rng)
    {
        int cols = ColsFor(widthPx);
        // Slabs six or more columns wide get a third row; narrower slabs stay two rows thick.
        int rows = 2 + (cols >= 6 ? 1 : 0);
        var m = new ShapeMask(cols, rows);
        m.FillRect(0, 0, cols, rows, true);
        if (cols > 4)
        {
            // Corner notches need more than four columns, so a short slab is never cut down to a
            // single standing cell.
            m.Set(0, 1, false); m.Set(cols - 1, 1, false);
            if (rng.NextDouble() < 0.6) m.Set(0, rows - 1, false);
            if (rng.NextDouble() < 0.6) m.Set(cols - 1, rows - 1, false);
        }
        return new PlacedMask(m, xPx, topY);
    }

    /// <summary>A floating island: a 2-3 row deck over a crumbling rock mass whose drip columns vary in depth.</summary>
    public static PlacedMask FloatingIsland(int xPx, int topY, int widthPx, Random rng)
    {
        int cols = ColsFor(widthPx);
        int deckRows = 2 + (cols >= 6 ? 1 : 0);
        var deck = new ShapeMask(cols, deckRows);
        deck.FillRect(0, 0, cols, deckRows, true);
        if (cols > 4) { deck.Set(0, 1, false); deck.Set(cols - 1, 1, false); }
        // The rock mass draws its depth once; the center column always reaches the full depth, so
        // every island has at least one column hanging that low.
        int bulk = 2 + rng.Next(3);                          // 2-4 rows of rock under the deck
        var m = new ShapeMask(cols, deckRows + bulk);
        for (int r = 0; r < deckRows; r++)
            for (int c = 0; c < cols; c++)
                if (deck.Get(c, r)) m.Set(c, r, true);
        int center = rng.Next(cols);
        for (int c = 0; c < cols; c++)
        {
            // About 35% of the other columns grow a drip column from one row down to the full
            // depth; the rest stop at the deck.
            if (c != center && rng.NextDouble() >= 0.35f) continue;
            int depth = c == center ? bulk : 1 + rng.Next(bulk);
            for (int r = deckRows; r < deckRows + depth; r++) m.Set(c, r, true);
        }
        return new PlacedMask(m, xPx, topY);
    }

    /// <summary>An arch span as a wide mask: a walkable lintel deck on two legs.</summary>
    public static PlacedMask Arch(int xPx, int lintelTopY, int spanPx, int floorTopY, Random rng)
    {
        // At least six columns keep room for two legs of up to three columns each plus a lintel
        // spanning them.
        int cols = Math.Max(6, ColsFor(spanPx));
        int rows = Math.Max(3, (floorTopY - lintelTopY + Cell - 1) / Cell);
        var m = new ShapeMask(cols, rows);
        m.FillRect(0, 0, cols, 2, true);                       // the lintel deck
        // Legs are two or three columns wide; rows 0 and 1 form the deck, and legs fill from row 2
        // down.
        int legW = rng.Next(2, 4);
        for (int r = 2; r < rows; r++)
        {
            for (int c = 0; c < legW; c++) m.Set(c, r, true);
            for (int c = cols - legW; c < cols; c++) m.Set(c, r, true);
        }
        return new PlacedMask(m, xPx, lintelTopY);
    }

    /// <summary>A stone bridge deck: a road span on end supports.</summary>
    public static PlacedMask Bridge(int xPx, int deckTopY, int spanPx, int floorTopY, Random rng)
    {
        // At least eight columns leaves an open span between the two-column end supports.
        int cols = Math.Max(8, ColsFor(spanPx));
        int rows = Math.Max(3, (floorTopY - deckTopY + Cell - 1) / Cell);
        var m = new ShapeMask(cols, rows);
        m.FillRect(0, 0, cols, 2, true);
        for (int r = 2; r < rows; r++)
        {
            for (int c = 0; c < 2; c++) m.Set(c, r, true);
            for (int c = cols - 2; c < cols; c++) m.Set(c, r, true);
        }
        // With 14 or more columns, the two middle columns become a pier; for 14 columns that is
        // columns 6 and 7.
        if (cols >= 14)                                        // a centre pier on long bridges
            for (int r = 2; r < rows; r++)
                for (int c = cols / 2 - 1; c <= cols / 2; c++) m.Set(c, r, true);
        return new PlacedMask(m, xPx, deckTopY);
    }

    /// <summary>A chamber wall — an upright slab rising from a floor (cols × rows, bottommost row at floor).</summary>
    public static PlacedMask WallBlock(int xPx, int floorTopY, int heightPx, Random rng, int minCols = 0)
    {
        int rows = Math.Max(2, (heightPx + Cell - 1) / Cell);
        // A minCols above the drawn two or three columns widens the wall.
        int cols = Math.Max(minCols, 2 + (rng.NextDouble() < 0.5 ? 1 : 0));
        var m = new ShapeMask(cols, rows);
        m.FillRect(0, 0, cols, rows, true);
        // Walls taller than three rows usually lose one top cell, which gives the top edge a
        // notch.
        if (rows > 3 && rng.NextDouble() < 0.7) m.Set(rng.Next(cols), 0, false);
        // The origin is set so the bottom row sits directly above floorTopY.
        return new PlacedMask(m, xPx, floorTopY - rows * Cell);
    }

    /// <summary>A staircase ascending horizontally (BSP_STRUCTURES.md §2.2): step height falls one row
    /// per two columns, and the stair height is capped by its width.</summary>
    public static PlacedMask Staircase(int xPx, int topY, int widthPx, int floorTopY, bool ascendLeftToRight, Random rng)
    {
        int cols = ColsFor(widthPx);
        int totalRows = Math.Max(2, (floorTopY - topY + Cell - 1) / Cell);
        // The height is capped at (cols - 3) / 2 rows; 11 columns allows at most 4 rows, so a
        // narrow span cannot hold a steep stair.
        totalRows = Math.Min(totalRows, (cols - 3) / 2);       // stairs < floor (§2.3), 1 row / 2 cols
        // When fewer than two rows fit, a single empty cell is returned, so callers always get a
        // mask, just with nothing stamped.
        if (totalRows < 2) return new PlacedMask(new ShapeMask(1, 1), xPx, topY);
        var m = new ShapeMask(cols, totalRows);
        for (int i = 0; i < cols; i++)
        {
            int col = ascendLeftToRight ? cols - 1 - i : i;    // distance from the tall edge
            // The first three columns from the tall edge keep the full height, then the height
            // drops one row per two columns; with 4 rows, columns 0 to 3 are 4 tall and columns 4
            // and 5 are 3 tall.
            int rows = totalRows - Math.Max(0, (col - 2) / 2);
            for (int r = totalRows - rows; r < totalRows; r++) m.Set(i, r, true);
        }
        return new PlacedMask(m, xPx, topY);
    }

    /// <summary>A surface bump: a mound with stepped shoulders resting on <paramref name="baseY"/>.</summary>
    public static PlacedMask Mound(int xPx, int baseY, int widthPx, int heightRows, Random rng)
    {
        int cols = Math.Max(8, ColsFor(widthPx));
        // Mounds are two to five rows tall, whatever height is asked for.
        int rows = Math.Clamp(heightRows, 2, 5);
        var m = new ShapeMask(cols, rows);
        for (int c = 0; c < cols; c++)
        {
            int h = rows;
            // The outer two columns are two rows shorter and the next column one row shorter,
            // which gives stepped shoulders.
            if (c < 2 || c >= cols - 2) h = Math.Max(1, rows - 2);
            else if (c == 2 || c == cols - 3) h = rows - 1;
            for (int r = rows - h; r < rows; r++) m.Set(c, r, true);
        }
        return new PlacedMask(m, xPx, baseY - rows * Cell);
    }

    /// <summary>A standing pillar: a wide cap over a narrower neck down to the floor.</summary>
    public static PlacedMask Obelisk(int xPx, int floorTopY, int heightPx, Random rng)
    {
        // At least eight rows leaves room under the two-row cap for a visible neck.
        int rows = Math.Max(8, (heightPx + Cell - 1) / Cell);
        int width = 4 + rng.Next(3);
        int neck = 2 + rng.Next(2);
        var m = new ShapeMask(width, rows);
        for (int r = 0; r < 2; r++)
            for (int c = 0; c < width; c++) m.Set(c, r, true);    // two-row cap
        // The neck is centered under the cap; it sits one cell off center when the width minus the
        // neck is odd.
        int lo = (width - neck) / 2;
        for (int r = 2; r < rows; r++)
            for (int c = lo; c < lo + neck; c++) m.Set(c, r, true);
        return new PlacedMask(m, xPx, floorTopY - rows * Cell);
    }

    /// <summary>Points of stone hanging from a ceiling — small and narrow, the middle column longest.</summary>
    public static PlacedMask Stalactite(int xPx, int topY, int widthPx, int lengthPx, Random rng)
    {
        int cols = Math.Clamp(ColsFor(widthPx), 2, 4);
        int rows = Math.Max(3, (lengthPx + Cell - 1) / Cell);
        var m = new ShapeMask(cols, rows);
        for (int c = 0; c < cols; c++)
        {
            // The middle column runs the full length; the others lose 1 to rows/2 rows and stay at
            // least two rows long.
            int len = c == cols / 2 ? rows : Math.Max(2, rows - rng.Next(1, rows / 2 + 1));
            for (int r = 0; r < len; r++) m.Set(c, r, true);
        }
        return new PlacedMask(m, xPx, topY);
    }

    /// <summary>A hazard basin: a 4-row tray whose inner top two rows are left open.</summary>
    public static PlacedMask LiquidTray(int xPx, int lipTopY, int widthPx, Random rng)
    {
        // A width of at least seven columns keeps a basin of three or more columns between the
        // two-column walls.
        int cols = Math.Max(7, ColsFor(widthPx));
        var m = new ShapeMask(cols, 4);
        m.FillRect(0, 0, cols, 4, true);
        for (int c = 2; c < cols - 2; c++) { m.Set(c, 0, false); m.Set(c, 1, false); } // open basin
        return new PlacedMask(m, xPx, lipTopY);
    }

    /// <summary>Cavern pocket — void with a stone rim, the sheltered-gully vocabulary.</summary>
    public static PlacedMask CavernPocket(int xPx, int topY, int widthPx, int heightPx, Random rng)
    {
        int cols = Math.Max(8, ColsFor(widthPx));
        // At least six rows keeps a hollow of at least two rows inside the two-row rim.
        int rows = Math.Max(6, (heightPx + Cell - 1) / Cell);
        var m = new ShapeMask(cols, rows);
        m.FillRect(0, 0, cols, rows, true);
        for (int r = 2; r < rows - 2; r++) for (int c = 2; c < cols - 2; c++) m.Set(c, r, false); // hollow
        int opening = 4 + rng.Next(2);
        // The opening spans opening/2 columns on each side of the middle, so draws of 4 and 5 both
        // cut 4 columns.
        for (int c = cols / 2 - opening / 2; c < cols / 2 + opening / 2; c++)
            for (int r = rows - 2; r < rows; r++) m.Set(c, r, false);    // entrance notch at the bottom middle
        return new PlacedMask(m, xPx, topY);
    }
}
