/*
 * The room types in a run, and a run's status: active, or ended by death, completion or
 * abandonment.
 */
using Melreren.Structures;
using Melreren.Creator.Domain;

namespace Melreren.Roguelike;

public enum RoomType
{
    Combat = 0,
    Treasure,
    Challenge,
    Miniboss,
    Boss,
    Sanctum,
}

public enum RunStatus
{
    Active = 0,
    Dead,
    Complete,
    Abandoned,
}
