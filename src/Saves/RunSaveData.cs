using System;
using System.Collections.Generic;

namespace Melreren.Saves;

/// <summary>
/// Versioned save data for one in-progress run.
/// </summary>
public sealed class RunSaveData
{
    /// <summary>
    /// Raise this when the layout changes so older saves can be told apart by SchemaVersion.
    /// </summary>
    public const int CurrentSchemaVersion = 1;

    /// <summary>
    /// New records get the current version; a loaded record keeps the value it was saved with.
    /// </summary>
    public int SchemaVersion { get; set; } = CurrentSchemaVersion;

    /// <summary>UTC time of the save.</summary>
    public DateTime SavedAtUtc { get; set; }

    /// <summary>The run's seed.</summary>
    public long Seed { get; set; }

    /// <summary>Id of the current node.</summary>
    public int NodeId { get; set; }

    // ---- run state ----
    public List<int> VisitedNodes { get; set; } = new();
    public RunStatsData Stats { get; set; } = new();

    public float MatterAmount { get; set; }

    public RunResourcesData Resources { get; set; } = new();
    public List<UpgradeStackData> Upgrades { get; set; } = new();

    // ---- player + room ----
    public PlayerSaveData Player { get; set; } = new();
    public RoomSaveData Room { get; set; } = new();

    // ---- open upgrade choice ----
    public bool Upgrading { get; set; }
    public bool UpgradeOffered { get; set; }

    /// <summary>The offered cards, by Id.</summary>
    public List<string> OfferIds { get; set; } = new();

    /// <summary>
    /// Which card in OfferIds was selected; it only has meaning while an upgrade choice is open.
    /// </summary>
    public int OfferIndex { get; set; }
}
