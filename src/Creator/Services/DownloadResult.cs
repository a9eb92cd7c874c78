using System.Text.Json;
using Melreren.Creator.Api;
using Melreren.Creator.Domain;

namespace Melreren.Creator.Services;

/// <summary>Result of fetching one enemy/room/encounter/run from the Creator API.</summary>
public sealed record DownloadResult(
    bool Ok,
    string Message,
    EnemyDocument? Doc = null,
    RoomDocument? Room = null,
    EncounterDocument? Encounter = null,
    RunDocument? Run = null);
