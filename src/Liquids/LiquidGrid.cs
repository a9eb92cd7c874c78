using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Melreren.Liquids;

/// <summary>
/// Authoritative container state: parallel arrays indexed as index = r * Columns + c,
/// r=0 top. There is no unit object and no render copy; every read/write path goes
/// through this one structure. Zero rendering and zero game-logic dependencies, so the
/// whole container runs headless.
/// </summary>
public sealed class LiquidGrid
{
    private readonly int _columns;
    private readonly int _rows;
    /// <summary>(byte)LiquidKind per cell; 0 = None.</summary>
    private readonly byte[] _type;
    /// <summary>Normalized amount, 0..255 ≈ 0..1. Never a discrete block count or bitmask.</summary>
    private readonly byte[] _fill;
    /// <summary>Presentation-only flow, never per-particle physics.</summary>
    private readonly short[] _flowX;
    private readonly short[] _flowY;
    private bool[] _solid;
    /// <summary>Active-set membership for the cells a tick visits.</summary>
    private bool[] _active;
    /// <summary>Per-tick accumulators; cleared at tick start.</summary>
    private float[] _flowAccX;
    private float[] _flowAccY;
    private List<int> _activeCells = new();

    public const int ParticleCellSize = 12;

    public LiquidGrid(int columns, int rows)
    {
        // Also rejects zero so every index computed later points into non-empty arrays.
        if (columns <= 0 || rows <= 0) throw new ArgumentException("Liquid grid must be non-empty.", nameof(columns));
        _columns = columns;
        _rows = rows;
        int n = columns * rows;
        _type = new byte[n];
        _fill = new byte[n];
        _flowX = new short[n];
        _flowY = new short[n];
        _solid = new bool[n];
        _active = new bool[n];
        _flowAccX = new float[n];
        _flowAccY = new float[n];
    }

    public int Columns => _columns;
    public int Rows => _rows;
    public int CellCount => _columns * _rows;

    public byte[] TypeArray => _type;
    public byte GetFillRaw(int index) => _fill[index];
    public void SetFillRaw(int index, byte fill) => _fill[index] = fill;

    // === Active set ===
    public List<int> ActiveCells => _activeCells;
    public bool IsActive(int index) => _active[index];

    /// <summary>
    /// The _active flag keeps _activeCells free of duplicates when a cell is activated more than
    /// once.
    /// </summary>
    public void Activate(int c, int r)
    {
        if (TryIndex(c, r, out int i) && !_active[i])
        {
            _active[i] = true;
            _activeCells.Add(i);
        }
    }

    /// <summary>
    /// Replaces the membership with exactly the cells to simulate this tick. Clears the OLD list
    /// first so cells that drained last tick stop being visited.
    /// </summary>
    public void SetActiveForTick(IReadOnlyList<int> indices)
    {
        // Clears only the flags of listed cells, so the cost tracks the active set rather than the
        // whole grid.
        for (int i = 0; i < _activeCells.Count; i++) _active[_activeCells[i]] = false;
        _activeCells.Clear();
        for (int i = 0; i < indices.Count; i++)
        {
            int idx = indices[i];
            // Duplicate indices in the input are dropped by the same flag check.
            if (!_active[idx]) { _active[idx] = true; _activeCells.Add(idx); }
        }
    }

    public bool TryIndex(int c, int r, out int index)
    {
        // The unsigned cast rejects negatives and values past the end in one compare each, e.g. c
        // = -1 turns into a huge uint.
        if ((uint)c >= (uint)_columns || (uint)r >= (uint)_rows) { index = -1; return false; }
        index = r * _columns + c;
        return true;
    }

    public LiquidKind KindAt(int c, int r)
    {
        return TryIndex(c, r, out int i) ? (LiquidKind)_type[i] : LiquidKind.None;
    }

    /// <summary>0..1; 0 where the cell is empty or out of bounds.</summary>
    public float FillAt(int c, int r)
    {
        return TryIndex(c, r, out int i) ? _fill[i] / 255f : 0f;
    }

    public bool IsSolid(int c, int r) => TryIndex(c, r, out int i) && _solid[i];

    public bool IsSolid(int index) => _solid[index];

    public void SetSolid(int c, int r, bool solid)
    {
        if (TryIndex(c, r, out int i)) _solid[i] = solid;
    }

    /// <summary>Derives the solid cells from map occupancy.</summary>
    public void InitializeSolids(Func<int, int, bool> solidAt)
    {
        for (int r = 0; r < _rows; r++)
            for (int c = 0; c < _columns; c++)
                _solid[r * _columns + c] = solidAt(c, r);
    }

    // === Mutation ===

    public void SetLiquid(int c, int r, LiquidKind kind, float fill)
    {
        if (!TryIndex(c, r, out int i)) return;
        _type[i] = (byte)kind;
        // Rounds to the nearest step and clamps, e.g. fill 0.5 gives 128, 1.2 gives 255, -0.1
        // gives 0.
        _fill[i] = (byte)Math.Clamp((int)(fill * 255f + 0.5f), 0, 255);
        // Empty cells drop their flow and are not activated; setting None does not remove a cell
        // already in the active set.
        if (kind == LiquidKind.None) { _flowX[i] = 0; _flowY[i] = 0; }
        else Activate(c, r);
    }

    public void ApplyRegion(LiquidRegionData region, LiquidKind kind)
    {
        // Clips the region to the grid, and negative sizes give an empty loop, so an out-of-range
        // region writes nothing.
        int x0 = Math.Max(0, region.X), y0 = Math.Max(0, region.Y);
        int x1 = Math.Min(_columns, region.X + Math.Max(0, region.Width));
        int y1 = Math.Min(_rows, region.Y + Math.Max(0, region.Height));
        for (int r = y0; r < y1; r++)
            for (int c = x0; c < x1; c++)
                SetLiquid(c, r, kind, region.Fill);
    }

    public void Clear()
    {
        Array.Clear(_type);
        Array.Clear(_fill);
        Array.Clear(_flowX);
        Array.Clear(_flowY);
        // Solids are cleared too, so InitializeSolids must run again after Clear.
        Array.Clear(_solid);
        Array.Clear(_active);
        _activeCells.Clear();
    }

    // === Flow accumulators ===

    public Vector2 FlowAt(int c, int r)
    {
        return TryIndex(c, r, out int i)
            ? new Vector2(_flowX[i], _flowY[i])
            : Vector2.Zero;
    }

    public void BeginFlowTick()
    {
        for (int i = 0; i < _type.Length; i++)
        {
            // Decays last tick's flow by 28% each tick, e.g. 1000 becomes 720, so flow fades
            // unless it gets new deltas; the cast truncates toward zero.
            _flowX[i] = (short)(_flowX[i] * 0.72f);
            _flowY[i] = (short)(_flowY[i] * 0.72f);
            _flowAccX[i] = 0f;
            _flowAccY[i] = 0f;
        }
    }

    public void AddFlowDelta(int index, float dxCells, float dyCells)
    {
        _flowAccX[index] += dxCells;
        _flowAccY[index] += dyCells;
    }

    public void CommitFlows(float tickPeriod)
    {
        // Converts cells per tick to px/s, e.g. 12 px over a 0.05 s tick gives 240; the minimum
        // period guards against division by zero.
        float toPxPerS = ParticleCellSize / Math.Max(tickPeriod, 0.0001f);
        for (int i = 0; i < _type.Length; i++)
        {
            // Cells with no delta this tick keep their decayed value untouched.
            if (_flowAccX[i] != 0f || _flowAccY[i] != 0f)
            {
                _flowX[i] = ClampFlow(_flowX[i] + _flowAccX[i] * toPxPerS);
                _flowY[i] = ClampFlow(_flowY[i] + _flowAccY[i] * toPxPerS);
            }
        }
    }

    /// <summary>
    /// Clamped inside the short range so the cast never wraps.
    /// </summary>
    private static short ClampFlow(float v) => (short)Math.Clamp(v, -30000f, 30000f);

    public int CountLiquidCells()
    {
        int count = 0;
        for (int i = 0; i < _type.Length; i++)
            if (_type[i] != 0) count++;
        return count;
    }

    public bool HasLiquidAt(int c, int r, LiquidKind kind)
    {
        // Checks fill as well as kind, so a cell that still has a kind but zero fill counts as
        // dry.
        return KindAt(c, r) == kind && FillAt(c, r) > 0f;
    }
}
