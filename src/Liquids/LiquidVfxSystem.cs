/*
 * Turns liquid simulator state into particles each frame. It makes drips at active sources, splash
 * bursts where a cell filled since the last frame and landed on something, and foam and mist at
 * exposed liquid surfaces. Update runs drips, splashes and ambient effects in that order, and
 * per-frame caps limit how many particles each pass spawns. Splash detection compares current fill
 * with a per-cell snapshot that is refreshed after every splash pass. The surface and falling-cell
 * lists are rebuilt only every 0.25 seconds. Positions assume 12-unit cells.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Melreren.Particles;

namespace Melreren.Liquids;

/// <summary>
/// Bridges liquids and the particle engine; this system never owns GPU resources.
/// </summary>
public sealed class LiquidVfxSystem
{
    /// <summary>
    /// Caps apply per Update call, bounding particle spawning even when much of the grid changes at
    /// once.
    /// </summary>
    private const int MaxSplashEventsPerFrame = 12;
    private const int MaxDripsPerFrame = 8;
    private const int MaxAmbientPerFrame = 4;
    /// <summary>
    /// Each active source drips once per 0.15 seconds of accumulated time.
    /// </summary>
    private const float DripInterval = 0.15f;
    private const float SurfaceScanInterval = 0.25f;

    private readonly LiquidSimulator _sim;
    private readonly ParticleManager _particles;
    private readonly Random _rng;
    /// <summary>
    /// Holds the fill bytes from the previous frame. It is seeded from the grid at construction so
    /// liquid that already exists is not treated as a new splash on the first frame.
    /// </summary>
    private readonly byte[] _prevFill;
    /// <summary>
    /// Indexed by the source's position in the simulator's list. Math.Max keeps the array non-empty
    /// when there are no sources.
    /// </summary>
    private readonly float[] _dripTimer;
    private float _scanTimer;
    private readonly List<int> _surfaceCells = new();
    private readonly List<int> _fallCells = new();
    /// <summary>
    /// A surface cell whose downward flow is at least 120 also goes on the falling list and emits
    /// mist.
    /// </summary>
    private const short FallFlowForMist = 120;

    public LiquidVfxSystem(LiquidSimulator sim, ParticleManager particles, Random? rng = null)
    {
        _sim = sim;
        _particles = particles;
        _rng = rng ?? new Random();
        var g = sim.Grid;
        _prevFill = new byte[g.CellCount];
        for (int i = 0; i < _prevFill.Length; i++)
            _prevFill[i] = g.GetFillRaw(i);
        _dripTimer = new float[Math.Max(1, sim.Sources.Count)];
    }

    public void Update(float dt)
    {
        // A zero or negative dt skips everything, including the snapshot refresh, so the next
        // splash check compares against the older snapshot.
        if (dt <= 0f) return;
        var g = _sim.Grid;
        EmitDrips(dt);
        EmitSplashes(g);
        EmitAmbient(dt, g);
    }

    private void EmitDrips(float dt)
    {
        int n = 0;
        // The drip cap is shared across all sources, so sources earlier in the list take priority
        // when it is reached.
        for (int i = 0; i < _sim.Sources.Count && n < MaxDripsPerFrame; i++)
        {
            var s = _sim.Sources[i];
            if (!s.Enabled || s.Exhausted) continue;
            // A source that needs a pool and lacks one does not advance its timer either.
            if (s.Data.RequiresPoolBelow && !_sim.SourceHasPool(s)) continue;
            _dripTimer[i] += dt;
            // The loop catches up after long frames. With dt = 0.4 the timer reaches 0.4 and
            // spawns two drips, leaving 0.10, unless the cap stops it first.
            while (_dripTimer[i] >= DripInterval && n < MaxDripsPerFrame)
            {
                _dripTimer[i] -= DripInterval;
                // Drips start at the cell centre (+6 of 12), jittered by up to 3 units sideways.
                // The positive Y velocity of 40 to 90 moves them downward.
                float cs = 12f;
                var pos = new Vector2(s.Data.CellX * cs + 6f, s.Data.CellY * cs + 6f);
                pos.X += (float)_rng.NextDouble() * 6f - 3f;
                _particles.Spawn(new Particle
                {
                    Position = pos,
                    Velocity = new Vector2(
                        (float)_rng.NextDouble() * 20f - 10f,
                        40f + (float)_rng.NextDouble() * 50f),
                    Color = s.Definition.Visual.Splash,
                    Size = 3f + (float)_rng.NextDouble() * 2f,
                    Life = 0.5f,
                    MaxLife = 0.5f,
                    Kind = 1,
                    Active = true
                });
                n++;
            }
        }
    }

    private void EmitSplashes(LiquidGrid grid)
    {
        var types = grid.TypeArray;
        var cols = grid.Columns;
        var rows = grid.Rows;
        int events = 0;
        for (int i = 0, n = _prevFill.Length; i < n && events < MaxSplashEventsPerFrame; i++)
        {
            // A splash needs a cell that was completely empty last frame and is now at least 128
            // of 255 full.
            var wasEmpty = _prevFill[i] == 0;
            var nowFull = grid.GetFillRaw(i) >= 128;
            if (wasEmpty && nowFull)
            {
                byte t = types[i];
                // Type 0 means no liquid, so the cell is skipped.
                if (t == 0) continue;
                // Cells are stored row-major: with 10 columns, index 25 is cx = 5, cy = 2.
                int cx = i % cols, cy = i / cols;
                bool impact = false;
                // Counts as an impact when the cell below is solid or nearly full (250 or more) of
                // the same liquid. The bottom row always counts as an impact.
                if (cy + 1 < rows)
                {
                    int below = i + cols;
                    impact = grid.IsSolid(below) || (types[below] == t && grid.GetFillRaw(below) >= 250);
                }
                else impact = true;
                if (impact)
                {
                    var def = LiquidCatalog.ForKind((LiquidKind)t);
                    // The burst sits 2 units above the cell's bottom edge.
                    var pos = new Vector2(cx * 12f + 6f, (cy + 1f) * 12f - 2f);
                    _particles.SpawnBurst(pos, 4, def.Visual.Splash, 40f, 120f, 2f, 4f, 0.2f, 0.45f, 1);
                    events++;
                }
            }
        }
        // The whole snapshot is refreshed even when the event cap stopped the scan early, so cells
        // skipped by the cap never splash later.
        for (int i = 0; i < _prevFill.Length; i++)
            _prevFill[i] = grid.GetFillRaw(i);
    }

    private void EmitAmbient(float dt, LiquidGrid grid)
    {
        _scanTimer += dt;
        if (_scanTimer >= SurfaceScanInterval)
        {
            // Subtracting the interval instead of resetting to zero keeps the rescan cadence
            // steady across uneven frames.
            _scanTimer -= SurfaceScanInterval;
            RescanSurfaces(grid);
        }
        if (_surfaceCells.Count == 0 && _fallCells.Count == 0) return;
        int budget = MaxAmbientPerFrame;
        // Makes up to two random picks from the surface list, then two from the falling list. A
        // pick whose cell emptied since the last rescan uses up a try but not budget.
        for (int tries = 0; tries < 2 && budget > 0 && _surfaceCells.Count > 0; tries++)
        {
            int i = _surfaceCells[_rng.Next(_surfaceCells.Count)];
            byte t = grid.TypeArray[i];
            if (t == 0 || grid.GetFillRaw(i) == 0) continue;
            var def = LiquidCatalog.ForKind((LiquidKind)t);
            int cx = i % grid.Columns, cy = i / grid.Columns;
            float cs = 12f;
            var pos = new Vector2(cx * cs + 2f + (float)_rng.NextDouble() * (cs - 4f),
                                  cy * cs + 1f);
            _particles.Spawn(new Particle
            {
                Position = pos,
                Velocity = new Vector2((float)_rng.NextDouble() * 16f - 8f, -12f - (float)_rng.NextDouble() * 18f),
                Color = def.Visual.Foam,
                Size = 2f + (float)_rng.NextDouble() * 1.5f,
                Life = 0.4f + (float)_rng.NextDouble() * 0.5f,
                MaxLife = 0.9f,
                Kind = 0,
                Active = true
            });
            budget--;
        }
        for (int tries = 0; tries < 2 && budget > 0 && _fallCells.Count > 0; tries++)
        {
            int i = _fallCells[_rng.Next(_fallCells.Count)];
            byte t = grid.TypeArray[i];
            if (t == 0 || grid.GetFillRaw(i) == 0) continue;
            var def = LiquidCatalog.ForKind((LiquidKind)t);
            int cx = i % grid.Columns, cy = i / grid.Columns;
            float cs = 12f;
            var pos = new Vector2(cx * cs + 6f,
                                  cy * cs - 4f - (float)_rng.NextDouble() * 8f);
            // Mist keeps the liquid's mist colour but is given a fixed alpha of 90.
            var mistCol = def.Visual.Mist;
            _particles.Spawn(new Particle
            {
                Position = pos,
                Velocity = new Vector2((float)_rng.NextDouble() * 30f - 15f, -20f - (float)_rng.NextDouble() * 30f),
                Color = new Color(mistCol.R, mistCol.G, mistCol.B, (byte)90),
                Size = 6f + (float)_rng.NextDouble() * 4f,
                Life = 0.8f + (float)_rng.NextDouble() * 0.6f,
                MaxLife = 1.4f,
                Kind = 0,
                Active = true
            });
            budget--;
        }
    }

    /// <summary>
    /// Rebuilds both lists from scratch. A liquid cell counts as exposed when it is in the top row
    /// or the cell directly above (index i - cols) has no liquid type or no fill.
    /// </summary>
    private void RescanSurfaces(LiquidGrid grid)
    {
        _surfaceCells.Clear();
        _fallCells.Clear();
        var types = grid.TypeArray;
        int cols = grid.Columns, rows = grid.Rows;
        for (int cy = 0; cy < rows; cy++)
        for (int cx = 0; cx < cols; cx++)
        {
            int i = cy * cols + cx;
            if (types[i] == 0 || grid.GetFillRaw(i) == 0) continue;
            bool exposed = cy == 0 || types[i - cols] == 0 || grid.GetFillRaw(i - cols) == 0;
            if (!exposed) continue;
            _surfaceCells.Add(i);
            var flow = grid.FlowAt(cx, cy);
            if (flow.Y >= FallFlowForMist) _fallCells.Add(i);
        }
    }
}
