/*
 * The four kinds of creator content: runs, rooms, enemies and encounters.
 */
namespace Melreren.Creator.Domain;

public enum CreatorContentType { Run, Room, Enemy, Encounter }
