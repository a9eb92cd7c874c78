/*
 * Holds a copy of a room's four liquid lists. Capture clones each element out of the room, and
 * ApplyTo clears the room's lists and refills them with fresh clones. As a result, one snapshot
 * can be applied any number of times without sharing element objects with the room.
 */
using System.Collections.Generic;
using Melreren.Creator.Domain;
using Melreren.Liquids;

namespace Melreren.Creator.Editor;

/// <summary>
/// Deep copy of a room's four liquid lists. Edits snapshot before/after
/// so undo can restore the exact liquid state.
/// </summary>
public sealed class LiquidSnapshot
{
    public List<LiquidRegionData> Regions { get; } = new();
    public List<LiquidSourceData> Sources { get; } = new();
    public List<LiquidDrainData> Drains { get; } = new();
    public List<LiquidCurrentData> Currents { get; } = new();

    /// <summary>
    /// Taking one snapshot before an edit and one after gives the two states that LiquidEditCommand
    /// switches between.
    /// </summary>
    public static LiquidSnapshot Capture(RoomDocument doc)
    {
        var snap = new LiquidSnapshot();
        foreach (var region in doc.LiquidRegions) snap.Regions.Add(region.Clone());
        foreach (var source in doc.LiquidSources) snap.Sources.Add(source.Clone());
        foreach (var drain in doc.LiquidDrains) snap.Drains.Add(drain.Clone());
        foreach (var current in doc.LiquidCurrents) snap.Currents.Add(current.Clone());
        return snap;
    }

    /// <summary>
    /// This refills the room's existing list objects instead of assigning new ones, so any holder
    /// of those list references sees the restored contents.
    /// </summary>
    public void ApplyTo(RoomDocument doc)
    {
        doc.LiquidRegions.Clear();
        foreach (var region in Regions) doc.LiquidRegions.Add(region.Clone());
        doc.LiquidSources.Clear();
        foreach (var source in Sources) doc.LiquidSources.Add(source.Clone());
        doc.LiquidDrains.Clear();
        foreach (var drain in Drains) doc.LiquidDrains.Add(drain.Clone());
        doc.LiquidCurrents.Clear();
        foreach (var current in Currents) doc.LiquidCurrents.Add(current.Clone());
    }
}
