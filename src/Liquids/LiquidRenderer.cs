using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Melreren.Liquids;

/// <summary>
/// Draws the container state. The draw path reads NOTHING but <see cref="LiquidGrid"/>:
/// there is no unit object and no render copy. Mesh generation is split from submission so
/// the buffer builders return GEOMETRY (exact rectangles, liquid kinds) and can be tested
/// headlessly.
///
/// Vertical runs of the same liquid in neighbouring columns merge into one rectangle when their
/// top and bottom edges line up, so the output is a pure function of the container.
/// </summary>
public sealed class LiquidRenderer
{
    /// <summary>A liquid's visual read: still colored body + the wave band at its surface.</summary>
    private readonly Color[] _bodyColor = new Color[64];
    private readonly Color[] _surfaceColor = new Color[64];

    /// <summary>Edges within this many px count as aligned when merging runs across columns.</summary>
    private const float MergeTolerancePx = 0.75f;
    /// <summary>A falling surface cell extends upward by its downward flow, capped.</summary>
    private const float FallFlowMin = 60f;
    private const float MaxFallExtendPx = 24f;
    private const float FallExtendPerPxPerS = 0.035f;

    public LiquidRenderer(LiquidGrid grid)
    {
        _grid = grid;
        // Output scratch sized to half the cells plus one; quads past the buffer are dropped, not
        // grown.
        int scratch = Math.Max(1, grid.CellCount / 2	+ 1);
        // Open runs sized per row, since one column holds at most one run per row.
        _openBody = new LiquidBodyQuad[Math.Max(1, grid.Rows)];
        _openSurf = new LiquidSurfaceRun[Math.Max(1, grid.Rows)];
        _matched = new bool[Math.Max(1, grid.Rows)];
        _bodyOut = new LiquidBodyQuad[scratch];
        _surfOut = new LiquidSurfaceRun[scratch];
        foreach (LiquidDefinition def in LiquidCatalog.All)
        {
            int k = (byte)def.Kind;
            LiquidVisualProfile v = def.Visual;
            // Body alpha from the profile's 0..1 BodyAlpha, e.g. 0.6 gives 153.
            _bodyColor[k] = new Color(v.Body.R, v.Body.G, v.Body.B, (byte)(255f * v.BodyAlpha));
            _surfaceColor[k] = v.Surface;
        }
    }

    private readonly LiquidGrid _grid;
    private readonly LiquidBodyQuad[] _openBody;
    private readonly LiquidSurfaceRun[] _openSurf;
    private readonly bool[] _matched;
    private readonly LiquidBodyQuad[] _bodyOut;
    private readonly LiquidSurfaceRun[] _surfOut;

    /// <summary>
    /// Body geometry into <paramref name="buffer"/>, returns the count. Greedy run capture with
    /// Y-band merging (adjacent columns with the same (byte)LiquidKind and aligned edges share
    /// one rect) and the falling extend.
    /// </summary>
    public int BuildBodyQuads(LiquidBodyQuad[] buffer)
    {
        byte[] type = _grid.TypeArray;
        int cols = _grid.Columns;
        int rows = _grid.Rows;
        const float cell = LiquidGrid.ParticleCellSize;
        int count = 0;
        int openN = 0;
        for (int c = 0; c < cols; c++)
        {
            int openStart = openN;
            int r = 0;
            while (r < rows)
            {
                int i = r * cols + c;
                byte kind = type[i];
                // Cells with a kind but zero fill are skipped like empty ones.
                if (kind == 0 || _grid.GetFillRaw(i) <= 0) { r++; continue; }
                int top = r;
                // Only the top cell's fill lowers the top edge, e.g. row 3 at fill 0.5 gives (4 -
                // 0.5) * 12 = 42 px.
                float topY = (r + 1f - _grid.GetFillRaw(i) / 255f) * cell;
                while (r + 1 < rows)
                {
                    int below = (r + 1) * cols + c;
                    // The run extends down while the kind matches and fill stays above zero;
                    // partial fills below the top are drawn full.
                    if (type[below] != kind || _grid.GetFillRaw(below) <= 0) break;
                    r++;
                }
                float bottomY = (r + 1f) * cell;
                // Falling extend applies only when nothing wet sits above, so body interiors are
                // not stretched.
                if (top == 0 || type[i - cols] == 0 || _grid.GetFillRaw(i - cols) <= 0)
                {
                    float dy = _grid.FlowAt(c, top).Y;
                    // Downward flow of 400 px/s lifts the top by min(24, 14) = 14 px; below 60
                    // px/s there is no extend.
                    if (dy >= FallFlowMin) topY -= Math.Min(MaxFallExtendPx, dy * FallExtendPerPxPerS);
                }
                bool merged = false;
                // Only runs opened in earlier columns qualify, so two runs in the same column
                // never merge with each other.
                for (int s = 0; s < openStart; s++)
                {
                    LiquidBodyQuad q = _openBody[s];
                    if (q.Kind == kind && Math.Abs(q.Y - topY) <= MergeTolerancePx
                                       && Math.Abs(q.Y + q.H - bottomY) <= MergeTolerancePx)
                    {
                        _openBody[s] = new LiquidBodyQuad(q.X, q.Y, q.W + cell, q.H, q.Kind);
                        _matched[s] = true;
                        merged = true;
                        break;
                    }
                }
                // When the open table is full the run is dropped without output.
                if (!merged && openN < _openBody.Length)
                {
                    _openBody[openN] = new LiquidBodyQuad(c * cell, topY, cell, bottomY - topY, kind);
                    openN++;
                }
                r++;
            }
            int kept = 0;
            for (int s = 0; s < openN; s++)
            {
                LiquidBodyQuad q = _openBody[s];
                // A run unmatched by this column has ended and goes to output; matched and newly
                // opened runs carry over to the next column.
                if (s < openStart && !_matched[s])
                {
                    if (count < buffer.Length) buffer[count++] = q;
                }
                else
                    _openBody[kept++] = q;
                // Matched flags are reset every column so they never leak into the next pass.
                _matched[s] = false;
            }
            openN = kept;
        }
        // Runs still open after the last column are flushed here.
        for (int s = 0; s < openN; s++)
            if (count < buffer.Length) buffer[count++] = _openBody[s];
        return count;
    }

    /// <summary>Surface bright-band geometry into the buffer, returns the count.</summary>
    public int BuildSurfaceRuns(LiquidSurfaceRun[] buffer)
    {
        byte[] type = _grid.TypeArray;
        int cols = _grid.Columns;
        int rows = _grid.Rows;
        const float cell = LiquidGrid.ParticleCellSize;
        int count = 0;
        int openN = 0;
        for (int c = 0; c < cols; c++)
        {
            int openStart = openN;
            int r = 0;
            while (r < rows)
            {
                int i = r * cols + c;
                byte kind = type[i];
                if (kind == 0 || _grid.GetFillRaw(i) <= 0) { r++; continue; }
                int top = r;
                float topY = (r + 1f - _grid.GetFillRaw(i) / 255f) * cell;
                while (r + 1 < rows)
                {
                    int below = (r + 1) * cols + c;
                    if (type[below] != kind || _grid.GetFillRaw(below) <= 0) break;
                    r++;
                }
                // Only a run's topmost cell with nothing wet above gets a surface band, and it
                // gets no falling extend.
                if (top != 0 && type[i - cols] != 0 && _grid.GetFillRaw(i - cols) > 0) { r++; continue; }
                bool merged = false;
                for (int s = 0; s < openStart; s++)
                {
                    LiquidSurfaceRun run = _openSurf[s];
                    if (run.Kind == kind && Math.Abs(run.Y - topY) <= MergeTolerancePx)
                    {
                        _openSurf[s] = new LiquidSurfaceRun(run.X, run.Y, run.W + cell, run.Kind);
                        _matched[s] = true;
                        merged = true;
                        break;
                    }
                }
                if (!merged && openN < _openSurf.Length)
                {
                    _openSurf[openN] = new LiquidSurfaceRun(c * cell, topY, cell, kind);
                    openN++;
                }
                r++;
            }
            int kept = 0;
            for (int s = 0; s < openN; s++)
            {
                LiquidSurfaceRun run = _openSurf[s];
                if (s < openStart && !_matched[s])
                {
                    if (count < buffer.Length) buffer[count++] = run;
                }
                else
                    _openSurf[kept++] = run;
                _matched[s] = false;
            }
            openN = kept;
        }
        for (int s = 0; s < openN; s++)
            if (count < buffer.Length) buffer[count++] = _openSurf[s];
        return count;
    }

    public void Draw(SpriteBatch sb, Texture2D white, float time)
    {
        int n = BuildBodyQuads(_bodyOut);
        for (int i = 0; i < n; i++)
        {
            LiquidBodyQuad q = _bodyOut[i];
            int x = (int)q.X;
            // Floor the top and ceil the bottom so adjacent quads share no gap from rounding.
            int ix = (int)MathF.Floor(q.Y);
            int height = (int)MathF.Ceiling(q.Y + q.H - ix);
            if (height > 0)
                sb.Draw(white, new Rectangle(x, ix, (int)q.W, height), _bodyColor[q.Kind]);
        }

        n = BuildSurfaceRuns(_surfOut);
        for (int i = 0; i < n; i++)
        {
            LiquidSurfaceRun run = _surfOut[i];
            // The wave phase depends on X, so neighbouring runs bob out of step by up to ±1.2 px.
            float wave = (float)Math.Sin(time * 2.4f + run.X * 0.05f) * 1.2f;
            sb.Draw(white, new Rectangle((int)run.X, (int)MathF.Floor(run.Y + wave), (int)run.W, 2), _surfaceColor[run.Kind]);
        }
    }
}

/// <summary>One rendered body quad: pixel rect + liquid kind.</summary>
public readonly struct LiquidBodyQuad
{
    public readonly float X, Y, W, H;
    public readonly byte Kind;
    public LiquidBodyQuad(float x, float y, float w, float h, byte kind) { X = x; Y = y; W = w; H = h; Kind = kind; }
}

/// <summary>One surface run: pixel segment start + liquid kind.</summary>
public readonly struct LiquidSurfaceRun
{
    public readonly float X, Y, W;
    public readonly byte Kind;
    public LiquidSurfaceRun(float x, float y, float w, byte kind) { X = x; Y = y; W = w; Kind = kind; }
}
