/*
 * A ranged enemy that relies on RangedEnemy for movement and firing cycles, setting its own walk
 * speed, range band and timings. When the base class fires, OnFire sends three spore projectiles
 * toward the player's mid-body and spawns a muzzle burst.
 */
using System;
using Microsoft.Xna.Framework;
using Melreren.Combat;
using Melreren.World;

namespace Melreren.Enemies
{
    public class Spreader : RangedEnemy
    {
        public Spreader(Vector2 position, EnemyTuning tuning = default) : base(position, 26f, 45f, new Color(96, 138, 70), tuning) { }

        public override int EssenceValue => _tuning.EssenceValue ?? 3;
        protected override float WalkSpeed => 95f;
        protected override float RangeMin => 240f;
        protected override float RangeMax => 420f;
        protected override Color CoreColor => new Color(150, 235, 100);
        /// <summary>
        /// Windup lasts 0.65 to 0.9 seconds, cooldown 1.4 to 2.2.
        /// </summary>
        protected override float WindupTime() => 0.65f + (float)_rng.NextDouble() * 0.25f;
        protected override float CooldownTime() => 1.4f + (float)_rng.NextDouble() * 0.8f;

        protected override void OnFire(GameWorld world)
        {
            // One forgiving burst: three spores in a shallow 3-spread.
            var sporeDef = ProjectileLibrary.SporeBurst;
            // Aims at half the body height above Position, so spores target the player's middle.
            var toPlayer = (world.Player.Position + new Vector2(0f, -Melreren.Player.Reaper.BodyHeight / 2f)) - MuzzlePosition;
            // When the player is under one unit away, normalizing would be unstable, so it fires
            // along the facing direction.
            Vector2 dir = toPlayer.LengthSquared() < 1f ? new Vector2(_facing, 0f) : Vector2.Normalize(toPlayer);
            float baseAng = MathF.Atan2(dir.Y, dir.X);
            for (int i = -1; i <= 1; i++)
            {
                // Side spores leave 0.26 rad (about 15°) either side of the center shot.
                float a = baseAng + i * 0.26f;
                world.Projectiles.Spawn(sporeDef, MuzzlePosition, new Vector2(MathF.Cos(a), MathF.Sin(a)) * sporeDef.Speed);
            }
            world.Particles.SpawnBurst(MuzzlePosition, 10, CoreColor, 50, 200, 2, 4, 0.2f, 0.5f);
        }
    }
}
