/*
 * Simulates falling and spreading liquid on a cell grid at a fixed tick rate, and reports how
 * liquid and current zones affect a body overlapping it. Each tick copies the grid's byte fill
 * levels into a float mirror, runs sources, drains and due scheduled actions, then moves liquid
 * down and sideways for the grid's active cells in ascending index order, writing each change
 * straight back to the grid bytes. Cells touched during a tick, their neighbours, enabled source
 * cells and filled drain cells become the active set for the next tick. Terrain edits and body
 * sampling resync the mirror first, because the grid bytes hold the stored state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Microsoft.Xna.Framework;

namespace Melreren.Liquids;

public sealed class LiquidSimulator
{
    /// <summary>
    /// Ticks per second of simulated time; each tick covers 1/TickRateHz, about 0.0667 s at 15 Hz.
    /// </summary>
    public const float DefaultTickRateHz = 15.0f;
    private const float MinLateralGradient = 0.02f;
    /// <summary>
    /// A cell below this fill spreads sideways only when it is pressurized.
    /// </summary>
    private const float LateralMinFill = 0.6f;
    /// <summary>
    /// Fill at or above which a cell that was pushed into this tick and could not flow down counts
    /// as pressurized, so it may fill neighbours toward full instead of levelling with them.
    /// </summary>
    private const float PressurizedFill = 0.98f;
    /// <summary>
    /// Moves at or below this are skipped; one byte step of fill is 1/255, about 0.0039, so this is
    /// roughly half a step.
    /// </summary>
    private const float MinTransfer = 0.002f;
    public const int MaxTicksPerUpdate = 8;
    /// <summary>
    /// How many rows SourceHasPool scans downward from a source's front cell.
    /// </summary>
    public const int PoolScanRows = 10;
    public int TickCount { get; private set; }
    public double LastTickMs { get; private set; }
    public float TickRateHz { get; set; } = DefaultTickRateHz;
    /// <summary>
    /// Simulated seconds, advanced by one tick length per Tick; scheduled actions fire against it.
    /// </summary>
    public float Clock { get; private set; }
    public IReadOnlyList<LiquidSourceState> Sources => _sources;
    public IReadOnlyList<LiquidDrainState> Drains => _drains;
    public IReadOnlyList<LiquidCurrentZoneState> Currents => _currents;
    public LiquidGrid Grid => _grid;

    private readonly LiquidGrid _grid;
    private readonly List<LiquidSourceState> _sources;
    private readonly List<LiquidDrainState> _drains;
    private readonly List<LiquidCurrentZoneState> _currents;
    private readonly List<ScheduledAction> _scheduled = [];

    /// <summary>
    /// Float mirror of the grid's byte fills, reloaded by SyncFillCopy; reads within a tick use it
    /// while SetFill keeps the bytes in step.
    /// </summary>
    private float[] _fillF;
    /// <summary>
    /// A cell whose stamp equals _stampId has already been added to _stamps this tick.
    /// </summary>
    private int[] _stamp;
    private int _stampId;
    /// <summary>
    /// Holds the _stampId of the tick in which the cell last received liquid from above or from a
    /// source; ProcessCell compares it with the current id to detect pressure.
    /// </summary>
    private int[] _pushed;
    private float _accumulator;
    /// <summary>
    /// Unique cell indices marked this tick; sorted, they become the grid's active set for the next
    /// tick.
    /// </summary>
    private readonly List<int> _stamps = [];
    /// <summary>
    /// Reused by each drain to collect its cells without allocating.
    /// </summary>
    private readonly List<int> _scratchCells = [];
    // Cache definitions by kind for the per-cell hot loop.
    private readonly LiquidDefinition?[] _defsByKind = new LiquidDefinition?[64];
    private readonly Stopwatch _stopwatch = new();

    public LiquidSimulator(LiquidGrid grid, LiquidRoomSpec spec)
    {
        _grid = grid;
        _fillF = new float[grid.CellCount];
        _stamp = new int[grid.CellCount];
        _pushed = new int[grid.CellCount];
        SyncFillCopy();
        // Definitions are indexed by their kind byte, so every kind value has to be below 64.
        foreach (LiquidDefinition d in LiquidCatalog.All)
            _defsByKind[(int)d.Kind] = d;

        // Sources whose cell falls outside the grid are dropped without error.
        _sources = new List<LiquidSourceState>(spec.Sources.Count);
        foreach (LiquidSourceData s in spec.Sources)
            if (grid.TryIndex(s.CellX, s.CellY, out int index))
                _sources.Add(new LiquidSourceState(s, LiquidCatalog.Require(s.LiquidId), index));
        _drains = [.. spec.Drains.Select(d => new LiquidDrainState(d))];
        _currents = [.. spec.Currents.Select(c => new LiquidCurrentZoneState(c))];
        // Actions go through AddScheduledAction so the list stays sorted by time.
        foreach (ScheduledAction action in spec.ScheduledActions)
            AddScheduledAction(action.Time, action.ActionId, action.TargetId, action.Value);
    }

    public void Update(float dt)
    {
        if (dt <= 0) return;
        _accumulator += dt;
        float delta = 1.0f / TickRateHz;
        // Example at 15 Hz: a 1.0 s frame runs 8 ticks, about 0.53 s, and the check below then
        // drops the rest of the accumulator; guard also reaches 8 when exactly eight ticks fit, so
        // that case resets the leftover fraction too.
        int guard = 0;
        // Fixed-timestep accumulator: a stalled frame must not try to repay an
        // unbounded backlog of ticks.
        while (_accumulator >= delta && guard++ < MaxTicksPerUpdate)
        {
            Tick();
            _accumulator -= delta;
        }
        if (guard >= MaxTicksPerUpdate)
            _accumulator = 0;
    }

    public void Tick()
    {
        _stopwatch.Restart();
        float projectedDt = 1.0f / TickRateHz;
        Clock += projectedDt;
        // The mirror is reloaded before any reads, sources and drains change fills before cells
        // move, and a cell's index is row * Columns + column, so the sorted active list is
        // processed row by row from row 0.
        SyncFillCopy();
        _grid.BeginFlowTick();
        // A new stamp id makes all earlier marks and _pushed entries stale without clearing
        // arrays; on reaching int.MaxValue the stamps are cleared and numbering restarts at 1.
        if (++_stampId == int.MaxValue) { Array.Clear(_stamp); _stampId = 1; }
        _stamps.Clear();

        EmitSources(projectedDt);
        RunDrains(projectedDt);
        FireScheduledActions();

        var active = _grid.ActiveCells;
        active.Sort();
        for (int i = 0; i < active.Count; i++)
            ProcessCell(active[i], projectedDt);

        // Running sources and drain cells that still hold liquid stay active even when nothing
        // moved, so emission and draining carry on next tick.
        foreach (LiquidSourceState source in _sources)
            if (source.Enabled && !source.Exhausted)
                Mark(source.CellIndex);
        foreach (LiquidDrainState drain in _drains)
            if (drain.Enabled)
            {
                Rectangle b = drain.Data.Bounds;
                for (int y = Math.Max(0, b.Y); y < Math.Min(_grid.Rows, b.Y + b.Height); y++)
                    for (int x = Math.Max(0, b.X); x < Math.Min(_grid.Columns, b.X + b.Width); x++)
                    {
                        int id = (y * _grid.Columns) + x;
                        if (_type[id] != (byte)LiquidKind.None && _fillF[id] > 0.0f)
                            Mark(id);
                    }
            }

        // Re-reading the bytes rounds each float fill to its stored 1/255 step, so float and byte
        // state agree before flows are committed.
        _stamps.Sort();
        _grid.SetActiveForTick(_stamps);
        SyncFillCopy();
        _grid.CommitFlows(1.0f / TickRateHz);
        TickCount++;
        LastTickMs = _stopwatch.Elapsed.TotalMilliseconds;
    }

    /// <summary>
    /// Finds the front cell along the dominant axis of the source's direction, horizontal on ties,
    /// then looks down that column for any filled cell, starting at the front row. Example:
    /// direction (1, -2) is vertical and upward, so the scan covers the source's column from one
    /// row above it through eight rows below.
    /// </summary>
    public bool SourceHasPool(LiquidSourceState s)
    {
        LiquidSourceData d = s.Data;
        int fc = d.CellX;
        int fr = d.CellY;
        if (d.DirectionX != 0 || d.DirectionY != 0)
        {
            if (Math.Abs(d.DirectionX) >= Math.Abs(d.DirectionY))
                fc = d.CellX + (d.DirectionX > 0 ? 1 : -1);
            else
                fr = d.CellY + (d.DirectionY > 0 ? 1 : -1);
        }
        for (int y = fr; y < Math.Min(_grid.Rows, fr + PoolScanRows); y++)
            if (_grid.TryIndex(fc, y, out int id) && _fillF[id] > 0.0f)
                return true;
        return false;
    }

    private void EmitSources(float dt)
    {
        foreach (LiquidSourceState source in _sources)
        {
            if (!source.Enabled || source.Exhausted) continue;
            LiquidSourceData d = source.Data;
            if (d.RequiresPoolBelow && !SourceHasPool(source)) continue;

            int idx = source.CellIndex;
            // Emission goes to the front cell, chosen by the same rule as SourceHasPool, when it
            // is in bounds, open and compatible; otherwise it goes into the source's own cell.
            if (d.DirectionX != 0 || d.DirectionY != 0)
            {
                int fc = d.CellX;
                int fr = d.CellY;
                if (Math.Abs(d.DirectionX) >= Math.Abs(d.DirectionY))
                    fc = d.CellX + (d.DirectionX > 0 ? 1 : -1);
                else
                    fr = d.CellY + (d.DirectionY > 0 ? 1 : -1);
                if (_grid.TryIndex(fc, fr, out int fid) && !_grid.IsSolid(fc, fr) && Compatible((byte)source.Definition.Kind, _type[fid]))
                    idx = fid;
            }
            // A target already holding a different kind receives nothing this tick.
            if (_fillF[idx] > 0.0f && !Compatible((byte)source.Definition.Kind, _type[idx])) continue;

            float space = 1.0f - _fillF[idx];
            // Example: rate 3 and pressure 1 at 15 Hz give 0.2 per tick; a cell at 0.9 takes only
            // 0.1, and a finite source with 0.05 left emits 0.05.
            float amount = Math.Min(d.EmissionRate * d.Pressure * dt, space);
            if (!d.Infinite)
                amount = Math.Min(amount, source.RemainingVolume);
            if (amount <= 0.0f) continue;

            AddLiquid(idx, source.Definition.Kind, amount);
            MarkNeighbors(idx);
            if (!d.Infinite)
            {
                source.Consume(amount);
                // Once the remaining volume is about zero the source switches off; Enable can set
                // it again, but EmitSources and Tick skip it while it is exhausted.
                if (source.Exhausted) source.Disable();
            }
        }
    }

    private void RunDrains(float dt)
    {
        foreach (LiquidDrainState drain in _drains.Where(d => d.Enabled))
        {
            Rectangle b = drain.Data.Bounds;
            _scratchCells.Clear();
            for (int y = Math.Max(0, b.Y); y < Math.Min(_grid.Rows, b.Y + b.Height); y++)
                for (int x = Math.Max(0, b.X); x < Math.Min(_grid.Columns, b.X + b.Width); x++)
                {
                    int id = (y * _grid.Columns) + x;
                    if (_type[id] != (byte)LiquidKind.None && _fillF[id] > 0.0f && drain.Accepts((LiquidKind)_type[id]))
                        _scratchCells.Add(id);
                }
            if (_scratchCells.Count == 0) continue;
            // The drain rate is split evenly across qualifying cells; a cell holding less than its
            // share gives up all it has and the shortfall is not passed on. Example: rate 3 at 15
            // Hz over 4 cells removes up to 0.05 from each.
            float drained = (drain.Data.DrainRate * dt) / _scratchCells.Count;
            for (int i = 0; i < _scratchCells.Count; i++)
            {
                int id = _scratchCells[i];
                float amount = Math.Min(_fillF[id], drained);
                if (amount <= 0.0f) continue;
                // Emptied cells keep their kind byte here; ProcessCell resets them to no liquid
                // when it reaches them at zero fill.
                SetFill(id, _fillF[id] - amount);
                MarkNeighbors(id);
            }
        }
    }

    public int ScheduledActionCount => _scheduled.Count;

    private void FireScheduledActions()
    {
        // Because the list is sorted, the loop stops at the first action not yet due, and several
        // due actions fire in list order within one tick.
        while (_scheduled.Count > 0 && _scheduled[0].Time <= Clock)
        {
            ScheduledAction a = _scheduled[0];
            _scheduled.RemoveAt(0);
            ExecuteAction(a.ActionId, a.TargetId, a.Value);
        }
    }

    public void AddScheduledAction(float time, string actionId, string targetId, float value)
    {
        // Negative times are clamped to zero, so such actions fire on the first tick.
        var action = new ScheduledAction(Math.Max(0.0f, time), actionId, targetId, value);
        int index = _scheduled.Count;
        // Inserting before the first strictly later action keeps actions with equal times in the
        // order they were added.
        for (int i = 0; i < _scheduled.Count; i++)
        {
            if (_scheduled[i].Time > action.Time)
            {
                index = i;
                break;
            }
        }
        _scheduled.Insert(index, action);
    }

    private void ExecuteAction(string actionId, string targetId, float value)
    {
        // Unknown action ids or targets are ignored; only set_current_strength uses value.
        switch (actionId)
        {
            case "enable_liquid_source":
                if (TryGetSource(targetId, out LiquidSourceState source))
                    source.Enable();
                break;
            case "disable_liquid_source":
                if (TryGetSource(targetId, out source))
                    source.Disable();
                break;
            case "enable_liquid_drain":
                if (TryGetDrain(targetId, out LiquidDrainState drain))
                    drain.Enable();
                break;
            case "disable_liquid_drain":
                if (TryGetDrain(targetId, out drain))
                    drain.Disable();
                break;
            case "set_current_strength":
                if (TryGetCurrent(targetId, out LiquidCurrentZoneState current))
                    current.SetStrength(value);
                break;
        }
    }

    /// <summary>
    /// Linear search for the first source with a matching id; on a miss the out value is null.
    /// TryGetDrain and TryGetCurrent follow the same pattern.
    /// </summary>
    public bool TryGetSource(string id, out LiquidSourceState source)
    {
        for (int i = 0; i < _sources.Count; i++)
        {
            if (_sources[i].Data.Id != id) continue;
            source = _sources[i];
            return true;
        }
        source = null!;
        return false;
    }

    public bool TryGetDrain(string id, out LiquidDrainState drain)
    {
        for (int i = 0; i < _drains.Count; i++)
        {
            if (_drains[i].Data.Id != id) continue;
            drain = _drains[i];
            return true;
        }
        drain = null!;
        return false;
    }

    public bool TryGetCurrent(string id, out LiquidCurrentZoneState current)
    {
        for (int i = 0; i < _currents.Count; i++)
        {
            if (_currents[i].Data.Id != id) continue;
            current = _currents[i];
            return true;
        }
        current = null!;
        return false;
    }

    /// <summary>
    /// Live view of the grid's kind bytes, so writes through it change the grid directly, while
    /// fills go through SetFill.
    /// </summary>
    private byte[] _type => _grid.TypeArray;

    private void ProcessCell(int i, float dt)
    {
        if (_grid.IsSolid(i)) return;
        int rawType = _type[i];
        if (rawType == (byte)LiquidKind.None) return;
        if (_defsByKind[rawType] is not LiquidDefinition def) return;
        float fill = _fillF[i];
        // A typed cell whose fill has reached zero is reset to no liquid and not processed
        // further.
        if (fill <= 0.0f) { _grid.SetLiquid(i % _grid.Columns, i / _grid.Columns, LiquidKind.None, 0.0f); return; }

        int column = i % _grid.Columns;
        int row = i / _grid.Columns;
        bool flowedDown = false;
        // Downward flow comes first: the amount is the least of the cell's fill, FlowRate * (1 -
        // Viscosity) * dt and the room below, and it must exceed MinTransfer. Example: FlowRate 6
        // and Viscosity 0.5 at 15 Hz give 0.2 per tick.
        if (row + 1 < _grid.Rows)
        {
            int below = i + _grid.Columns;
            if (!_grid.IsSolid(below) && Compatible(rawType, _type[below]))
            {
                float space = 1.0f - _fillF[below];
                float amount = Math.Min(fill, def.FlowRate * (1.0f - def.Viscosity) * dt);
                amount = Math.Min(amount, space);
                if (amount > MinTransfer && space > 0.0f)
                {
                    Transfer(i, below, amount);
                    flowedDown = true;
                    fill = _fillF[i];
                }
            }
        }
        if (fill <= 0.0f) return;

        // Pressurized means near full, unable to flow down this tick, and pushed into this tick
        // from above or by a source.
        bool pressurized = fill >= PressurizedFill && !flowedDown && _pushed[i] == _stampId;
        if (!pressurized && fill < LateralMinFill) return;
        // Example: HorizontalSpread 4, Viscosity 0.5, 15 Hz and fill 0.9 give a budget of 0.12,
        // shared by both sides.
        float lateral = def.HorizontalSpread * (1.0f - def.Viscosity) * dt * fill;
        if (lateral <= 0.0f) return;

        int left = column > 0 ? i - 1 : -1;
        int right = column + 1 < _grid.Columns ? i + 1 : -1;
        int first = -1;
        int second = -1;
        // With both sides open, a current zone with a horizontal component picks the order,
        // setting rightFirst when it points left, and rightFirst makes the left neighbour go
        // first; without a zone, left goes first when its fill is no higher than the right's.
        if (left >= 0 && right >= 0)
        {
            bool rightFirst;
            LiquidCurrentZoneState? zone = LiquidZoneAt(i);
            if (zone != null && Math.Abs(zone.Direction.X) > 0.001f) rightFirst = zone.Direction.X < 0;
            else rightFirst = _fillF[left] <= _fillF[right];
            if (rightFirst) { first = left; second = right; }
            else { first = right; second = left; }
        }
        else if (left >= 0) first = left;
        else first = right;
        for (int pass = 0; pass < 2; pass++)
        {
            int n = pass == 0 ? first : second;
            if (n < 0 || lateral <= MinTransfer) break;
            if (_grid.IsSolid(n) || !Compatible(rawType, _type[n])) continue;
            float nf = _fillF[n];
            if (nf >= 0.999f) continue;
            float amount;
            // Pressurized cells push up to the neighbour's full room; others move half the
            // difference, which levels the pair and moves nothing toward a fuller neighbour.
            // Example: 0.9 beside 0.3 offers 0.3, capped by a budget of 0.12.
            if (pressurized)
                amount = Math.Min(lateral, 1.0f - nf);
            else
                amount = Math.Min(lateral, (fill - nf) * 0.5f);
            if (amount <= MinTransfer) continue;
            Transfer(i, n, amount);
            lateral -= amount;
            fill = _fillF[i];
        }
    }

    private void Transfer(int from, int to, float amount)
    {
        float moved = Math.Min(_fillF[from], amount);
        if (moved <= 0.0f) return;
        // The target is capped at full, so callers limit amount to its room; an empty target takes
        // the source's kind.
        if (_type[to] == (byte)LiquidKind.None) _type[to] = _type[from];
        SetFill(from, _fillF[from] - moved);
        SetFill(to, Math.Min(1.0f, _fillF[to] + moved));
        MarkNeighbors(from);
        MarkNeighbors(to);
        int dx = (to % _grid.Columns) - (from % _grid.Columns);
        int dy = (to / _grid.Columns) - (from / _grid.Columns);
        // Downward moves stamp the target for the pressure check, and the flow delta is the
        // direction step times the amount moved, for example (0, 0.2) for 0.2 moving down.
        if (dy > 0) _pushed[to] = _stampId;
        _grid.AddFlowDelta(from, dx * moved, dy * moved);
    }

    /// <summary>
    /// Marks the cell and each in-bounds neighbour of its four for the next tick's active set.
    /// </summary>
    private void MarkNeighbors(int i)
    {
        Mark(i);
        int column = i % _grid.Columns;
        int row = i / _grid.Columns;
        if (row + 1 < _grid.Rows) Mark(i + _grid.Columns);
        if (row > 0) Mark(i - _grid.Columns);
        if (column > 0) Mark(i - 1);
        if (column + 1 < _grid.Columns) Mark(i + 1);
    }

    private void AddLiquid(int i, LiquidKind kind, float amount)
    {
        // The cell takes the new kind only when it is untyped or empty; setting _pushed lets a
        // full source cell count as pressurized.
        if (_type[i] == (byte)LiquidKind.None || _fillF[i] <= 0.0f) _type[i] = (byte)kind;
        SetFill(i, Math.Min(1.0f, _fillF[i] + amount));
        _pushed[i] = _stampId;
    }

    /// <summary>
    /// Clamps to 0..1 and writes the rounded byte at once, so the grid holds the latest value at
    /// 1/255 resolution. Example: 0.5 is stored as 128.
    /// </summary>
    private void SetFill(int i, float value)
    {
        _fillF[i] = Math.Clamp(value, 0.0f, 1.0f);
        _grid.SetFillRaw(i, (byte)Math.Round(_fillF[i] * 255));
    }

    /// <summary>
    /// Overwrites the floats from the bytes, dropping precision finer than a byte step; runs at the
    /// start and end of each tick and before terrain edits and sampling.
    /// </summary>
    private void SyncFillCopy()
    {
        for (int i = 0; i < _fillF.Length; i++)
            _fillF[i] = _grid.GetFillRaw(i) / 255.0f;
    }

    /// <summary>
    /// Untyped on either side mixes with anything; otherwise both cells must hold the same kind.
    /// </summary>
    private static bool Compatible(int a, int b) => a == (byte)LiquidKind.None || b == (byte)LiquidKind.None || a == b;

    /// <summary>
    /// Returns the first zone in list order that affects liquid, has a nonzero direction and
    /// contains the cell, with Bounds read in cell units.
    /// </summary>
    private LiquidCurrentZoneState? LiquidZoneAt(int i)
    {
        int x = i % _grid.Columns;
        int y = i / _grid.Columns;
        foreach (LiquidCurrentZoneState c in _currents)
        {
            if (!c.Data.AffectLiquid || !c.HasForce) continue;
            Rectangle b = c.Data.Bounds;
            if (x >= b.X && x < b.X + b.Width && y >= b.Y && y < b.Y + b.Height)
                return c;
        }
        return null;
    }

    private void Mark(int i)
    {
        if (_stamp[i] == _stampId) return;
        _stamp[i] = _stampId;
        _stamps.Add(i);
    }

    /// <summary>
    /// Corners are inclusive and clamped to the grid; the opened cells plus a two-cell margin are
    /// activated so nearby liquid starts moving.
    /// </summary>
    public void OnTerrainOpened(int c0, int r0, int c1, int r1)
    {
        SyncFillCopy();
        c0 = Math.Clamp(c0, 0, _grid.Columns - 1);
        r0 = Math.Clamp(r0, 0, _grid.Rows - 1);
        c1 = Math.Clamp(c1, 0, _grid.Columns - 1);
        r1 = Math.Clamp(r1, 0, _grid.Rows - 1);
        for (int y = r0; y <= r1; y++)
            for (int x = c0; x <= c1; x++)
                _grid.SetSolid(x, y, false);
        for (int y = Math.Max(0, r0 - 2); y <= Math.Min(_grid.Rows - 1, r1 + 2); y++)
            for (int x = Math.Max(0, c0 - 2); x <= Math.Min(_grid.Columns - 1, c1 + 2); x++)
                _grid.Activate(x, y);
    }

    /// <summary>
    /// Each newly solid cell that still holds liquid has it pushed out to open neighbours right
    /// away.
    /// </summary>
    public void OnTerrainClosed(int c0, int r0, int c1, int r1)
    {
        SyncFillCopy();
        c0 = Math.Clamp(c0, 0, _grid.Columns - 1);
        r0 = Math.Clamp(r0, 0, _grid.Rows - 1);
        c1 = Math.Clamp(c1, 0, _grid.Columns - 1);
        r1 = Math.Clamp(r1, 0, _grid.Rows - 1);
        for (int y = r0; y <= r1; y++)
            for (int x = c0; x <= c1; x++)
            {
                int id = (y * _grid.Columns) + x;
                _grid.SetSolid(x, y, true);
                if (_type[id] != (byte)LiquidKind.None && _fillF[id] > 0.0f)
                    ResolveBlockedCell(id);
            }
    }

    /// <summary>
    /// Pushes liquid out below, then left, right and above, each neighbour taking up to its room,
    /// until the cell is empty; what does not fit stays in the solid cell. Neighbours are activated
    /// directly because marks from Transfer land in _stamps, which the next Tick clears first.
    /// </summary>
    private void ResolveBlockedCell(int i)
    {
        int kind = _type[i];
        int c = i % _grid.Columns;
        int r = i / _grid.Columns;
        int[] neighbors = [
            r + 1 < _grid.Rows ? i + _grid.Columns : -1,
            c > 0 ? i - 1 : -1,
            c + 1 < _grid.Columns ? i + 1 : -1,
            r > 0 ? i - _grid.Columns : -1
        ];
        for (int n = 0; n < neighbors.Length && _fillF[i] > 0.0f; n++)
        {
            int j = neighbors[n];
            if (j < 0 || _grid.IsSolid(j) || !Compatible(kind, _type[j])) continue;
            float room = 1.0f - _fillF[j];
            Transfer(i, j, Math.Min(_fillF[i], room));
            _grid.Activate(j % _grid.Columns, j / _grid.Columns);
        }
    }

    /// <summary>
    /// Converts the pixel rectangle to 12-pixel cells; subtracting 1 from Right and Bottom keeps an
    /// edge on a cell boundary out. Example: X 0 and width 24 cover columns 0 and 1.
    /// </summary>
    public LiquidEnvironment SampleBody(Rectangle bodyPx, bool usePlayerZones)
    {
        SyncFillCopy();
        int ts = 12;
        int left = Math.Max(0, (int)Math.Floor(bodyPx.Left / (float)ts));
        int top = Math.Max(0, (int)Math.Floor(bodyPx.Top / (float)ts));
        int right = Math.Min(_grid.Columns - 1, (int)Math.Floor((bodyPx.Right - 1f) / ts));
        int bottom = Math.Min(_grid.Rows - 1, (int)Math.Floor((bodyPx.Bottom - 1f) / ts));
        // Fill is summed per kind byte; below a total of 0.1 the body counts as out of liquid,
        // otherwise the kind with most volume wins, the lower kind on ties.
        var volume = new float[7];
        for (int y = top; y <= bottom; y++)
            for (int x = left; x <= right; x++)
            {
                int id = (y * _grid.Columns) + x;
                if (!_grid.IsSolid(id) && _type[id] != (byte)LiquidKind.None) volume[_type[id]] += _fillF[id];
            }
        float total = 0.0f;
        for (int i = 1; i < volume.Length; i++) total += volume[i];
        int type = 0;
        if (total >= 0.1f)
        {
            float max = -1.0f;
            for (int i = 1; i < volume.Length; i++) if (volume[i] > max) { max = volume[i]; type = i; }
        }
        Vector2 current = SumZoneForce(bodyPx, usePlayerZones);
        // Out of liquid the body still gets the raw zone force; in liquid it is scaled by the
        // kind's CurrentForceMultiplier.
        if (type == 0) return new LiquidEnvironment { CurrentForce = current };
        if (_defsByKind[type] is not LiquidDefinition def) return new LiquidEnvironment { CurrentForce = current };
        // Two full cells of volume give the full effect. Example: 1.0 volume of a kind with
        // MoveSpeedMultiplier 0.5 gives amount 0.5 and a multiplier of 0.75.
        float amount = Math.Clamp(volume[type] / 2.0f, 0.0f, 1.0f);
        return new LiquidEnvironment
        {
            InLiquid = true,
            Kind = (byte)type,
            MoveMultiplier = Lerp(1.0f, def.MoveSpeedMultiplier, amount),
            JumpMultiplier = Lerp(1.0f, def.JumpMultiplier, amount),
            DashMultiplier = Lerp(1.0f, def.DashMultiplier, amount),
            DamagePerSecond = def.DamagePerSecond,
            CurrentForce = current * def.CurrentForceMultiplier
        };
    }

    /// <summary>
    /// Adds direction times strength for each zone with force and positive strength that applies to
    /// players or enemies, as chosen, and overlaps the body; overlapping zones add up, with zone
    /// cells scaled by 12 pixels.
    /// </summary>
    private Vector2 SumZoneForce(Rectangle bodyPx, bool usePlayerZones)
    {
        int ts = 12;
        var total = Vector2.Zero;
        foreach (LiquidCurrentZoneState c in _currents)
        {
            if (!c.HasForce || c.Strength <= 0.0f || (usePlayerZones ? !c.Data.AffectPlayer : !c.Data.AffectEnemies)) continue;
            var zone = new Rectangle(c.Data.X * ts, c.Data.Y * ts, c.Data.Width * ts, c.Data.Height * ts);
            if (zone.Intersects(bodyPx))
                total += c.Direction * c.Strength;
        }
        return total;
    }

    private static float Lerp(float a, float b, float t) => a + (b - a) * t;

    /// <summary>
    /// A source starts enabled only when StartEnabled is set and TriggerId is empty; otherwise only
    /// Enable turns it on.
    /// </summary>
    public sealed class LiquidSourceState
    {
        public LiquidSourceState(LiquidSourceData data, LiquidDefinition definition, int cellIndex)
        {
            _data = data;
            _definition = definition;
            CellIndex = cellIndex;
            Enabled = data.StartEnabled && string.IsNullOrEmpty(data.TriggerId);
            RemainingVolume = data.MaxVolume;
        }
        public LiquidSourceData Data => _data;
        public LiquidDefinition Definition => _definition;
        public int CellIndex { get; }
        public bool Enabled { get; private set; }
        public float RemainingVolume { get; private set; }
        /// <summary>
        /// Finite sources count as exhausted within 0.0001 of zero, so float residue does not keep
        /// them running.
        /// </summary>
        public bool Exhausted => !_data.Infinite && RemainingVolume <= 0.0001f;
        internal void Enable() => Enabled = true;
        internal void Disable() => Enabled = false;
        internal void Consume(float amount) => RemainingVolume -= amount;
        private readonly LiquidSourceData _data;
        private readonly LiquidDefinition _definition;
    }

    /// <summary>
    /// An empty accepted list means every kind is accepted.
    /// </summary>
    public sealed class LiquidDrainState
    {
        public LiquidDrainState(LiquidDrainData data)
        {
            _data = data;
            Enabled = data.StartEnabled && string.IsNullOrEmpty(data.TriggerId);
            _accepted = [];
            if (data.AcceptedLiquidIds != null)
                foreach (string id in data.AcceptedLiquidIds) _accepted.Add(LiquidCatalog.Require(id).Kind);
        }
        public LiquidDrainData Data => _data;
        public bool Enabled { get; private set; }
        public bool AcceptsAll => _accepted.Count == 0;
        public bool Accepts(LiquidKind kind) => AcceptsAll || _accepted.Contains(kind);
        internal void Enable() => Enabled = true;
        internal void Disable() => Enabled = false;
        private readonly LiquidDrainData _data;
        private readonly HashSet<LiquidKind> _accepted;
    }
    public sealed class LiquidCurrentZoneState
    {
        public LiquidCurrentZoneState(LiquidCurrentData data)
        {
            _data = data;
            Strength = data.Strength;
        }
        public LiquidCurrentData Data => _data;
        public float Strength { get; private set; }
        /// <summary>
        /// Unit vector of the data direction, or zero when its length is under 0.001.
        /// </summary>
        public Vector2 Direction => Normalize(_data.DirectionX, _data.DirectionY);
        public bool HasForce => Math.Abs(_data.DirectionX) > 0.001f || Math.Abs(_data.DirectionY) > 0.001f;
        /// <summary>
        /// Strength set by actions is clamped to 0..500, while the initial value from data is taken
        /// as given.
        /// </summary>
        internal void SetStrength(float value) => Strength = Math.Clamp(value, 0.0f, 500.0f);
        private static Vector2 Normalize(float x, float y)
        { float m = (float)Math.Sqrt((x * x) + (y * y)); return m < 0.001f ? Vector2.Zero : new Vector2(x / m, y / m); }
        private readonly LiquidCurrentData _data;
    }

    public sealed record ScheduledAction(float Time, string ActionId, string TargetId, float Value);
}
