using System.IO;
using Microsoft.Xna.Framework;
using Melreren.Creator.Domain;
using Melreren.Liquids;
using Melreren.Structures;

namespace Melreren.Creator.Runtime;

/// <summary>
/// Liquids half of the creator runtime bridge: turns a validated room
/// document into the <see cref="LiquidRoomSpec"/> hosts build their
/// simulator from.
/// </summary>
public static partial class CreatorRoomRuntime
{
    /// <summary>
    /// Builds the runtime spec for a room. <paramref name="actions"/> are an
    /// encounter's scheduled timeline; pass null for a room-only world.
    /// Throws for invalid grid dimensions or unknown liquid ids.
    /// </summary>
    public static LiquidRoomSpec BuildLiquidSpec(
        RoomDocument doc,
        IReadOnlyList<EncounterActionData>? actions = null)
    {
        if (doc.Columns <= 0 || doc.Rows <= 0)
        {
            throw new InvalidDataException("Room grid dimensions must be positive.");
        }

        var regions = new List<LiquidRegionData>(doc.LiquidRegions.Count);

        foreach (LiquidRegionData region in doc.LiquidRegions)
        {
            // Unknown liquid ids fail here, at the runtime boundary.
            LiquidCatalog.Require(region.LiquidId);
            // Clones keep later editor changes to the document from affecting a spec that is
            // already built.
            regions.Add(region.Clone());
        }

        var sources = new List<LiquidSourceData>(doc.LiquidSources.Count);

        foreach (LiquidSourceData source in doc.LiquidSources)
        {
            LiquidCatalog.Require(source.LiquidId);
            sources.Add(source.Clone());
        }

        var drains = new List<LiquidDrainData>(doc.LiquidDrains.Count);

        foreach (LiquidDrainData drain in doc.LiquidDrains)
        {
            // A null or empty accepted list is not validated here.
            if (drain.AcceptedLiquidIds is not null && drain.AcceptedLiquidIds.Count > 0)
            {
                foreach (string id in drain.AcceptedLiquidIds)
                {
                    LiquidCatalog.Require(id);
                }
            }

            drains.Add(drain.Clone());
        }

        var currents = new List<LiquidCurrentData>(doc.LiquidCurrents.Count);

        foreach (LiquidCurrentData current in doc.LiquidCurrents)
        {
            currents.Add(current.Clone());
        }

        // Timeline actions are copied as they are; their action and target ids are not checked
        // here.
        var scheduled = new List<LiquidSimulator.ScheduledAction>(actions?.Count ?? 0);

        if (actions is not null)
        {
            foreach (EncounterActionData action in actions)
            {
                scheduled.Add(new LiquidSimulator.ScheduledAction(
                    action.Time, action.ActionId, action.TargetId, action.Value));
            }
        }

        return new LiquidRoomSpec
        {
            Columns          = doc.Columns,
            Rows             = doc.Rows,
            Regions          = regions,
            Sources          = sources,
            Drains           = drains,
            Currents         = currents,
            ScheduledActions = scheduled,
        };
    }

    /// <summary>
    /// Builds a world simulator for preview hosts: the room's solids under
    /// its liquid regions, without an encounter timeline. Returns false with
    /// a friendly message on invalid room shape or unknown liquid ids.
    /// </summary>
    public static bool TryBuildPreviewSim(
        RoomDocument doc,
        out LiquidSimulator? sim,
        out string error)
    {
        sim = null;

        try
        {
            LiquidRoomSpec spec = BuildLiquidSpec(doc);
            var grid = new LiquidGrid(spec.Columns, spec.Rows);
            // Only occupancy seeds the solids; materials play no part in the liquid grid.
            grid.InitializeSolids((column, row) => doc.GetCell(column, row) != null);

            // Regions are applied in list order, so where regions overlap, later ones may
            // overwrite earlier ones.
            foreach (LiquidRegionData region in spec.Regions)
            {
                LiquidDefinition definition = LiquidCatalog.Require(region.LiquidId);
                grid.ApplyRegion(region, definition.Kind);
            }

            sim = new LiquidSimulator(grid, spec);
            error = "";
            return true;
        }
        catch (Exception exception) when (exception is InvalidDataException
            or KeyNotFoundException or ArgumentException)
        {
            error = exception.Message;
            return false;
        }
    }
}
