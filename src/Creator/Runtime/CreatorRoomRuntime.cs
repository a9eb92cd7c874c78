using Melreren.Creator.Domain;
using Melreren.Creator.Materials;
using Melreren.Liquids;
using Melreren.Structures;

namespace Melreren.Creator.Runtime;

/// <summary>
/// Turns a validated <see cref="RoomDocument"/> into the same occupancy and
/// material delegates the playable terrain generators produce. Runtime
/// materials are resolved once, up front, so the hot-path lookups stay
/// branch-cheap and allocation-free.
/// </summary>
public static partial class CreatorRoomRuntime
{
    public static (Func<int, int, bool> Exists, Func<int, int, Material> GetMaterial) BuildDelegates(
        RoomDocument doc)
    {
        if (doc.Columns <= 0 || doc.Rows <= 0)
        {
            throw new InvalidDataException("Room grid dimensions must be positive.");
        }

        // CellCount is compared against the array's actual length; the delegates below index it
        // without any bounds checks.
        if (doc.Cells.Length != doc.CellCount)
        {
            throw new InvalidDataException(
                $"Room grid has {doc.Cells.Length} cells, expected {doc.CellCount}.");
        }

        Material[] runtime = new Material[doc.CellCount];

        for (int index = 0; index < runtime.Length; index++)
        {
            string? cell = doc.Cells[index];
            // Each material is resolved once here, so the per-cell delegate is a plain array read.
            // Null (empty) cells get Stone only as a placeholder, since Exists reports them as
            // empty.
            runtime[index] = cell is null ? Material.Stone : CreatorMaterials.ToRuntime(cell);
        }

        // Neither delegate checks bounds, so callers must pass 0 <= column < Columns and 0 <= row
        // < Rows.
        return (
            (column, row) => doc.GetCell(column, row) != null,
            (column, row) => runtime[row * doc.Columns + column]);
    }
}
