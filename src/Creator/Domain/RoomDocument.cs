using System;
using System.Collections.Generic;
using Melreren.Liquids;

namespace Melreren.Creator.Domain;

/// <summary>
/// Room discriminator. Holds the room's grid size, spawn point, per-cell
/// material ids and liquid lists.
/// </summary>
public sealed class RoomDocument : ContentDocument
{
    /// <summary>
    /// Default grid is 134 x 60, giving 8040 cells.
    /// </summary>
    public const int DefaultColumns = 134;
    public const int DefaultRows = 60;

    public RoomDocument() : base(CreatorContentType.Room) {}

    public int Columns { get; set; } = DefaultColumns;
    public int Rows    { get; set; } = DefaultRows;
    public float SpawnX { get; set; } = 140f;
    public float SpawnY { get; set; } = 640f;

    /// <summary>
    /// Row-major cell material ids. Cell (col, row) maps to
    /// <c>Cells[row * Columns + col]</c>; the array may be shorter than
    /// <see cref="CellCount"/> and grows on <see cref="SetCell"/>.
    /// </summary>
    public string[] Cells { get; set; } = Array.Empty<string>();

    /// <summary>Liquid pools authored in this room.</summary>
    public List<LiquidRegionData> LiquidRegions { get; set; } = new();
    /// <summary>Continuous generators that feed a region.</summary>
    public List<LiquidSourceData> LiquidSources { get; set; } = new();
    /// <summary>Cells that remove liquid.</summary>
    public List<LiquidDrainData> LiquidDrains { get; set; } = new();
    /// <summary>Water-motion overlays.</summary>
    public List<LiquidCurrentData> LiquidCurrents { get; set; } = new();

    /// <summary>Number of cells in the grid (Columns * Rows).</summary>
    public int CellCount => Columns * Rows;

    /// <summary>
    /// Material at cell (<paramref name="column"/>, <paramref name="row"/>),
    /// or <c>null</c> when out of range or not yet stored.
    /// </summary>
    public string GetCell(int column, int row)
    {
        // The length check covers a Cells array shorter than the grid, e.g. after loading a sparse
        // or older room.
        if (column < 0 || row < 0 || column >= Columns || row >= Rows
            || row * Columns + column >= Cells.Length)
            return null;
        return Cells[row * Columns + column];
    }

    /// <summary>
    /// Out-of-range coordinates are silently ignored.
    /// </summary>
    public void SetCell(int column, int row, string materialId)
    {
        if (column < 0 || row < 0 || column >= Columns || row >= Rows)
            return;
        int idx = row * Columns + column;
        // Grows to the full grid at once, so a later write on the same grid size never reallocates
        // again.
        if (idx >= Cells.Length)
        {
            var resized = new string[CellCount];
            // Min keeps the copy in bounds if Cells is longer than CellCount after Columns or Rows
            // shrink.
            Array.Copy(Cells, resized, Math.Min(Cells.Length, CellCount));
            Cells = resized;
        }
        // Indexing relies on the current Columns; changing Columns without remapping Cells shifts
        // every stored cell.
        Cells[idx] = materialId;
    }

    public static RoomDocument CreateDefault()
    {
        var doc = new RoomDocument();
        // bottom row only
        for (int c = 0; c < doc.Columns; c++)
            doc.SetCell(c, doc.Rows - 1, "stone");
        return doc;
    }

    public RoomDocument Clone() => new()
    {
        Id = Id, Name = Name, Description = Description, SchemaVersion = SchemaVersion,
        CreatedUtc = CreatedUtc, ModifiedUtc = ModifiedUtc,
        Columns = Columns, Rows = Rows, SpawnX = SpawnX, SpawnY = SpawnY,
        Cells = (string[])Cells.Clone(),
        LiquidRegions = CloneAll(LiquidRegions, static d => d.Clone()),
        LiquidSources = CloneAll(LiquidSources, static d => d.Clone()),
        LiquidDrains = CloneAll(LiquidDrains, static d => d.Clone()),
        LiquidCurrents = CloneAll(LiquidCurrents, static d => d.Clone()),
    };

    /// <summary>Deep-copies a liquid list.</summary>
    private static List<T> CloneAll<T>(List<T> source, Func<T, T> clone)
    {
        var copy = new List<T>(source.Count);
        for (int i = 0; i < source.Count; i++)
            copy.Add(clone(source[i]));
        return copy;
    }
}
