using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Melreren.Core;
using Melreren.Enemies;
using Melreren.Particles;
using Melreren.Player;

namespace Melreren.Combat
{
    public sealed class Projectile
    {
        private Vector2 _velocity;
        private int _pierceLeft;
        private float _trailAccumulator;
        // Enemies already hit during this flight: with pierce a projectile must not deal damage twice
        // to the same thing as its travel window sweeps past it again across consecutive steps.
        private readonly HashSet<IEnemy> _hit = new();

        public ProjectileDefinition Def { get; private set; }
        public Vector2 Position { get; private set; }
        public Vector2 PreviousPosition { get; private set; }
        public Vector2 Velocity => _velocity;
        public bool Active { get; private set; }
        public float Age { get; private set; }

        public void Spawn(ProjectileDefinition def, Vector2 position, Vector2 velocity)
        {
            Def = def;
            Position = PreviousPosition = position;
            _velocity = velocity;
            Age = 0f;
            _pierceLeft = def.Pierce;
            _hit.Clear();
            _trailAccumulator = 0f;
            Active = true;
        }

        public void Update(float dt, IProjectileField field)
        {
            if (!Active || dt <= 0f) return;

            Age += dt;
            if (Age >= Def.Lifetime) { Active = false; return; }

            _velocity.Y += Def.Gravity * dt;
            PreviousPosition = Position;
            Vector2 from = Position;
            Vector2 to = Position + _velocity * dt;

            // swept, not endpoint-sampled: a fast ember or soul bolt crosses several pixels in one
            // step, so a tick-start overlap test would let it tunnel through a narrow target. Each
            // stage sweeps against the previous stage's closest contact so the earliest hit wins and the
            // bolt stops there instead of clipping through whatever lies behind the thing it actually struck.
            Vector2 dir = _velocity.LengthSquared() > 0.001f ? Vector2.Normalize(_velocity) : Vector2.UnitX;
            ProjectileTargets targets = Def.Targets == ProjectileTargets.None
                ? ProjectileTargets.Player | ProjectileTargets.Enemy
                : Def.Targets;

            while (Active)
            {
                const float NoHit = float.PositiveInfinity;
                float earliest = NoHit;
                // 1 = solid, 2 = player guard contact, 3 = player body, 4 = enemy.
                int hitKind = 0;
                IEnemy hitEnemy = null;

                if (field.SweepSolid(from, to, Def.Radius, out float hSolid))
                {
                    earliest = hSolid;
                    hitKind = 1;
                }

                Reaper player = field.Player;
                if (targets.HasFlag(ProjectileTargets.Player) && player is { IsDead: false })
                {
                    DamageRequest probe = DamageRequest.Projectile(Def.Damage, dir * Def.KnockbackStrength, from, player.Hurtbox.Center.ToVector2());
                    if (player.IsGuarding && PlayerDamageResolver.InArc(probe, player.Facing) &&
                        new CombatShape(player.GuardRegion).Sweep(from, to, Def.Radius, out float hGuard) && hGuard < earliest)
                    {
                        earliest = hGuard;
                        hitKind = 2;
                    }
                    if (new CombatShape(player.Hurtbox).Sweep(from, to, Def.Radius, out float hBody) && hBody < earliest)
                    {
                        earliest = hBody;
                        hitKind = 3;
                    }
                }

                if (targets.HasFlag(ProjectileTargets.Enemy))
                {
                    for (int e = 0; e < field.Enemies.Count; e++)
                    {
                        IEnemy enemy = field.Enemies[e];
                        if (enemy.Dead || _hit.Contains(enemy)) continue;

                        // Several hurt regions, not one lump box: the earliest region the bolt crosses
                        // is the one it hits.
                        for (int region = 0; region < enemy.HurtRegionCount; region++)
                        {
                            if (enemy.HurtRegion(region).Sweep(from, to, Def.Radius, out float hRegion) && hRegion < earliest)
                            {
                                earliest = hRegion;
                                hitKind = 4;
                                hitEnemy = enemy;
                            }
                        }
                    }
                }

                if (hitKind == 0)
                {
                    Position = to;
                    break;
                }

                Position = Vector2.Lerp(from, to, earliest);

                if (hitKind == 1)
                {
                    field.Particles.SpawnBurst(Position, 6, Def.Color, 30f, 140f, 2f, 4f, 0.2f, 0.5f);
                    field.Audio?.PlaySfxAt("projectile_hit", Position);
                    Active = false;
                }
                else if (hitKind == 2 || hitKind == 3)
                {
                    DamageRequest hit = DamageRequest.Projectile(Def.Damage, dir * Def.KnockbackStrength, Position - dir * 0.01f, player.Hurtbox.Center.ToVector2());
                    hit.ContactPosition = Position;
                    hit.GuardContact = hitKind == 2;
                    hit.TimeBeforeStepEnd = (1f - earliest) * dt;
                    player.TakeHit(hit);
#if DEBUG
                    if (CollisionDebug.Logging)
                        CollisionDebug.Log($"[PROJHIT] target=player guard={hitKind == 2}");
#endif
                    Active = false;
                }
                else
                {
                    _hit.Add(hitEnemy);
                    hitEnemy.TakeDamage(Def.Damage, dir * Def.KnockbackStrength, field.Particles);
                    if (Def.HitEffect is { } effect)
                        hitEnemy.Effects.Apply(effect, Def.HitEffectDuration, Def.HitEffectDamagePerTick);
                    field.Audio?.PlaySfxAt("enemy_hit", Position);
                    field.Audio?.MarkCombat();
                    if (--_pierceLeft < 0) Active = false;
                }
            }

            if (!Active) return;

            Rectangle r = field.Room;
            if (Position.X < r.Left - 40 || Position.X > r.Right + 40 ||
                Position.Y < r.Top - 60 || Position.Y > r.Bottom + 60)
            {
                Active = false;
                return;
            }

            // Thin trail: spawn at a fixed rate over flight time.
            if (Def.TrailRate > 0f)
            {
                _trailAccumulator += dt;
                float interval = 1f / Def.TrailRate;
                while (_trailAccumulator >= interval)
                {
                    _trailAccumulator -= interval;
                    field.Particles.SpawnBurst(Position, 1, Def.Color, 10f, 40f, 2f, 3f, 0.15f, 0.35f);
                }
            }
        }

        public void Draw(SpriteBatch sb, Texture2D tex)
        {
            if (!Active) return;
            int r = (int)MathF.Ceiling(Def.Radius);
            for (int o = -r; o < r; o++)
            {
                int half = (int)MathF.Ceiling(MathF.Sqrt(Math.Max(0f, Def.Radius * Def.Radius - (o + 0.5f) * (o + 0.5f))));
                if (half > 0)
                    sb.Draw(tex, new Rectangle((int)MathF.Round(Position.X) - half, (int)MathF.Round(Position.Y) + o, half * 2, 1), Def.Color);
            }
        }
    }

    // Static definitions - tune here, not at the call site.
    public static class ProjectileLibrary
    {
        public static readonly ProjectileDefinition EmberShot = new()
        {
            Targets = ProjectileTargets.Player, Damage = 10f, KnockbackStrength = 260f,
            Speed = 540f, Radius = 7f, Lifetime = 3.4f, Gravity = 0f, Pierce = 0,
            Color = new Color(255, 150, 60), GlowRadius = 90f, GlowIntensity = 0.8f, TrailRate = 40f
        };

        public static readonly ProjectileDefinition SporeBurst = new()
        {
            Targets = ProjectileTargets.Player, Damage = 7f, KnockbackStrength = 180f,
            Speed = 300f, Radius = 6f, Lifetime = 2.8f, Gravity = 0f, Pierce = 0,
            Color = new Color(150, 235, 100), GlowRadius = 70f, GlowIntensity = 0.6f, TrailRate = 24f
        };

        public static readonly ProjectileDefinition WailShot = new()
        {
            Targets = ProjectileTargets.Player, Damage = 9f, KnockbackStrength = 240f,
            Speed = 430f, Radius = 7f, Lifetime = 3.2f, Gravity = 0f, Pierce = 1,
            Color = new Color(196, 120, 255), GlowRadius = 84f, GlowIntensity = 0.75f, TrailRate = 34f
        };

        public static readonly ProjectileDefinition SoulBolt = new()
        {
            Targets = ProjectileTargets.Enemy, Damage = 14f, KnockbackStrength = 320f,
            Speed = 620f, Radius = 7f, Lifetime = 1.6f, Gravity = 0f, Pierce = 0,
            Color = new Color(110, 225, 240), GlowRadius = 80f, GlowIntensity = 0.7f, TrailRate = 30f
        };

        public static readonly ProjectileDefinition BellowShot = new()
        {
            Targets = ProjectileTargets.Player, Damage = 12f, KnockbackStrength = 300f,
            Speed = 360f, Radius = 9f, Lifetime = 3.8f, Gravity = 540f, Pierce = 0,
            Color = new Color(255, 120, 70), GlowRadius = 92f, GlowIntensity = 0.8f, TrailRate = 30f
        };
    }
}
