/*
 * Builds one of three bosses from an index. Create treats any index other than 1 or 2, including
 * negative or too-large ones, as Colossus.
 */
using Microsoft.Xna.Framework;
using Melreren.World;

namespace Melreren.Enemies;

/// <summary>The built-in boss roster.</summary>
public static class BossCatalog
{
    /// <summary>Names in spawn order; the index matches <see cref="Create"/>.</summary>
    public static readonly string[] Names = { "Colossus", "Hollow Choir", "Wraith" };

    public const int Count = 3;

    public static IEnemy Create(int index, Vector2 spot, float scale, GameWorld world) => index switch
    {
        1 => new HollowChoir(spot, scale, world),
        2 => new Wraith(spot, scale, world),
        _ => new Colossus(spot, scale, world),
    };

    /// <summary>
    /// Clamps instead, so 5 names "Wraith" while Create(5) builds a Colossus.
    /// </summary>
    public static string Name(int index) => Names[System.Math.Clamp(index, 0, Count - 1)];
}
