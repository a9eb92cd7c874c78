using Microsoft.Xna.Framework;
using Melreren.Enemies;
using Melreren.Structures;
using Melreren.World.Gen;

namespace Melreren.World;

/// <summary>
/// The hand-authored prototype room: a stone floor, a few platforms, blocks of the
/// special materials, a sample of each enemy, and an exit on the right edge.
/// </summary>
public static class PrototypeRoom
{
    /// <summary>
    /// This value is also used as the Y of the highest upper-route platform.
    /// </summary>
    public const float FirstThreatX = 400f;

    /// <summary>
    /// These match RoomGenerator's fixed 1600x720 layout and spawn point.
    /// </summary>
    public static readonly Rectangle Bounds = new(0, 0, 1600, 720);
    public static readonly Vector2 Spawn = new(140f, 640f);

    public static void Build(GameWorld world, bool upperRoute = false)
    {
        // Each structure's emitter bursts eight particles from the center of the rectangle it
        // passes in.
        void Fx(Rectangle rect, Color color) =>
            world.Particles.SpawnBurst(new Vector2(rect.Center.X, rect.Center.Y), 8, color, 50f, 220f, 2f, 4f, 0.3f, 0.7f);

        // Exit on the right edge.
        world.Structures.Add(new ParticleStructure(new Vector2(1540f, 640f), 5, 1, Material.Stone, 9, onCellBroken: Fx, indestructible: true));
        // Ground across the whole room.
        world.Structures.Add(new ParticleStructure(new Vector2(0f, 640f), 134, 7, Material.Stone, 1, onCellBroken: Fx));
        // A low step and a raised platform mid-room.
        world.Structures.Add(new ParticleStructure(new Vector2(330f, 616f), 2, 2, Material.Stone, 11, onCellBroken: Fx));
        world.Structures.Add(new ParticleStructure(new Vector2(450f, 520f), 8, 2, Material.Stone, 2, onCellBroken: Fx));

        // The three special material textures, side by side.
        world.Structures.Add(new ParticleStructure(new Vector2(810f, 520f), 6, 2, Material.Ember, 3, onCellBroken: Fx));
        world.Structures.Add(new ParticleStructure(new Vector2(930f, 520f), 6, 2, Material.Toxic, 4, onCellBroken: Fx));
        world.Structures.Add(new ParticleStructure(new Vector2(1050f, 520f), 6, 2, Material.Voltaic, 5, onCellBroken: Fx));

        // Optional upper route: a second exit and higher platforms.
        if (upperRoute)
        {
            world.Structures.Add(new ParticleStructure(new Vector2(1540f, 303f), 5, 1, Material.Stone, 10, onCellBroken: Fx, indestructible: true));
            world.Structures.Add(new ParticleStructure(new Vector2(1370f, 520f), 10, 2, Material.Stone, 12, onCellBroken: Fx));
            world.Structures.Add(new ParticleStructure(new Vector2(1390f, 444f), 5, 2, Material.Spirit, 7, onCellBroken: Fx));
            world.Structures.Add(new ParticleStructure(new Vector2(1500f, FirstThreatX), 5, 2, Material.Stone, 13, onCellBroken: Fx));
        }

        world.Enemies.Add(new SludgeEnemy(new Vector2(650f, 614f), SludgeEnemy.SizeClass.Medium));
        world.Enemies.Add(new Mimic(new Vector2(905f, 616f)));
        // Y 494 puts it above the toxic block, whose top is at 520.
        world.Enemies.Add(new Spreader(new Vector2(966f, 494f)));             // sits on the toxic block
        world.Enemies.Add(new SludgeEnemy(new Vector2(1086f, 614f), SludgeEnemy.SizeClass.Medium));
        world.Enemies.Add(new Bomber(new Vector2(1200f, 620f)));
        world.Enemies.Add(new Shooter(new Vector2(1330f, 616f)));
    }
}
