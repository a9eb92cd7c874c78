/*
 * Mimic enemy that sits still until the player comes within 175 units horizontally and 100
 * vertically, then wakes and hops after them, hurting on contact. Each Update first applies
 * status-effect damage, which can kill it before it moves. While dormant it does no physics at
 * all, and Update returns right after the wake check. Once awake it steers, hops, falls under
 * gravity and collides with the room and the player's body, then tries a contact hit. Draw uses an
 * 18-blob layout made once in the constructor, with separate dormant and awake looks.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Melreren.Core;
using Melreren.Combat;
using Melreren.Particles;
using Melreren.Player;
using Melreren.World;

namespace Melreren.Enemies
{
    /// <summary>
    /// Mimic — a pale jelly cube that lies dormant until the player comes near, then wakes and
    /// hops after them. Contact-only threat; a resting mimic does no harm until it wakes.
    /// </summary>
    public class Mimic : IEnemy
    {
        private Vector2 _position;
        private Vector2 _velocity;
        /// <summary>
        /// Counts down only while awake; a hop fires when it reaches zero on the ground, then it is
        /// reset to a random 0.9 to 1.6 seconds.
        /// </summary>
        private float _hopTimer;
        /// <summary>
        /// Seconds until another contact hit may land; set to 0.35 only when a hit succeeds.
        /// </summary>
        private float _contactCooldown;
        /// <summary>
        /// Running time that drives the dormant pulse, the awake wobble and the glow; it advances
        /// while dormant too.
        /// </summary>
        private float _animT;

        /// <summary>
        /// Parallel with _bodyColors: Draw uses entry i of both arrays for blob i.
        /// </summary>
        private readonly Vector2[] _bodyOffsets;
        private readonly Color[] _bodyColors;

        // playerBody is always Player.ColliderWorld — reuses a single array every frame.
        private readonly Rectangle[] _playerBody = new Rectangle[1];
        private readonly Random _rng = new();
        private readonly EnemyTuning _tuning;

        public Vector2 Position => _position;
        public Vector2 Velocity => _velocity;
        public float Radius { get; } = 24f;
        public float Hp { get; private set; }
        public float MaxHp { get; private set; }
        public bool OnGround { get; private set; }
        public bool Dead { get; private set; }
        /// <summary>
        /// Uses the tuning's essence override when present, otherwise 3.
        /// </summary>
        public int EssenceValue => _tuning.EssenceValue ?? 3;
        public bool Awake { get; private set; }

        public Color GlowColor => GlowCol;
        /// <summary>
        /// Zero while dormant; once awake it pulses between 0.45 and 0.60, since the absolute sine
        /// repeats every pi/5 seconds (about 0.63 s).
        /// </summary>
        public float GlowIntensity => Awake ? 0.45f + 0.15f * MathF.Abs(MathF.Sin(_animT * 5f)) : 0f;
        public Vector2 GlowPosition => _position;
        /// <summary>
        /// Square of side 1.7 × Radius centred on the position; with Radius 24 that is 40.8,
        /// truncated to 40.
        /// </summary>
        public Rectangle Hitbox => new Rectangle(
            (int)(_position.X - Radius * 0.85f), (int)(_position.Y - Radius * 0.85f),
            (int)(Radius * 1.7f), (int)(Radius * 1.7f));
        /// <summary>
        /// Ignores index and returns one fixed box reaching 24 left and 30 right of centre, and 10
        /// above and 15 below it.
        /// </summary>
        public CombatShape HurtRegion(int index) => new CombatShape(new Rectangle(
            (int)_position.X - 24, (int)_position.Y - 10,
            54, 25));
        /// <summary>
        /// Contact box of 60 by 35 while awake; the default shape while dormant.
        /// </summary>
        public CombatShape ContactRegion => Awake ? new CombatShape(new Rectangle(
            (int)_position.X - 28, (int)_position.Y - 14,
            60, 35)) : default;


        public StatusEffects Effects { get; } = new StatusEffects();

        public Mimic(Vector2 position, EnemyTuning tuning = default)
        {
            _position = position;
            // The tuning is passed through OrVanilla before use, and its HpScale multiplies the
            // base 35 health.
            _tuning = EnemyTuning.OrVanilla(tuning);
            MaxHp = 35f * _tuning.HpScale;
            Hp = MaxHp;

            // Jelly cube: a slightly irregular grid of pale gel blobs around its centre.
            _bodyOffsets = new Vector2[18];
            _bodyColors = new Color[18];
            var baseCol = new Color(118, 122, 134);
            for (int i = 0; i < _bodyOffsets.Length; i++)
            {
                // ring picks one of 6 columns and layer one of 3 rows; for i = 13, ring 1 and
                // layer 2 give a blob near (-13.5, 7) before jitter of up to ±2 and ±1.5.
                int ring = i % 6;
                int layer = i / 6;
                _bodyOffsets[i] = new Vector2(
                    (ring - 2.5f) * 9f + (float)(_rng.NextDouble() - 0.5) * 4f,
                    (layer - 1f) * 7f + (float)(_rng.NextDouble() - 0.5) * 3f);
                // Next's upper bound is exclusive, so each blob is shaded by -16 to +16, with the
                // same shift on all three channels.
                int tint = _rng.Next(-16, 17);
                _bodyColors[i] = new Color(
                    Math.Clamp(baseCol.R + tint, 0, 255),
                    Math.Clamp(baseCol.G + tint, 0, 255),
                    Math.Clamp(baseCol.B + tint, 0, 255));
            }

            _hopTimer = 0.3f;
        }

        public void TakeDamage(float amount, Vector2 knockback, ParticleManager pm)
        {
            // Once dead, further hits are ignored and make no particles.
            if (Dead) return;
            Hp -= amount;
            _velocity += knockback;
            var col = Awake ? new Color(150, 235, 115) : new Color(170, 175, 190);
            // The burst sits 0.4 × Radius out along the knockback; with no knockback, as for
            // status damage, it sits to the right.
            pm.SpawnBurst(_position + (knockback.LengthSquared() > 0.001f
                    ? Vector2.Normalize(knockback) : Vector2.UnitX) * Radius * 0.4f,
                8, col, 80f, 320f, 2f, 5f, 0.3f, 0.6f);
            // Health is floored at zero, and Dead is set the first time it reaches zero.
            if (Hp <= 0f) { Hp = 0f; Dead = true; }
        }

        /// <summary>
        /// Treats force as an acceleration applied over this frame's dt.
        /// </summary>
        public void ApplyLiquidForce(Vector2 force, float dt) => _velocity += force * dt;

        /// <summary>Sets health, clamped to the range 0 to MaxHp.</summary>
        public void RestoreHealth(float hp) => Hp = Math.Clamp(hp, 0f, MaxHp);

        public void Update(float dt, GameWorld world)
        {
            if (Dead) return;
            
            // Effects.Update returns the status damage due this frame; the callback spawns a small
            // spark on each tick.
            float dot = Effects.Update(dt, eff =>
            {
                // Visual spark on tick
                world.Particles.SpawnBurst(_position, 3, 
                    new Color(150, 235, 90), 40f, 160f, 2f, 4f, 0.25f, 0.5f);
            });
            
            if (dot > 0f) TakeDamage(dot, Vector2.Zero, world.Particles);
            // A fatal status tick stops the rest of the frame, so a dead mimic never moves or
            // attacks.
            if (Dead) return;
            
            _animT += dt;
            _contactCooldown = Math.Max(0f, _contactCooldown - dt);

            if (!Awake)
            {
                float dx = world.Player.Position.X - _position.X;
                float dy = world.Player.Hurtbox.Center.Y - _position.Y;
                // The wake test measures horizontally to the player's position but vertically to
                // the hurtbox centre; for example, a player 150 away at the same height wakes it.
                if (Math.Abs(dx) < 175f && Math.Abs(dy) < 100f) Wake(world);
                return;
            }

            _hopTimer -= dt;
            float toX = world.Player.Position.X - _position.X;
            float toY = world.Player.Hurtbox.Center.Y - _position.Y;
            // It chases only within 620 horizontally and 3.5 × Radius (84) vertically; outside
            // that the target speed is zero, but it still hops in place.
            bool chase = Math.Abs(toX) < 620f && Math.Abs(toY) < Radius * 3.5f;
            // Math.Sign gives 0 when the player is exactly level in X, so it then moves and knocks
            // back only vertically.
            float dir = Math.Sign(toX);
            float hopSpeed = (chase ? dir * 165f * _tuning.SpeedScale : 0f) * Effects.SpeedMultiplier();

            // Accelerates at 1100 per second², so it reaches 165 from rest in about 0.15 seconds.
            _velocity.X = Physics.MoveToward(_velocity.X, hopSpeed, 1100f * dt);
            // OnGround comes from the previous frame's collision; a timer that runs out mid-air
            // stays negative, so it hops on the next grounded frame.
            if (_hopTimer <= 0f && OnGround)
            {
                _velocity.Y = -820f;
                _hopTimer = 0.9f + (float)_rng.NextDouble() * 0.7f;
            }
            // With 2050 gravity, a -820 hop rises for 0.4 seconds to about 164 units before
            // falling, and fall speed is capped at 1400.
            _velocity.Y = Math.Min(_velocity.Y + 2050f * dt, 1400f);

            float half = Radius * 0.85f;
            var pos = _position;
            // The player's collider is copied in every frame because the player moves;
            // MoveAndCollide then treats it as an obstacle.
            _playerBody[0] = world.Player.ColliderWorld;
            Physics.MoveAndCollide(world, ref pos, ref _velocity, half, half, dt, out bool landed, _playerBody);
            Physics.SeparateFromSolid(world, ref pos, half, half, world.Player.ColliderWorld);
            _position = pos;
            OnGround = landed;
            // Falling 300 below the room bottom kills it outright, with no health change or burst.
            if (_position.Y > world.Room.Bottom + 300f) Dead = true;

            // Contact is tried only when the cooldown is clear and the player is alive and not
            // invulnerable; knockback is 460 sideways toward dir and 380 upward.
            if (_contactCooldown <= 0f && !world.Player.IsInvulnerable && !world.Player.IsDead
                && world.Player.TryReceiveAttack(
                       ContactRegion,
                       _position, new Vector2(dir * 460f, -380f)))
            {
                _contactCooldown = 0.35f;
            }
        }

        private static readonly Color GlowCol = new Color(150, 235, 90);

        /// <summary>
        /// Called only from the dormant branch of Update; it sets a 0.15 second hop timer so the
        /// first hop follows waking quickly.
        /// </summary>
        private void Wake(GameWorld world)
        {
            Awake = true;
            _hopTimer = 0.15f;
            world.Particles.SpawnBurst(_position, 26, new Color(150, 155, 170),
                80f, 340f, 2f, 6f, 0.3f, 0.9f, 1);
            world.Camera.AddTrauma(0.18f);
        }

        public void Draw(SpriteBatch sb, Texture2D tex)
        {
            // A dead mimic draws nothing.
            if (Dead) return;
            if (!Awake)
            {
                // Dormant: held still, but a slow pale pulse says "something is in here".
                float breath = 0.5f + 0.5f * MathF.Sin(_animT * 1.6f);
                // breath runs from 0 to 1 over about 3.9 seconds, moving green from 238 to 216 and
                // blue from 214 to 170, then multiplied into each blob colour.
                var resting = new Color(255, (byte)(238 - 22 * breath), (byte)(214 - 44 * breath));
                for (int i = 0; i < _bodyOffsets.Length; i++)
                    sb.Draw(tex, _position + _bodyOffsets[i], null, Multiply(_bodyColors[i], resting),
                        0f, Vector2.Zero, new Vector2(1.9f, 1.9f), SpriteEffects.None, 0f);
                return;
            }

            // Wobble while grounded, squash while airborne.
            float stretch = OnGround ? MathF.Abs(MathF.Sin(_animT * 6f)) * 0.14f : -0.18f;

            var tint = EffectTint();
            for (int i = 0; i < _bodyOffsets.Length; i++)
            {
                var o = _bodyOffsets[i];
                // On the ground stretch reaches 0.14, giving X × 0.93 and Y × 1.14; in the air it
                // is -0.18, giving X × 1.09 and Y × 0.82.
                sb.Draw(tex, _position + new Vector2(o.X * (1f - stretch * 0.5f), o.Y * (1f + stretch)), null,
                    Multiply(_bodyColors[i], tint), 0f, Vector2.Zero,
                    new Vector2(1.9f, 1.9f), SpriteEffects.None, 0f);
            }
            // Eyes stay level so the detection cue reads in any hop pose.
            var eye = new Color(30, 14, 26);
            sb.Draw(tex, _position + new Vector2(-8f, -6f), null,
                eye, 0f, Vector2.Zero, new Vector2(0.875f, 0.875f), SpriteEffects.None, 0f);
            sb.Draw(tex, _position + new Vector2(8f, -6f), null,
                eye, 0f, Vector2.Zero, new Vector2(0.875f, 0.875f), SpriteEffects.None, 0f);

            // Health bar
            float w = Radius * 1.6f;
            // Background and fill share a base width of 1.6 × Radius (38.4); the fill is scaled by
            // Hp / MaxHp, so 17.5 of 35 fills half.
            sb.Draw(tex, _position + new Vector2(-w / 2f, -Radius - 14f), null,
                new Color(0, 0, 0, 170), 0f, Vector2.Zero, new Vector2(w / 4f, 1.25f), SpriteEffects.None, 0f);
            sb.Draw(tex, _position + new Vector2(-w / 2f, -Radius - 14f), null,
                new Color(170, 130, 220), 0f, Vector2.Zero, new Vector2(w * (Hp / MaxHp) / 4f, 1.25f), SpriteEffects.None, 0f);
        }

        /// <summary>
        /// The first status found wins, in the order Burn, Frozen, Poison, Shock; with none it
        /// returns White, which Multiply leaves unchanged.
        /// </summary>
        private Color EffectTint()
        {
            if (Effects.Has(StatusEffect.Burn)) return new Color(255, 170, 110);
            if (Effects.Has(StatusEffect.Frozen)) return new Color(160, 205, 255);
            if (Effects.Has(StatusEffect.Poison)) return new Color(150, 255, 130);
            if (Effects.Has(StatusEffect.Shock)) return new Color(255, 245, 160);
            return Color.White;
        }

        /// <summary>
        /// Scales each channel as a × b / 255 in int arithmetic and keeps a's alpha, so 118 × 255 /
        /// 255 stays 118.
        /// </summary>
        private static Color Multiply(Color a, Color b)
            => new Color((byte)(a.R * b.R / 255), (byte)(a.G * b.G / 255), (byte)(a.B * b.B / 255), a.A);
    }
}
