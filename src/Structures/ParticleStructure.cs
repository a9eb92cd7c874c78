/*
 * A rectangular grid of square cells that can be damaged, cracked, broken, regrown, reforged and
 * mutated, and that is drawn from a texture baked out of many small dots. Each cell keeps its
 * state, integrity, material and tint in one flat row-major array indexed r * Columns + c. Methods
 * that change cells set two flags. _collisionDirty makes EnsureCollision rebuild the merged
 * collision runs, the walkable surfaces and the solid count on the next query. _dirty makes Draw
 * or DrawGlow rebake the texture through EnsureBaked and BuildBakeDots. Breaks are reported
 * through the constructor callback and the CellBroken event, neighbouring materials can queue
 * entries in Reactions, and CaptureCells and ApplyCells move the cell data to and from save data.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Melreren.World.Gen;

namespace Melreren.Structures;

public class ParticleStructure
{
    /// <summary>
    /// Side of one cell in world pixels; every cell-to-world conversion multiplies by it, so column
    /// 3 starts 36 px right of Position.X.
    /// </summary>
    public const int CellSize = 12;

    /// <summary>A cell's state as stored in <see cref="Cell.State"/> and in saves, so the order is fixed.</summary>
    private enum State : byte { Solid, Cracked, Broken }

    /// <summary>
    /// Cells bake onto a canvas padded by this much per side, and the texture is drawn
    /// offset by (minus) the same amount.
    /// </summary>
    public const int BakePadding = 20;

    /// <summary>
    /// Raised after the constructor callback with the cell's world rectangle, its tint and the
    /// material it had. It fires on damage breaks and on reaction breaks, but not from
    /// DetachUnsupported, which returns its rectangles instead.
    /// </summary>
    public event Action<Rectangle, Color, Material> CellBroken;

    /// <summary>
    /// World position of the top-left corner of cell (0,0). Collision runs, surfaces and draw
    /// offsets are all measured from it.
    /// </summary>
    public readonly Vector2 Position;
    public readonly int Columns;
    public readonly int Rows;
    public readonly Material MainMaterial;
    /// <summary>Takes no damage, never detaches.</summary>
    public readonly bool Indestructible;

    /// <summary>
    /// Row-major, length Columns * Rows. Cells disabled at construction are Broken with
    /// MaxIntegrity left at 0, and RegenerateTick, ReforgeCells and CountBrokenInRadius skip them
    /// for that reason.
    /// </summary>
    private readonly Cell[] _cells;
    /// <summary>
    /// Seed for the bake rng, offset from the construction seed so the two sequences differ. A
    /// fresh Random is made from it on every bake.
    /// </summary>
    private readonly int _bakeSeed;
    /// <summary>
    /// Per-structure phase for glow pulse and twinkle. seed % 628 / 100 lies in 0 to 6.27; for
    /// example, seed 1000 gives 372 and then 3.72.
    /// </summary>
    private readonly float _glowPhase;
    private readonly Action<Rectangle, Color> _onCellBroken;
    /// <summary>
    /// Owned by this instance; it is disposed on each rebake, when no solid cell is left, and in
    /// Dispose.
    /// </summary>
    private Texture2D _tex;
    /// <summary>
    /// Starts true so the first Draw or DrawGlow bakes the texture.
    /// </summary>
    private bool _dirty = true;
    /// <summary>
    /// Breaking a cell does not lower this directly. Recount (via EnsureCollision or ApplyCells)
    /// and BuildBakeDots refresh it, so reads go through AnySolid.
    /// </summary>
    private int _solidCount;
    private bool _collisionDirty = true;
    /// <summary>
    /// One rectangle per maximal horizontal run of solid cells in a row.
    /// </summary>
    private readonly List<Rectangle> _collisionRuns = new();
    private readonly List<SurfaceSegment> _surfaces = new();

    /// <summary>Bumps each time the collision runs and surfaces are rebuilt.</summary>
    public int CollisionRevision { get; private set; }

    /// <summary>Lazily rebuilt after the solid set changes.</summary>
    public IReadOnlyList<Rectangle> CollisionRuns { get { EnsureCollision(); return _collisionRuns; } }
    /// <summary>
    /// A surface is a run of solid cells whose cell above is not solid. The top row always
    /// qualifies because IsSolidCell is false above the grid.
    /// </summary>
    public IReadOnlyList<SurfaceSegment> WalkableSurfaces { get { EnsureCollision(); return _surfaces; } }

    private void EnsureCollision()
    {
        // Both lists and the solid count are rebuilt only when a change to the solid set has been
        // flagged.
        if (!_collisionDirty) return;
        _collisionRuns.Clear();
        _surfaces.Clear();
        // Merges neighbouring solid cells in a row. For example, columns 2, 3 and 4 solid followed
        // by a gap give one rectangle at Position.X + 24 with width 36.
        for (int r=0;r<Rows;r++)
        {
            int c=0;
            while(c<Columns){ if(!IsSolidCell(c,r)){c++;continue;}
                int s=c; while(c<Columns && IsSolidCell(c,r))c++;
                var rr=CellRect(s,r); rr.Width=(c-s)*CellSize; _collisionRuns.Add(rr); }
        }
        for (int r=0;r<Rows;r++)
        {
            int c=0;
            // A cell starts or continues a surface only if it is solid and the cell above is not.
            // A solid cell below another solid one ends the current segment.
            while(c<Columns){ if(!IsSolidCell(c,r)||IsSolidCell(c,r-1)){c++;continue;}
                int s=c; while(c<Columns && IsSolidCell(c,r) && !IsSolidCell(c,r-1))c++;
                // X1 is exclusive, the right edge of the last cell in the run. Y is the top edge
                // of the row in world space.
                _surfaces.Add(new SurfaceSegment{X0=(int)Position.X+s*CellSize,X1=(int)Position.X+c*CellSize,Y=(int)Position.Y+r*CellSize}); }
        }
        // Recounts here because break paths mark collision dirty but do not adjust _solidCount.
        Recount();
        _collisionDirty=false;
        // Lets callers that cache CollisionRuns or WalkableSurfaces detect a rebuild.
        CollisionRevision++;
    }

    /// <summary>
    /// Fills the grid row by row, then column by column. Rng draws happen only for enabled cells,
    /// so the same seed and the same callbacks reproduce the same tints and jitters. cellMaterial
    /// overrides the material per cell, and integrityScale multiplies both current and maximum
    /// integrity.
    /// </summary>
    public ParticleStructure(Vector2 position, int columns, int rows, Material material, int seed,
        Func<int,int,bool> cellEnabled = null, Action<Rectangle, Color> onCellBroken = null,
        Func<int,int,Material> cellMaterial = null, float integrityScale = 1f, bool indestructible = false)
    {
        Position = position; Columns = columns; Rows = rows; MainMaterial = material;
        Indestructible = indestructible;
        _onCellBroken = onCellBroken;
        // 7919 is an offset only; it gives the bake rng a different seed from this constructor's
        // rng.
        _bakeSeed = seed + 7919;
        // The modulo is taken on a long, and Math.Abs keeps negative seeds positive: -150 gives
        // 1.5.
        _glowPhase = (float)(Math.Abs(seed % 628L) / 100f);

        _cells = new Cell[columns * rows];
        var rng = new Random(seed);

        for (int r = 0; r < rows; r++)
        {
            for (int c = 0; c < columns; c++)
            {
                // A disabled cell becomes Broken with zero integrity, and it does not count toward
                // _solidCount.
                if (cellEnabled is not null && !cellEnabled(c, r)) { _cells[r * columns + c] = new Cell { State = (byte)State.Broken }; continue; }
                Material m = cellMaterial is null ? material : cellMaterial(c, r);
                Color bc = Materials.BaseColor(m);
                // Next(-14, 15) yields -14 to 14, added equally to each channel and clamped. For
                // example, base R 250 with jitter 10 clamps to 255.
                int jit = rng.Next(-14, 15);
                Color tint = new Color(Math.Clamp(bc.R + jit, 0, 255), Math.Clamp(bc.G + jit, 0, 255), Math.Clamp(bc.B + jit, 0, 255));
                float integrity = Materials.Integrity(m) * integrityScale;
                _cells[r * columns + c] = new Cell { Integrity = integrity, MaxIntegrity = integrity,
                    Material = (byte)m, State = (byte)State.Solid,
                    Jitter = new Vector2((float)(rng.NextDouble() - 0.5) * 3f, (float)(rng.NextDouble() - 0.5) * 3f), Tint = tint };
                // Counts only enabled cells; this is the starting value for AnySolid.
                _solidCount++;
            }
        }
    }

    public Rectangle Bounds => new((int)Position.X, (int)Position.Y, Columns * CellSize, Rows * CellSize);
    /// <summary>
    /// False outside the grid, so neighbour checks treat the edges as open. Cracked cells count as
    /// solid.
    /// </summary>
    public bool IsSolidCell(int c, int r) =>
        c >= 0 && r >= 0 && c < Columns && r < Rows && _cells[r * Columns + c].State != (byte)State.Broken;
    public Rectangle CellRect(int c, int r) =>
        new((int)(Position.X + c * CellSize), (int)(Position.Y + r * CellSize), CellSize, CellSize);

    /// <summary>
    /// Uses Floor rather than a cast so points left of or above the grid get negative indices and
    /// fail. For example, wx = Position.X - 3 gives -0.25, which floors to -1, while a cast would
    /// give column 0.
    /// </summary>
    public bool TryGetCellAtWorld(float wx, float wy, out Rectangle cellRect)
    {
        int cellCol = (int)MathF.Floor((wx - Position.X) / CellSize);
        int cellRow = (int)MathF.Floor((wy - Position.Y) / CellSize);
        if (!IsSolidCell(cellCol, cellRow))
        {
            cellRect = Rectangle.Empty;
            return false;
        }
        cellRect = CellRect(cellCol, cellRow);
        return true;
    }

    public bool IsSolidAtWorld(float wx, float wy) =>
        TryGetCellAtWorld(wx, wy, out _);

    /// <summary>
    /// Same lookup as TryGetCellAtWorld. On failure it reports Stone alongside false, so callers
    /// must check the result.
    /// </summary>
    public bool TryGetCellMaterialAtWorld(float wx, float wy, out Material material)
    {
        int cellCol = (int)MathF.Floor((wx - Position.X) / CellSize);
        int cellRow = (int)MathF.Floor((wy - Position.Y) / CellSize);
        if (!IsSolidCell(cellCol, cellRow))
        {
            material = Material.Stone;
            return false;
        }
        material = (Material)_cells[cellRow * Columns + cellCol].Material;
        return true;
    }

    /// <summary>
    /// Visits single solid cells, not merged runs. The range from GetCellRange narrows the scan,
    /// and the Intersects test trims cells only touching its edge.
    /// </summary>
    public void ForEachCellInRect(Rectangle rect, Action<Rectangle> action)
    {
        GetCellRange(rect, out int c0, out int r0, out int c1, out int r1);
        for (int r = r0; r <= r1; r++)
            for (int c = c0; c <= c1; c++)
                if (IsSolidCell(c, r) && rect.Intersects(CellRect(c, r)))
                    action(CellRect(c, r));
    }

    /// <summary>
    /// Inclusive cell range clamped to the grid. Ceiling minus 1 keeps a right edge lying exactly
    /// on a boundary out of the next cell. With Position.X 0, Left 10 and Right 24, the range is c0
    /// = 0 and c1 = 1. If rect lies beyond the grid, c0 can exceed c1 and the callers' loops do
    /// nothing.
    /// </summary>
    private void GetCellRange(Rectangle rect, out int c0, out int r0, out int c1, out int r1)
    {
        c0 = Math.Max(0, (int)MathF.Floor((rect.Left - Position.X) / CellSize));
        r0 = Math.Max(0, (int)MathF.Floor((rect.Top - Position.Y) / CellSize));
        c1 = Math.Min(Columns - 1, (int)MathF.Ceiling((rect.Right - Position.X) / CellSize) - 1);
        r1 = Math.Min(Rows - 1, (int)MathF.Ceiling((rect.Bottom - Position.Y) / CellSize) - 1);
    }

    public bool IntersectsSolid(Rectangle rect)
    {
        // The Bounds check returns early before any cell range is computed.
        if (!Bounds.Intersects(rect)) return false;
        GetCellRange(rect, out int c0, out int r0, out int c1, out int r1);
        for (int r = r0; r <= r1; r++)
            for (int c = c0; c <= c1; c++)
                if (IsSolidCell(c, r)) return true;
        return false;
    }

    /// <summary>
    /// Appends merged run rectangles, not single cells, and never clears result, so callers can
    /// gather from several structures into one list.
    /// </summary>
    public void CollectSolids(Rectangle area, List<Rectangle> result)
    {
        if (!Bounds.Intersects(area)) return;
        EnsureCollision();
        for (int i = 0; i < _collisionRuns.Count; i++)
        {
            if (_collisionRuns[i].Intersects(area)) result.Add(_collisionRuns[i]);
        }
    }

    /// <summary>
    /// Returns only the cells this hit broke directly; neighbours broken by reactions are not
    /// counted. Damage falls from 100% at the centre to 45% at the radius. For example, amount 20
    /// at half the radius gives falloff 0.5 and a loss of 20 * 0.725 = 14.5.
    /// </summary>
    public int ApplyDamage(Vector2 point, float radius, float amount)
    {
        if (Indestructible) return 0;
        int brokenNow = 0;
        Rectangle bounds = Bounds;
        // The square box is only an early-out. Each cell is then tested by circular distance from
        // its centre, and 6 is half of CellSize.
        Rectangle dmgRect = new((int)(point.X - radius), (int)(point.Y - radius), (int)(radius * 2f), (int)(radius * 2f));
        if (!bounds.Intersects(dmgRect)) return 0;

        for (int r = 0; r < Rows; r++)
        {
            for (int c = 0; c < Columns; c++)
            {
                ref Cell cell = ref _cells[r * Columns + c];
                // Also skips cells broken earlier in this same loop by a reaction.
                if (cell.State == (byte)State.Broken) continue;

                float cx = Position.X + c * CellSize + 6f;
                float cy = Position.Y + r * CellSize + 6f;
                float dist = Vector2.Distance(new Vector2(cx, cy), point);
                if (dist > radius) continue;

                float falloff = 1f - (dist / radius);
                cell.Integrity -= amount * (0.45f + 0.55f * falloff);
                // The state is set before the callbacks so handlers see the cell already broken.
                // CheckReactions runs afterwards, with this cell's material captured before the
                // change.
                if (cell.Integrity <= 0f)
                {
                    Material brokenMat = (Material)cell.Material;
                    cell.State = (byte)State.Broken; _collisionDirty = true;
                    brokenNow++;
                    _dirty = true;
                    _onCellBroken?.Invoke(CellRect(c, r), cell.Tint);
                    CellBroken?.Invoke(CellRect(c, r), cell.Tint, brokenMat);
                    CheckReactions(c, r, brokenMat);
                }
                else if (cell.State == (byte)State.Solid && cell.Integrity < cell.MaxIntegrity * 0.5f)
                {
                    cell.State = (byte)State.Cracked;
                    _dirty = true;
                }
            }
        }
        return brokenNow;
    }

    /// <summary>
    /// Entries are appended here and never removed by this class.
    /// </summary>
    public readonly List<Reaction> Reactions = new();

    /// <summary>
    /// Checks the eight neighbours of a just-broken cell. Only solid neighbours of a different
    /// material react, and the first matching branch wins in the order shown.
    /// </summary>
    private void CheckReactions(int c, int r, Material destroyedMat)
    {
        for (int dr = -1; dr <= 1; dr++)
        {
            for (int dc = -1; dc <= 1; dc++)
            {
                if (dr == 0 && dc == 0) continue;
                int nc = c + dc;
                int nr = r + dr;
                if (IsSolidCell(nc, nr))
                {
                    ref Cell adj = ref _cells[nr * Columns + nc];
                    Material adjMat = (Material)adj.Material;
                    // Midpoint between the two cell centres. With c = 2 and nc = 3, (2 + 3 + 1) *
                    // 12 / 2 = 36, the boundary between columns 2 and 3, plus Position.X.
                    Vector2 reactPt = new(Position.X + (c + nc + 1) * CellSize / 2f, Position.Y + (r + nr + 1) * CellSize / 2f);

                    if (adjMat != destroyedMat)
                    {
                        // Spirit + Void: the neighbouring cell breaks as well
                        if ((destroyedMat == Material.Spirit && adjMat == Material.Void) ||
                            (destroyedMat == Material.Void && adjMat == Material.Spirit))
                        {
                            // The neighbour breaks outright whatever its integrity. The reaction
                            // is recorded as (Spirit, Void) whichever of the two was destroyed.
                            adj.State = (byte)State.Broken; _collisionDirty = true;
                            _dirty = true;
                            _onCellBroken?.Invoke(CellRect(nc, nr), adj.Tint);
                            CellBroken?.Invoke(CellRect(nc, nr), adj.Tint, adjMat);
                            Reactions.Add(new Reaction(reactPt, Material.Spirit, Material.Void));
                        }
                        // Void destruction eats neighbors (plasmatic spreading Void)
                        else if (destroyedMat == Material.Void)
                        {
                            // Takes a fixed 35 integrity and blends the tint 45/55 toward the Void
                            // base colour. The constructor callback fires with a fixed colour even
                            // when the neighbour survives.
                            adj.Integrity -= 35f;
                            Color vC = Materials.BaseColor(Material.Void);
                            adj.Tint = new Color(
                                (int)((byte)(adj.Tint.R * 0.45f + vC.R * 0.55f)),
                                (int)((byte)(adj.Tint.G * 0.45f + vC.G * 0.55f)),
                                (int)((byte)(adj.Tint.B * 0.45f + vC.B * 0.55f))
                            );
                            _dirty = true;
                            _onCellBroken?.Invoke(CellRect(nc, nr), new Color(120, 60, 180));
                            // Only a neighbour driven to zero here is marked Broken. Its private
                            // callback already fired above with the fixed colour, so only the
                            // event remains.
                            if (adj.Integrity <= 0f)
                            {
                                adj.State = (byte)State.Broken; _collisionDirty = true;
                                CellBroken?.Invoke(CellRect(nc, nr), adj.Tint, adjMat);
                            }
                        }
                        // Elemental reactions chain without destroying underlying cells
                        else if (destroyedMat == Material.Ember && (adjMat == Material.Toxic || adjMat == Material.Frost))
                        {
                            // The pair is recorded with Ember first, which matches the mirrored
                            // branch below.
                            Reactions.Add(new Reaction(reactPt, Material.Ember, adjMat));
                        }
                        else if (adjMat == Material.Ember && (destroyedMat == Material.Toxic || destroyedMat == Material.Frost))
                        {
                            Reactions.Add(new Reaction(reactPt, Material.Ember, destroyedMat));
                        }
                        else if (destroyedMat == Material.Voltaic)
                        {
                            // A destroyed Voltaic cell records a reaction with any neighbour of a
                            // different material that no earlier branch matched.
                            Reactions.Add(new Reaction(reactPt, Material.Voltaic, adjMat));
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Breadth-first flood from every solid cell in the bottom row across all eight neighbours, so
    /// diagonal contact counts as support. Solid cells the flood never reaches become Broken, and
    /// their rectangles are returned without raising any event. If the bottom row is empty, every
    /// remaining cell falls.
    /// </summary>
    public List<Rectangle> DetachUnsupported()
    {
        if (Indestructible) return new List<Rectangle>();
        bool[] visited = new bool[Columns * Rows];
        Queue<int> q = new();

        for (int c = 0; c < Columns; c++)
        {
            if (IsSolidCell(c, Rows - 1))
            {
                int idx = c + (Rows - 1) * Columns;
                // A cell is marked visited when it is enqueued, so no index enters the queue
                // twice.
                visited[idx] = true;
                q.Enqueue(idx);
            }
        }

        while (q.Count > 0)
        {
            int idx = q.Dequeue();
            // Turns the flat index back into column and row, the inverse of nc + nr * Columns.
            int c = idx % Columns;
            int r = idx / Columns;

            for (int dr = -1; dr <= 1; dr++)
            {
                for (int dc = -1; dc <= 1; dc++)
                {
                    if (dr == 0 && dc == 0) continue;
                    int nc = c + dc;
                    int nr = r + dr;
                    if (IsSolidCell(nc, nr))
                    {
                        int nidx = nc + nr * Columns;
                        if (!visited[nidx])
                        {
                            visited[nidx] = true;
                            q.Enqueue(nidx);
                        }
                    }
                }
            }
        }

        var floating = new List<Rectangle>();
        for (int idx = 0; idx < _cells.Length; idx++)
        {
            if (_cells[idx].State != (byte)State.Broken && !visited[idx])
            {
                int c = idx % Columns;
                int r = idx / Columns;
                // The cell is broken in place; only its rectangle reaches the caller.
                _cells[idx].State = (byte)State.Broken; _collisionDirty = true;
                floating.Add(CellRect(c, r));
            }
        }

        if (floating.Count > 0) _dirty = true;
        return floating;
    }

    /// <summary>Regrows broken cells that have at least three solid neighbours, each at a random
    /// chance per tick, and returns the rectangles of the regrown cells.</summary>
    public List<Rectangle> RegenerateTick(float dt, Random rng)
    {
        // The chance per eligible cell is dt * 0.5, about 0.83% per call at dt = 1/60. Neighbours
        // are counted from the live state, so a cell regrown earlier in the same pass can help
        // later ones. Regrown cells come back at 60% of their maximum. Indestructible is not
        // checked here.
        var bloomed = new List<Rectangle>();
        float rate = dt * 0.5f;
        for (int i = 0; i < _cells.Length; i++)
        {
            ref Cell cell = ref _cells[i];
            if (cell.State != (byte)State.Broken || cell.MaxIntegrity <= 0f) continue;
            int c = i % Columns, r = i / Columns;
            if (SolidNeighbors(c, r) < 3) continue;
            if (rng.NextDouble() > rate) continue;
            cell.State = (byte)State.Solid; _collisionDirty = true;
            cell.Integrity = cell.MaxIntegrity * 0.6f;
            _dirty = true;
            bloomed.Add(CellRect(c, r));
        }
        return bloomed;
    }

    /// <summary>Restores at most <paramref name="maxCount"/> broken cells within
    /// <paramref name="radius"/>, solid straight away at the full integrity of
    /// <paramref name="material"/>.</summary>
    public List<Rectangle> ReforgeCells(Vector2 center, float radius, int maxCount, Material material)
    {
        // Scans row-major and stops at maxCount, so cells nearer the top-left win rather than the
        // cells nearest center. A disabled cell (MaxIntegrity 0) is never reforged.
        var forged = new List<Rectangle>();
        if (Indestructible || maxCount <= 0) return forged;
        for (int r = 0; r < Rows && forged.Count < maxCount; r++)
        {
            for (int c = 0; c < Columns && forged.Count < maxCount; c++)
            {
                ref Cell cell = ref _cells[r * Columns + c];
                if (cell.State != (byte)State.Broken || cell.MaxIntegrity <= 0f) continue;

                float cx = Position.X + c * CellSize + CellSize / 2f;
                float cy = Position.Y + r * CellSize + CellSize / 2f;
                if (Vector2.Distance(new Vector2(cx, cy), center) > radius) continue;

                Color bc = Materials.BaseColor(material);
                // Deterministic jitter in -14 to 14 from the coordinates alone. For c = 1 and r =
                // 1, 224 % 29 = 21, which gives +7.
                int jit = ((c * 73) + (r * 151)) % 29 - 14;

                cell.State = (byte)State.Solid; _collisionDirty = true;
                cell.Material = (byte)material;
                // The full material integrity is used here, with no construction integrityScale,
                // and MaxIntegrity is reset to match.
                cell.Integrity = Materials.Integrity(material);
                cell.MaxIntegrity = cell.Integrity;
                cell.Tint = new Color(Math.Clamp(bc.R + jit, 0, 255), Math.Clamp(bc.G + jit, 0, 255), Math.Clamp(bc.B + jit, 0, 255));
                _dirty = true;
                forged.Add(CellRect(c, r));
            }
        }
        return forged;
    }

    /// <summary>Broken cells a <see cref="ReforgeCells"/> would take, without taking them.</summary>
    public int CountBrokenInRadius(Vector2 center, float radius)
    {
        // Uses the same filters and distance as ReforgeCells, but without its maxCount limit.
        if (Indestructible) return 0;
        int n = 0;
        for (int r = 0; r < Rows; r++)
        {
            for (int c = 0; c < Columns; c++)
            {
                ref Cell cell = ref _cells[r * Columns + c];
                if (cell.State != (byte)State.Broken || cell.MaxIntegrity <= 0f) continue;
                float cx = Position.X + c * CellSize + CellSize / 2f;
                float cy = Position.Y + r * CellSize + CellSize / 2f;
                if (Vector2.Distance(new Vector2(cx, cy), center) <= radius) n++;
            }
        }
        return n;
    }

    /// <summary>Now and then turns one solid cell into a random elemental material,
    /// tinted toward what it became.</summary>
    public void MutateTick(float dt, Random rng)
    {
        // Acts with probability dt * 2.5 per call, about 4% at dt = 1/60. A broken cell or a roll
        // of its own material leaves the cell unchanged.
        if (rng.NextDouble() > dt * 2.5f) return;
        int i = rng.Next(_cells.Length);
        ref Cell cell = ref _cells[i];
        if (cell.State == (byte)State.Broken) return;
        var next = new[] { Material.Void, Material.Toxic, Material.Ember, Material.Frost, Material.Spirit };
        Material m = next[rng.Next(next.Length)];
        if ((byte)m == cell.Material) return;
        cell.Material = (byte)m;
        // Capacity follows the material; current integrity is capped by it.
        cell.MaxIntegrity = Materials.Integrity(m);
        cell.Integrity = Math.Min(cell.Integrity, cell.MaxIntegrity);
        Color tc = Materials.BaseColor(m);
        cell.Tint = new Color(
            (int)((byte)(cell.Tint.R * 0.4f + tc.R * 0.6f)),
            (int)((byte)(cell.Tint.G * 0.4f + tc.G * 0.6f)),
            (int)((byte)(cell.Tint.B * 0.4f + tc.B * 0.6f)));
        // The solid set is unchanged, so only the bake is flagged and collision stays valid.
        _dirty = true;
    }

    /// <summary>
    /// Returns 0 to 8; positions off the grid count as empty.
    /// </summary>
    private int SolidNeighbors(int c, int r)
    {
        int n = 0;
        for (int dr = -1; dr <= 1; dr++)
            for (int dc = -1; dc <= 1; dc++)
            {
                if (dr == 0 && dc == 0) continue;
                if (IsSolidCell(c + dc, r + dr)) n++;
            }
        return n;
    }

    public void EnsureBaked(GraphicsDevice gd)
    {
        // _dirty is cleared before baking, so a change made during the bake would flag a fresh
        // one.
        if (!_dirty) return;
        _dirty = false;

        // BuildBakeDots recounts _solidCount, so the empty check below has to follow it.
        List<BakeDot> dots = BuildBakeDots();

        if (_solidCount == 0)
        {
            _tex?.Dispose();
            _tex = null;
            return;
        }

        // The canvas is padded on every side; a 5 x 3 grid bakes to 100 x 76.
        int w = Columns * CellSize + BakePadding * 2;
        int h = Rows * CellSize + BakePadding * 2;
        _tex?.Dispose();
        _tex = ParticleBake.Bake(gd, w, h, cv =>
        {
            for (int i = 0; i < dots.Count; i++)
            {
                BakeDot d = dots[i];
                cv.Splat(d.X, d.Y, d.R, d.C);
            }
        });
    }


    /// <summary>Solid cells only: the dot list the bake renders. Also collects the shed
    /// points and the sparkles drawn by the glow pass.</summary>
    public List<BakeDot> BuildBakeDots()
    {
        // Capacity guesses nine dots per cell.
        var dots = new List<BakeDot>(Columns * Rows * 9);
        var shed = new List<Vector2>(40);
        var sparkles = new List<BakeDot>();
        // A new rng from the same seed each bake makes the per-column knobs identical on every
        // bake.
        var rng = new Random(_bakeSeed);

        int stride = Columns;
        int h = Rows;

        // Per-column layout knobs, drawn before the per-cell loop so neither the count
        // nor the order of the main rng draws depends on the cells' state: a wound must
        // not reshuffle the grain of the rows left standing.
        float[] jag = new float[stride];
        bool[] whiskery = new bool[stride];
        bool[] drippy = new bool[stride];
        int[] drips = new int[stride];
        for (int c = 0; c < stride; c++)
        {
            // Jag takes values 0 to 9.8 in steps of 0.7.
            jag[c] = 0.7f * rng.Next(15);
            whiskery[c] = rng.NextDouble() < 0.22f;
            if (rng.NextDouble() < 0.30f) { drippy[c] = true; drips[c] = 2 + rng.Next(4); }
        }

        // Recounted from the cells this pass draws, and used by EnsureBaked right after.
        _solidCount = 0;
        const float sheddingBudget = 16f;                    // ~expected motes per bake
        // Chance per solid cell of a sparkle, capped at 0.1 and based on all cells rather than
        // solid ones. A 10 x 10 grid gives 0.16, capped to 0.1, and a 20 x 10 grid gives 0.08.
        float sheddingThird = Math.Min(0.1f, sheddingBudget / (stride * h));

        for (int row = 0; row < h; row++)
        {
            for (int col = 0; col < stride; col++)
            {
                ref Cell cell = ref _cells[row * stride + col];
                if (cell.State == (byte)State.Broken) continue;
                _solidCount++;

                Material m = (Material)cell.Material;
                Color tint = cell.Tint;
                float ox = BakePadding + col * CellSize;
                float oy = BakePadding + row * CellSize;
                // A face is exposed when the neighbour is broken or off the grid.
                bool top = !IsSolidCell(col, row - 1), bottom = !IsSolidCell(col, row + 1);
                bool left = !IsSolidCell(col - 1, row), right = !IsSolidCell(col + 1, row);
                // Cracked cells draw at half brightness and with fewer grains.
                float f = cell.State == (byte)State.Cracked ? 0.5f : 1f;

                Color bg = Materials.EdgeColor(m);

                // Body: one large dark dot under the grain.
                dots.Add(new BakeDot(ox + 6f, oy + 6f - (bottom ? jag[col] * 0.3f : 0f),
                                     8.5f, ParticleBake.Shade(tint, 0.34f * f, 62)));
                // An exposed bottom lifts the drawn base by up to jag * 0.6, with a floor of 3.
                // For example, jag 7 gives 11 - 4.2 = 6.8.
                float bottomY = bottom ? Math.Max(3f, 11f - jag[col] * 0.6f) : 11f;

                // Body grain: sample a spread of points with a small radius rather than
                // a 4x4 lattice of large dots (which tiles as four squares).
                int nGrain = cell.State == (byte)State.Cracked ? 5 : 8 + rng.Next(5);
                for (int g = 0; g < nGrain; g++)
                {
                    float gx = 1f + (float)rng.NextDouble() * 10f;
                    float gy = 1f + (float)rng.NextDouble() * Math.Max(2f, bottomY - 1f);
                    if (bottom && whiskery[col] && gy > 5.3999996f) continue;
                    Color c;
                    float rr = 1.2f + (float)rng.NextDouble() * 1.4f;
                    // About 12% of grains become brighter, larger highlight dots.
                    if (rng.NextDouble() < 0.12f)
                    { c = ParticleBake.Shade(tint, Math.Min(1.7f, f * 1.5f), 200); rr += 0.4f; }
                    else
                    { float s = (0.55f + (float)rng.NextDouble() * 0.45f) * f;
                      // Cracked grains get alpha 60 to 129, intact ones 90 to 169.
                      c = ParticleBake.Shade(tint, s, (byte)(cell.State == (byte)State.Cracked ? 60 + rng.Next(70) : 90 + rng.Next(80))); }
                    dots.Add(new BakeDot(ox + gx, oy + gy, rr, c));
                }

                // Mortar along the exposed faces.
                if (top)
                    for (float mx = 1f; mx < 11f; mx += 3f)
                        dots.Add(new BakeDot(ox + mx, oy + 1.5f, 1.6f, new Color(bg.R, bg.G, bg.B, (byte)210)));
                if (left)
                    for (int mi = 0; mi < 3; mi++) dots.Add(new BakeDot(ox + 1f + (float)rng.NextDouble(), oy + 2f + mi * 4f + (float)rng.NextDouble() * 2f, 1.4f + (float)rng.NextDouble() * 0.7f, new Color(bg.R, bg.G, bg.B, (byte)(150 + rng.Next(60)))));
                if (right)
                    for (int mi = 0; mi < 3; mi++) dots.Add(new BakeDot(ox + CellSize - 2f + (float)rng.NextDouble(), oy + 2f + mi * 4f + (float)rng.NextDouble() * 2f, 1.4f + (float)rng.NextDouble() * 0.7f, new Color(bg.R, bg.G, bg.B, (byte)(150 + rng.Next(60)))));
                if (bottom)
                    for (int mi = 0; mi < 3; mi++) dots.Add(new BakeDot(ox + 2f + (float)rng.NextDouble() * 8f, oy + bottomY - 1f + (float)rng.NextDouble(), 1.4f + (float)rng.NextDouble() * 0.7f, new Color(bg.R, bg.G, bg.B, (byte)(140 + rng.Next(60)))));

                // Drips under exposed bottoms.
                if (bottom && drippy[col])
                {
                    float dx = ox + 3f + (float)rng.NextDouble() * 6f;
                    float dy0 = oy + bottomY;
                    // Drips step downward, each smaller and fainter than the last, and stop early
                    // once past the limit below.
                    for (int k = 1; k <= drips[col]; k++)
                    {
                        float dy = dy0 + k * (4f + (float)rng.NextDouble() * 3f);
                        if (dy > 38) break;
                        float sc = Math.Max(0.4f, 0.85f - k * 0.13f) * f;
                        dots.Add(new BakeDot(dx, dy, Math.Max(0.9f, 2.1f - k * 0.35f),
                                             ParticleBake.Shade(tint, sc, (byte)Math.Max(40, 170 - k * 32))));
                    }
                }
                // At most 40 shed points, in canvas coordinates that include the padding.
                if ((bottom || left || right) && shed.Count < 40)
                    shed.Add(new Vector2(ox + 2f + (float)rng.NextDouble() * 8f, oy + (bottom ? 10f : (float)rng.NextDouble() * 10f)));
                if (rng.NextDouble() < sheddingThird)
                    sparkles.Add(new BakeDot(ox + 2f + (float)rng.NextDouble() * 8f, oy + 2f + (float)rng.NextDouble() * Math.Max(2f, bottomY - 2f),
                        1f + (float)rng.NextDouble() * 0.8f, Materials.SparkColor(m)));
            }
        }

        // Kept for DrawGlow and TryGetShedPoint until the next bake replaces them.
        _shedPoints = shed.ToArray();
        _sparkles = sparkles.ToArray();

        // Twinkle phases: one per sparkle.
        var phases = new float[_sparkles.Length];
        // Phases are drawn after all cell draws, so they do not shift any dot.
        for (int i = 0; i < phases.Length; i++) phases[i] = (float)rng.NextDouble() * MathHelper.TwoPi;
        _sparkPhases = phases;

        return dots;
    }

    private Vector2[] _shedPoints = Array.Empty<Vector2>();
    private BakeDot[] _sparkles = Array.Empty<BakeDot>();
    private float[] _sparkPhases = Array.Empty<float>();
    public float NextShedAt = -1f;

    /// <summary>
    /// Rebakes if needed, then offsets the draw by the padding so cell (0,0) lands on Position.
    /// </summary>
    public void Draw(SpriteBatch sb, Texture2D tex)
    {
        if (_dirty) EnsureBaked(sb.GraphicsDevice);
        // AnySolid runs EnsureCollision, so a structure whose cells are all broken draws nothing
        // even before a rebake.
        if (_tex is null || !AnySolid) return;

        sb.Draw(_tex, new Vector2(Position.X - BakePadding, Position.Y - BakePadding), Color.White);
    }

    /// <summary>
    /// Redraws the baked texture as a faint white overlay, with the pulse chosen by MainMaterial
    /// only. With emissive 1 and pulse 1, alpha is 0.24 * 255, about 61. The Ember and Voltaic
    /// pulses can exceed 1, and the clamp bounds the result.
    /// </summary>
    public void DrawGlow(SpriteBatch sb, Texture2D white, float time)
    {
        if (_dirty) EnsureBaked(sb.GraphicsDevice);
        if (_tex is null || !AnySolid) return;

        Material mat = MainMaterial;
        float em = Materials.Emissive(mat);
        float pulse;
        switch (mat)
        {
            case Material.Ember: pulse = 0.78f + 0.35f * MathF.Abs(MathF.Sin(time * 6.3f + _glowPhase)); break;
            case Material.Voltaic: pulse = 0.8f + 0.4f * MathF.Abs(MathF.Sin(time * 9.5f + _glowPhase)); break;
            default: pulse = 0.88f + 0.12f * MathF.Sin(time * 1.6f + _glowPhase); break;
        }

        byte alpha = (byte)Math.Clamp((int)(((0.08f + 0.16f * em) * pulse) * 255f), 0, 255);

        sb.Draw(_tex, new Vector2(Position.X - BakePadding, Position.Y - BakePadding),
            null, new Color((byte)255, (byte)255, (byte)255, alpha),
            0f, Vector2.Zero, Vector2.One, SpriteEffects.None, 0f);

        // Twinkle: the rate varies per structure.
        float twinkleRate = 1.4f + (_glowPhase % 1f) * 2f;
        for (int i = 0; i < _sparkles.Length; i++)
        {
            float tw = MathF.Sin(time * twinkleRate + _sparkPhases[i]);
            if (tw <= 0.15f) continue;                 // most grains dark most of the time
            BakeDot d = _sparkles[i];
            // Maps tw from 0.15 to 1 onto alpha 0 to 125.
            byte a = (byte)(125f * (tw - 0.15f) / 0.85f);
            // Sparkles are stored in canvas coordinates, so the padding is subtracted to reach
            // world space.
            sb.Draw(white, Position + new Vector2(d.X - BakePadding, d.Y - BakePadding), null,
                new Color(d.C.R, d.C.G, d.C.B, a), 0f, Vector2.Zero, new Vector2(d.R / 2f, d.R / 2f),
                SpriteEffects.None, 0f);
        }
    }

    /// <summary>
    /// Higher emissive means shorter gaps. Emissive 0 gives 4 to 10, and emissive 0.6 gives 1.6 to
    /// 4.
    /// </summary>
    public float ShedInterval(Random rng) =>
        (1.6f + (float)rng.NextDouble() * 2.4f) / (0.4f + Materials.Emissive(MainMaterial));

    /// <summary>
    /// Picks a random point from the most recent bake and converts it from canvas to world by
    /// removing the padding.
    /// </summary>
    public bool TryGetShedPoint(Random rng, out Vector2 worldPos)
    {
        if (_shedPoints.Length == 0 || !AnySolid) { worldPos = default; return false; }
        worldPos = Position + _shedPoints[rng.Next(_shedPoints.Length)] - new Vector2(BakePadding, BakePadding);
        return true;
    }

    /// <summary>
    /// Integrity is stored as 16-bit little-endian hundredths, clamped to 655.35. For example,
    /// 12.345 becomes 1235, stored as bytes 0xD3 and 0x04. MaxIntegrity and Jitter are not saved.
    /// </summary>
    public Saves.StructureCellData CaptureCells()
    {
        var data = new Saves.StructureCellData
        {
            Columns = Columns, Rows = Rows,
            State = new byte[_cells.Length], Integrity = new byte[_cells.Length * 2],
            Material = new byte[_cells.Length], Tint = new byte[_cells.Length * 3]
        };
        for (int i = 0; i < _cells.Length; i++)
        {
            var cell = _cells[i];
            data.State[i] = cell.State;
            ushort hp = (ushort)Math.Clamp((int)MathF.Round(cell.Integrity * 100f), 0, 65535);  // stored in hundredths
            data.Integrity[2 * i] = (byte)(hp & 0xFF);
            data.Integrity[2 * i + 1] = (byte)(hp >> 8);
            data.Material[i] = cell.Material;
            data.Tint[3 * i] = cell.Tint.R; data.Tint[3 * i + 1] = cell.Tint.G; data.Tint[3 * i + 2] = cell.Tint.B;
        }
        return data;
    }

    /// <summary>
    /// Any mismatch in dimensions or array lengths leaves the cells untouched without signalling
    /// it.
    /// </summary>
    public void ApplyCells(Saves.StructureCellData data)
    {
        if (data is null || data.Columns != Columns || data.Rows != Rows) return;
        int n = _cells.Length;
        if (data.State?.Length != n || data.Integrity?.Length != n * 2 || data.Material?.Length != n || data.Tint?.Length != n * 3) return;
        for (int i = 0; i < n; i++)
        {
            ref var cell = ref _cells[i];
            Material mat = (Material)data.Material[i];
            // On a material change, the wear ratio of MaxIntegrity to the old material's full
            // integrity carries over. A max of 30 on a material worth 60 gives 0.5, so a new
            // material worth 80 gets a max of 40.
            if ((byte)mat != cell.Material)
            {
                float oldCap = Materials.Integrity((Material)cell.Material);
                float wear = oldCap > 0f ? cell.MaxIntegrity / oldCap : 1f;
                cell.MaxIntegrity = Materials.Integrity(mat) * wear;
            }
            cell.Material = (byte)mat;
            cell.State = data.State[i];
            int hp = data.Integrity[2 * i] | (data.Integrity[2 * i + 1] << 8);
            // The saved value is clamped to the possibly rescaled maximum.
            cell.Integrity = Math.Min(hp / 100f, cell.MaxIntegrity);
            cell.Tint = new Color(data.Tint[3 * i], data.Tint[3 * i + 1], data.Tint[3 * i + 2]);
        }
        // Both flags are set because state, tint and material may all have changed.
        _dirty = true; _collisionDirty = true;
        Recount();
    }

    private void Recount()
    {
        int n = 0;
        for (int i = 0; i < _cells.Length; i++) if (_cells[i].State != (byte)State.Broken) n++;
        _solidCount = n;
    }
    public bool HasSolid => AnySolid;
    /// <summary>
    /// The discarded read forces EnsureCollision and Recount, so the count is current before
    /// dividing. An empty grid returns 0.
    /// </summary>
    public float SolidFraction
    {
        get { _ = AnySolid; return _cells.Length == 0 ? 0f : (float)_solidCount / _cells.Length; }
    }
    private bool AnySolid
    {
        get { EnsureCollision(); return _solidCount > 0; }
    }

    /// <summary>
    /// Releases only the baked texture; the next bake creates a new one.
    /// </summary>
    public void Dispose()
    {
        _tex?.Dispose();
        _tex = null;
    }
}
