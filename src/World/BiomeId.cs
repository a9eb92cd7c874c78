/*
 * The five biomes, numbered 0 to 4 in the order they are declared.
 */
namespace Melreren.World;

public enum BiomeId : int
{
    AshFields,
    FrozenHollow,
    RottingGarden,
    StormFoundry,
    TheVoid,
}
