/*
 * Checks a room document's liquid content and collects every problem as an error or a warning,
 * rather than stopping at the first one. Validate runs its checks in a fixed order: collection
 * counts, id rules, then each region, source, drain and current, and finally total coverage.
 * FirstError reuses that list, so this order decides which message it reports. The geometry
 * helpers read the grid through GetCell and treat any non-null cell as solid terrain.
 */
using Melreren.Creator.Domain;
using Melreren.Creator.Runtime;
using Melreren.Liquids;

namespace Melreren.Creator.Services;

/// <summary>
/// One problem found in a room's liquid content. Errors must be fixed before
/// the room may be published; warnings are advisory.
/// </summary>
public readonly record struct LiquidValidationIssue(bool IsError, string Message);

/// <summary>
/// Validates a room's liquids: catalog ids, counts, and the geometry of
/// regions, sources, drains and currents against the grid. No I/O.
/// </summary>
public static class LiquidValidator
{
    /// <summary>
    /// Covered-cell count above which a warning appears.
    /// </summary>
    public const int HeavyLiquidCellThreshold = 2_000;

    /// <summary>All issues in the room, errors and warnings alike.</summary>
    public static List<LiquidValidationIssue> Validate(RoomDocument doc)
    {
        var issues = new List<LiquidValidationIssue>();
        var columns = doc.Columns;
        var rows = doc.Rows;

        // A count limit only adds an error; the items past the limit are still checked below, so
        // one oversized room can report many issues.
        if (doc.LiquidRegions.Count > 256)
            issues.Add(Error($"A room may contain at most {256} liquid regions."));
        if (doc.LiquidSources.Count > 32)
            issues.Add(Error($"A room may contain at most {32} liquid sources."));
        if (doc.LiquidDrains.Count > 32)
            issues.Add(Error($"A room may contain at most {32} liquid drains."));
        if (doc.LiquidCurrents.Count > 32)
            issues.Add(Error($"A room may contain at most {32} liquid currents."));

        // Ids are checked separately for each kind, so a source and a drain may share an id
        // without error.
        CheckIds(issues, "liquid source", doc.LiquidSources, source => source.Id);
        CheckIds(issues, "liquid drain", doc.LiquidDrains, drain => drain.Id);
        CheckIds(issues, "liquid current", doc.LiquidCurrents, current => current.Id);

        foreach (var region in doc.LiquidRegions)
        {
            // A null from the catalog lookup is treated as an unknown liquid id.
            if (LiquidCatalog.TryGet(region.LiquidId) == null)
                issues.Add(Error($"Unknown liquid '{region.LiquidId}' in a region."));
            if (region.Fill is < 0f or > 1f)
                issues.Add(Error($"A liquid region has a fill level outside 0..1 at ({region.X}, {region.Y})."));
            // Size, bounds and solid overlap are chained, so the solid scan only runs for a
            // non-empty region lying fully inside the grid. For example, with 40 columns, X 35 and
            // Width 6 give 41 > 40, which is an out-of-room error.
            if (region.Width <= 0 || region.Height <= 0)
                issues.Add(Error($"A liquid region has an empty size at ({region.X}, {region.Y})."));
            else if (region.X < 0 || region.Y < 0 || region.X + region.Width > columns || region.Y + region.Height > rows)
                issues.Add(Error($"A liquid region extends outside the room at ({region.X}, {region.Y})."));
            else if (RegionTouchesSolid(doc, region))
                issues.Add(Warning($"A liquid region overlaps solid terrain at ({region.X}, {region.Y})."));
        }

        foreach (var source in doc.LiquidSources)
        {
            if (LiquidCatalog.TryGet(source.LiquidId) == null)
                issues.Add(Error($"Unknown liquid '{source.LiquidId}' in a source."));
            // The buried check runs only once the cell is known to be inside the grid, so GetCell
            // never sees out-of-range coordinates here.
            if (source.CellX < 0 || source.CellY < 0 || source.CellX >= columns || source.CellY >= rows)
                issues.Add(Error($"A liquid source sits outside the room at ({source.CellX}, {source.CellY})."));
            else if (doc.GetCell(source.CellX, source.CellY) != null)
                issues.Add(Warning($"A liquid source is buried in solid terrain at ({source.CellX}, {source.CellY})."));
            // Infinite sources skip both volume checks, while a finite source needs a budget in
            // (0, 4096].
            if (!source.Infinite && source.MaxVolume <= 0)
                issues.Add(Error("A finite liquid source has no volume budget."));
            else if (!source.Infinite && source.MaxVolume > 4096f)
                issues.Add(Error($"A finite liquid source's volume budget exceeds {4096f}."));
            if (source.EmissionRate is < 0f or > 50f)
                issues.Add(Error($"A liquid source's emission rate is outside {0f}..{50f}."));
            if (source.Pressure is < 0.25f or > 4f)
                issues.Add(Error($"A liquid source's pressure is outside {0.25f}..{4f}."));
        }

        foreach (var drain in doc.LiquidDrains)
        {
            // A drain with an empty accepted list produces no issue here.
            foreach (var acceptedId in drain.AcceptedLiquidIds)
            {
                if (LiquidCatalog.TryGet(acceptedId) == null)
                    issues.Add(Error($"Unknown liquid '{acceptedId}' in a drain's accepted list."));
            }
            // Only a drain whose every cell is solid gets a warning; a partly covered drain is
            // accepted.
            if (drain.Width <= 0 || drain.Height <= 0)
                issues.Add(Error($"A liquid drain has an empty size at ({drain.X}, {drain.Y})."));
            else if (drain.X < 0 || drain.Y < 0 || drain.X + drain.Width > columns || drain.Y + drain.Height > rows)
                issues.Add(Error($"A liquid drain extends outside the room at ({drain.X}, {drain.Y})."));
            else if (DrainCoveredBySolid(doc, drain))
                issues.Add(Warning($"A liquid drain is fully covered by solid terrain at ({drain.X}, {drain.Y})."));
            if (drain.DrainRate is < 0f or > 100f)
                issues.Add(Error($"A liquid drain's rate is outside {0f}..{100f}."));
        }

        foreach (var current in doc.LiquidCurrents)
        {
            // Currents get size and bounds checks but no solid-terrain check.
            if (current.Width <= 0 || current.Height <= 0)
                issues.Add(Error($"A liquid current has an empty size at ({current.X}, {current.Y})."));
            else if (current.X < 0 || current.Y < 0 || current.X + current.Width > columns || current.Y + current.Height > rows)
                issues.Add(Error($"A liquid current extends outside the room at ({current.X}, {current.Y})."));
            // Only the all-zero direction is rejected; any other vector passes, whatever its
            // length.
            if (current.DirectionX == 0f && current.DirectionY == 0f)
                issues.Add(Error($"A liquid current has no direction at ({current.X}, {current.Y})."));
            if (current.Strength is < 0f or > 500f)
                issues.Add(Error($"A liquid current's strength is outside {0f}..{500f}."));
        }

        // The coverage warning comes last and is added once for the whole room, not once per
        // region.
        var coveredCells = LiquidRegionOps.CoveredCellCount(doc.LiquidRegions, columns, rows);
        if (coveredCells > HeavyLiquidCellThreshold)
            issues.Add(Warning($"Large liquid volume ({coveredCells} cells) may impact performance."));

        return issues;
    }

    /// <summary>The first error-level message, or null when there is none.</summary>
    public static string? FirstError(RoomDocument doc)
    {
        // The full validation runs even though only one message is needed; warnings earlier in the
        // list are passed over, so the result follows Validate's check order.
        foreach (var issue in Validate(doc))
            if (issue.IsError) return issue.Message;
        return null;
    }

    private static bool RegionTouchesSolid(RoomDocument doc, LiquidRegionData region)
    {
        // Bounds are clamped to the grid even though Validate only calls this for in-bounds
        // regions, and the scan returns at the first solid cell found.
        var startColumn = Math.Max(0, region.X);
        var startRow = Math.Max(0, region.Y);
        var endColumn = Math.Min(doc.Columns, region.X + region.Width);
        var endRow = Math.Min(doc.Rows, region.Y + region.Height);
        for (var row = startRow; row < endRow; row++)
        for (var column = startColumn; column < endColumn; column++)
        {
            if (doc.GetCell(column, row) != null) return true;
        }
        return false;
    }

    private static bool DrainCoveredBySolid(RoomDocument doc, LiquidDrainData drain)
    {
        var solidCells = 0;
        var totalCells = 0;
        for (var row = Math.Max(0, drain.Y); row < Math.Min(doc.Rows, drain.Y + drain.Height); row++)
        for (var column = Math.Max(0, drain.X); column < Math.Min(doc.Columns, drain.X + drain.Width); column++)
        {
            totalCells++;
            if (doc.GetCell(column, row) != null) solidCells++;
        }
        // The totalCells > 0 test keeps a drain with no cells in the grid from counting as fully
        // covered. For example, a 2x1 drain with one solid cell gives 1 of 2, so the result is
        // false.
        return totalCells > 0 && solidCells == totalCells;
    }

    private static void CheckIds<T>(List<LiquidValidationIssue> issues, string label,
        IReadOnlyList<T> items, Func<T, string> idOf)
    {
        // An empty or overlong id is reported but never added to seen, so only valid ids are
        // compared for duplicates; three uses of 'a' give two duplicate errors.
        var seen = new HashSet<string>();
        foreach (var item in items)
        {
            var id = idOf(item);
            if (id.Length is 0 or > 32)
                issues.Add(Error($"A {label} needs an id of 1 to {32} characters."));
            else if (!seen.Add(id))
                issues.Add(Error($"The {label} id '{id}' is used more than once."));
        }
    }

    /// <summary>
    /// Error-level issues are the ones FirstError reports.
    /// </summary>
    private static LiquidValidationIssue Error(string message) => new(true, message);

    private static LiquidValidationIssue Warning(string message) => new(false, message);
}
