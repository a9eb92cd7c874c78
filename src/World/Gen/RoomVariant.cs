/*
 * Room layout archetypes and the three room sizes used in generation.
 */
namespace Melreren.World.Gen;

public enum RoomArchetype
{
    Traversal,
    Vertical,
    Arena,
    Bridge,
    Cavern,
    Tower,
    Islands,
    Gauntlet,
    Secret,
}

public enum RoomSize
{
    Small,
    Medium,
    Large,
}
