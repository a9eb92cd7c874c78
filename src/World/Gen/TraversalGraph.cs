namespace Melreren.World.Gen;

using Microsoft.Xna.Framework;

/// <summary>A horizontal-line surface segment — the graph's node (BSP_STRUCTURES.md §5.6's unit).</summary>
public sealed class SurfaceSegment
{
    public int X0 { get; init; }
    public int X1 { get; init; }
    public int Y { get; init; }
    public string Kind { get; set; } = "";
}

/// <summary>
/// The layout model no placement is permitted to violate (§1.4, §5.7): surfaces are NODES, and an
/// edge exists where the body can reach one from another under the movement numbers.
/// Built from what was STAMPED (drawn); placement QUERIES it for feasibility.
/// </summary>
public sealed class TraversalGraph
{
    private const int Cell = 12;
    private readonly bool[,] _solid;
    private List<int>[] _adjacency;

    private readonly List<(int X0, int Y0, int X1, int Y1, string Kind)> _stamps =
        new List<(int, int, int, int, string)>();
    public int WidthPx { get; }
    public int HeightPx { get; }
    public List<SurfaceSegment> Segments { get; } = new List<SurfaceSegment>();

    public TraversalGraph(int widthPx, int heightPx)
    {
        WidthPx = widthPx; HeightPx = heightPx;
        _solid = new bool[(widthPx + Cell - 1) / Cell, (heightPx + Cell - 1) / Cell];
    }

    public void Stamp(PlacedMask placed, string kind)
    {
        var m = placed.Mask;
        for (int r = 0; r < m.Rows; r++)
            for (int c = 0; c < m.Columns; c++)
                if (m.Get(c, r))
                {
                    // Pixel origins are divided down to the grid, so an origin that is not a
                    // multiple of 12 snaps left and up to its cell.
                    int cc = placed.OriginX / Cell + c, rr = placed.OriginY / Cell + r;
                    // Cells outside the room are dropped, but the stamp rectangle below keeps its
                    // full, unclipped extent.
                    if (cc >= 0 && rr >= 0 && cc < _solid.GetLength(0) && rr < _solid.GetLength(1))
                        _solid[cc, rr] = true;
                }
        _stamps.Add((placed.OriginX, placed.OriginY, placed.OriginX + m.Columns * Cell,
            placed.OriginY + m.Rows * Cell, kind));
    }

    public void BuildSegments()
    {
        // Clearing the adjacency forces a rebuild; otherwise a stale list of the same length could
        // be reused.
        _adjacency = null;
        Segments.Clear();
        int cols = _solid.GetLength(0), rows = _solid.GetLength(1);
        for (int r = 0; r < rows; r++)
        {
            int start = -1;
            for (int c = 0; c < cols; c++)
            {
                bool surface = IsSurface(c, r);
                if (surface && start < 0) start = c;
                // A run is closed on the first non-surface cell or at the last column; the end X
                // reaches one cell further only when the last column is itself a surface.
                if ((!surface || c + 1 == cols) && start >= 0)
                {
                    Segments.Add(new SurfaceSegment
                    {
                        X0 = start * Cell, X1 = (c + (surface && c + 1 == cols ? 1 : 0)) * Cell,
                        Y = r * Cell, Kind = KindAt(start * Cell + Cell / 2, r * Cell),
                    });
                    start = surface ? c + 1 : -1;
                }
            }
        }
    }

    /// <summary>A stand position: solid with empty above.</summary>
    private bool IsSurface(int c, int r) => _solid[c, r] && (r == 0 || !_solid[c, r - 1]);

    /// <summary>The kind of the latest stamp covering this point, or empty when none does.</summary>
    private string KindAt(int x, int y)
    {
        // Scanning newest first lets a later stamp override the kind of an earlier one where they
        // overlap.
        for (int i = _stamps.Count - 1; i >= 0; i--)
        {
            var s = _stamps[i];
            if (x >= s.X0 && x < s.X1 && y >= s.Y0 && y < s.Y1) return s.Kind;
        }
        return "";
    }

    /// <summary>Whether a body standing on <paramref name="a"/> can reach <paramref name="b"/>: rises
    /// beyond 95% of the double-jump height and horizontal gaps over 340 px are refused; upward or level
    /// moves need a single or double jump arc, downward moves a drop or a single jump arc.</summary>
    public static bool Feasible(SurfaceSegment a, SurfaceSegment b)
    {
        // Only one of the two gaps can be positive; overlapping segments give a gap of 0.
        int gap = Math.Max(0, b.X0 - a.X1), gap2 = Math.Max(0, a.X0 - b.X1);
        int hGap = Math.Max(gap, gap2);
        int rise = a.Y - b.Y;
        // A rise counts upward because screen Y grows downward, so a target with a smaller Y is
        // higher.
        if (rise > TraversalMetrics.DoubleJumpHeight * 0.95f) return false;
        if (hGap > 340) return false;

        if (rise >= 0)
            return TraversalMetrics.CanSingleJump(hGap, rise) || TraversalMetrics.CanDoubleJump(hGap, rise);
        // Reachability is one-directional; the return trip is judged from the other segment.
        return TraversalMetrics.CanDrop(hGap, -rise) || TraversalMetrics.CanSingleJump(hGap, rise);
    }

    private void EnsureAdjacency()
    {
        // The cache is kept only while the segment count is unchanged; BuildSegments sets it to
        // null to force a rebuild.
        if (_adjacency != null && _adjacency.Length == Segments.Count) return;
        int n = Segments.Count;
        _adjacency = new List<int>[n];
        for (int i = 0; i < n; i++) _adjacency[i] = new List<int>();
        for (int i = 0; i < n; i++)
            for (int j = i + 1; j < n; j++)
            {
                // Both directions are tested separately, because a drop can be feasible where the
                // climb back is not.
                if (Feasible(Segments[i], Segments[j])) _adjacency[i].Add(j);
                if (Feasible(Segments[j], Segments[i])) _adjacency[j].Add(i);
            }
    }

    /// <summary>
    /// The segments a body standing on <paramref name="fromIndex"/> can reach through feasible edges,
    /// breadth-first. When <paramref name="allowed"/> is given, the search neither starts from nor
    /// passes through segments outside it.
    /// </summary>
    public List<int> ComputeReachable(int fromIndex, IReadOnlySet<int> allowed = null)
    {
        var result = new List<int>();
        EnsureAdjacency();
        if (fromIndex < 0 || fromIndex >= Segments.Count
            || (allowed != null && !allowed.Contains(fromIndex))) return result;
        var visited = new bool[Segments.Count];
        var queue = new Queue<int>();
        // Marking a segment visited when it is enqueued, not when it is dequeued, keeps each
        // segment to a single entry in the result.
        queue.Enqueue(fromIndex); visited[fromIndex] = true;
        while (queue.Count > 0)
        {
            int cur = queue.Dequeue();
            result.Add(cur);
            foreach (int nxt in _adjacency[cur])
                if (!visited[nxt] && (allowed == null || allowed.Contains(nxt)))
                { visited[nxt] = true; queue.Enqueue(nxt); }
        }
        return result;
    }

    /// <summary>Mechanical reachability all the way from <paramref name="from"/> to
    /// <paramref name="to"/> through the same traversal edges — "no pit without
    /// pathing: is_reachable(entry, exit)".</summary>
    public bool PathExists(SurfaceSegment from, SurfaceSegment to)
    {
        int ia = IndexOf(from), ib = IndexOf(to);
        if (ia < 0 || ib < 0) return false;
        if (ia == ib) return true;
        // This search ignores any allowed set, so every segment can be part of the path.
        foreach (int i in ComputeReachable(ia)) if (i == ib) return true;
        return false;
    }

    /// <summary>
    /// Matching uses reference equality, so an equal segment copied from elsewhere is not found.
    /// </summary>
    public int IndexOf(SurfaceSegment s)
    {
        for (int i = 0; i < Segments.Count; i++)
            if (ReferenceEquals(Segments[i], s)) return i;
        return -1;
    }

    public bool RectClear(int x, int y, int w, int h)
    {
        // The rectangle is clipped to the grid, so any part lying outside the room counts as
        // clear.
        int c0 = Math.Max(0, x / Cell), r0 = Math.Max(0, y / Cell);
        int c1 = Math.Min(_solid.GetLength(0) - 1, (x + w - 1) / Cell), r1 = Math.Min(_solid.GetLength(1) - 1, (y + h - 1) / Cell);
        for (int r = r0; r <= r1; r++)
            for (int c = c0; c <= c1; c++)
                if (_solid[c, r]) return false;
        return true;
    }

    /// <summary>Vertical stand room above a surface — to the first solid cell above, lowest column wins.</summary>
    public int VerticalClearance(int x0, int x1, int surfaceY)
    {
        int c0 = Math.Max(0, x0 / Cell), c1 = Math.Min(_solid.GetLength(0) - 1, (x1 - 1) / Cell);
        int best = int.MaxValue;
        for (int c = c0; c <= c1; c++)
        {
            // The scan walks up from the cell just above the surface; a clear column gives r = -1,
            // so the clearance is the full distance to the room top.
            int r = surfaceY / Cell - 1;
            while (r >= 0 && !_solid[c, r]) r--;
            int clear = surfaceY - (r + 1) * Cell;
            if (clear < best) best = clear;
        }
        // If no column was scanned, the full room height is returned.
        return best == int.MaxValue ? HeightPx : best;
    }

    /// <summary>Encounter zones on walkable segments, kept clear of the excluded rectangles.</summary>
    public List<SpawnZone> CollectZones(IReadOnlyList<Rectangle> excluded)
    {
        var zones = new List<SpawnZone>();
        foreach (var s in Segments)
        {
            if (s.X1 - s.X0 < 84) continue;                   // too narrow to hold a zone
            // Exclusions only cut a segment when they overlap a band 24 px above and below its
            // surface.
            int yTop = s.Y - 24, yBot = s.Y + 24;
            var cuts = new List<(int, int)>();
            foreach (var e in excluded)
                if (e.Y <= yBot && e.Bottom >= yTop)
                    cuts.Add((Math.Max(s.X0, e.X), Math.Min(s.X1, e.Right)));
            // One cell is trimmed from each end, and each cut is kept 8 px away from the zone;
            // pieces under 60 px are dropped.
            int from = s.X0 + Cell, to = s.X1 - Cell;
            foreach (var (cx0, cx1) in cuts.OrderBy(c => c.Item1))
            {
                // Cuts are taken in order of their left edge; a cut that ends before the current
                // start is skipped.
                if (cx1 <= from) continue;
                int hi = Math.Min(cx0 - 8, to);
                if (hi - from >= 60)
                    zones.Add(new SpawnZone { X0 = from, X1 = hi, Y = s.Y, Clearance = VerticalClearance(from, hi, s.Y) });
                from = Math.Max(from, cx1 + 8);
            }
            if (to - from >= 60)
                zones.Add(new SpawnZone { X0 = from, X1 = to, Y = s.Y, Clearance = VerticalClearance(from, to, s.Y) });
        }
        return zones;
    }
}
