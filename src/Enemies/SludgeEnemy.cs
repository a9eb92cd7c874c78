/*
 * A blob enemy that crawls toward the player when it is roughly level and in range, hops on a
 * random timer, and strikes the player on contact. The constructor sets radius and HP from the
 * size class and scatters a fixed cloud of colored body points. Update runs status effects,
 * timers, steering, gravity, collision and a contact attempt, in that order, each frame. Draw
 * renders the stored points with squash, a status tint and a fade-in tied to the spawn grace
 * timer. While grace runs, ContactRegion yields a default shape.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Melreren.Combat;
using Melreren.Core;
using Melreren.Particles;
using Melreren.World;

namespace Melreren.Enemies
{
    public class SludgeEnemy : IEnemy
    {
        public enum SizeClass { Giant, Medium, Small }

        public const float SpawnGrace = 0.45f;
        public SizeClass Size { get; }
        public Vector2 Position => _position;
        public Vector2 Velocity => _velocity;
        public float Radius { get; }
        public float Hp { get; private set; }
        public float MaxHp { get; }
        public bool OnGround { get; private set; }
        public bool Dead { get; private set; }
        /// <summary>
        /// A tuning override wins; otherwise Giant gives 8, Medium 4 and Small 2.
        /// </summary>
        public int EssenceValue => _tuning.EssenceValue
            ?? (Size == SizeClass.Giant ? 8 : Size == SizeClass.Medium ? 4 : 2);
        public StatusEffects Effects { get; } = new StatusEffects();
        public Microsoft.Xna.Framework.Color GlowColor => GlowCol;
        /// <summary>
        /// Giant reuses the SpawnGrace constant, so its glow is 0.45.
        /// </summary>
        public float GlowIntensity => Size == SizeClass.Giant ? SpawnGrace : Size == SizeClass.Medium ? 0.35f : 0.28f;
        public Microsoft.Xna.Framework.Vector2 GlowPosition => _position;

        static readonly Microsoft.Xna.Framework.Color GlowCol = new Microsoft.Xna.Framework.Color(140, 235, 100);

        readonly Random _rng = new Random();
        Vector2 _position, _velocity;
        float _hopTimer, _contactCooldown, _animT;
        float _graceTimer;
        /// <summary>
        /// Keeps the starting grace length so Draw can turn the remaining timer into a fade
        /// fraction; zero disables the fade.
        /// </summary>
        readonly float _graceDuration;
        readonly Vector2[] _bodyOffsets;
        readonly Color[] _bodyColors;
        readonly EnemyTuning _tuning;
        /// <summary>
        /// One reused slot passes the player collider to MoveAndCollide without allocating an array
        /// each frame.
        /// </summary>
        readonly Microsoft.Xna.Framework.Rectangle[] _playerBody = new Microsoft.Xna.Framework.Rectangle[1];

        public SludgeEnemy(Vector2 position, SizeClass size, Vector2? initialVelocity = null, float spawnGrace = 0f, EnemyTuning tuning = default)
        {
            Size = size; _tuning = EnemyTuning.OrVanilla(tuning);
            _position = position; _velocity = initialVelocity ?? Microsoft.Xna.Framework.Vector2.Zero;
            _graceTimer = spawnGrace; _graceDuration = spawnGrace;
            (Radius, MaxHp) = size switch
            {
                SizeClass.Giant  => (64f, 300f),
                SizeClass.Medium => (42f, 120f),
                _                => (26f, 45f),
            };
            // Scales the size-class base, e.g. Medium 120 with HpScale 1.5 gives 180.
            MaxHp *= _tuning.HpScale;
            Hp = MaxHp;
            int count = size == SizeClass.Giant ? 60 : size == SizeClass.Medium ? 40 : 24;
            _bodyOffsets = new Vector2[count]; _bodyColors = new Color[count];
            Color baseCol = new Color(96, 190, 78);
            for (int i = 0; i < count; i++)
            {
                float ang = (float)(_rng.NextDouble() * MathHelper.TwoPi);
                // The square root of a uniform sample spreads points evenly over the disc instead
                // of clustering at the center; points stay within 82% of Radius.
                float rad = Radius * 0.82f * MathF.Sqrt((float)_rng.NextDouble());
                _bodyOffsets[i] = new Vector2(MathF.Cos(ang) * rad, MathF.Sin(ang) * rad * 0.9f);
                // The upper bound is exclusive, so v runs from -22 to 22 and shifts all three
                // channels by the same amount before clamping.
                int v = _rng.Next(-22, 23);
                _bodyColors[i] = new Color(Math.Clamp(baseCol.R + v, 0, 255), Math.Clamp(baseCol.G + v, 0, 255), Math.Clamp(baseCol.B + v, 0, 255));
            }
            // The first hop comes 0.8 to 2.4 seconds after spawn.
            _hopTimer = 0.8f + (float)_rng.NextDouble() * 1.6f;
        }

        public Rectangle Hitbox => new Rectangle((int)(_position.X - Radius * 0.85f), (int)(_position.Y - Radius * 0.85f),
            (int)(Radius * 1.7f), (int)(Radius * 1.7f));
        /// <summary>
        /// The index is ignored: every call returns the same circle, offset by (3,3).
        /// </summary>
        public CombatShape HurtRegion(int index)
            => new CombatShape(_position + new Vector2(3, 3), Radius * 0.83f);
        public CombatShape ContactRegion
            => _graceTimer > 0f
                ? default
                : new CombatShape(_position, Radius * 0.85f + 8f);

        public void TakeDamage(float amount, Vector2 knockback, ParticleManager pm)
        {
            if (Dead) return;
            Hp -= amount; _velocity += knockback;
            // The burst sits 40% of the radius toward the knockback direction; near-zero
            // knockback, as from burn ticks, falls back to +X.
            pm.SpawnBurst(_position + (knockback.LengthSquared() > 0.001f ? Vector2.Normalize(knockback) : Vector2.UnitX) * Radius * 0.4f,
                10, new Color(150, 235, 115), 80, 340, 2f, 5f, 0.3f, 0.7f);
            // The Dead check at the top makes any later hit a no-op.
            if (Hp <= 0) { Hp = 0; Dead = true; }
        }
        public void ApplyLiquidForce(Vector2 force, float dt) { _velocity += force * dt; }

        public void RestoreHealth(float hp)
        {
            // Sets an absolute value rather than adding, clamped to 0..MaxHp.
            Hp = Math.Clamp(hp, 0f, MaxHp);
        }

        public void Update(float dt, GameWorld world)
        {
            if (Dead) return;
            if (_graceTimer > 0f) _graceTimer = Math.Max(0f, _graceTimer - dt);
            // Effects.Update returns damage to apply this frame; its callback spawns a small burst
            // colored per effect.
            float burn = Effects.Update(dt, eff => world.Particles.SpawnBurst(_position, 3, EffectColor(eff), 40, 160, 2f, 4f, 0.25f, 0.5f));
            if (burn > 0f) TakeDamage(burn, Microsoft.Xna.Framework.Vector2.Zero, world.Particles);
            // Burn damage may have killed it above, so stop before moving or attacking.
            if (Dead) return;
            _animT += dt;
            if (_contactCooldown > 0f) _contactCooldown = Math.Max(0f, _contactCooldown - dt);
            _hopTimer -= dt;
            // crawl toward the player (speeds scale per size class)
            float dx = world.Player.Position.X - _position.X;
            float dy = world.Player.Hurtbox.Center.Y - _position.Y;
            // Vertical reach scales with size: a Small blob (radius 26) chases only within 91 px
            // vertically and 620 px horizontally.
            bool chasing = Math.Abs(dx) < 620f && Math.Abs(dy) < Radius * 3.5f;
            int dir = Math.Sign(dx);
            float crawl = (Size == SizeClass.Giant ? 48f : Size == SizeClass.Medium ? 74f : 108f) * _tuning.SpeedScale;
            // Out of range the target is zero, so the blob slows to a stop rather than halting at
            // once.
            float target = (chasing ? dir * crawl : 0f) * Effects.SpeedMultiplier();
            _velocity.X = Physics.MoveToward(_velocity.X, target, 900f * dt);
            // If the timer expires mid-air it stays negative, and the hop fires on the first frame
            // after OnGround is set by a landing.
            if (_hopTimer <= 0f && OnGround)
            {
                _velocity.Y = Size == SizeClass.Giant ? -540f : Size == SizeClass.Medium ? -660f : -800f;
                // Giants wait 2.2 to 3.2 seconds between hops; the other sizes wait 1.5 to 2.5.
                _hopTimer = (Size == SizeClass.Giant ? 2.2f : 1.5f) + (float)_rng.NextDouble();
            }
            // Gravity of 2050 per second squared, with falling speed capped at 1400.
            _velocity.Y = Math.Min(_velocity.Y + 2050f * dt, 1400f);
            float hw = Radius * 0.85f;
            var pos = _position;
            _playerBody[0] = world.Player.ColliderWorld;
            Physics.MoveAndCollide(world, ref pos, ref _velocity, hw, hw, dt, out bool landed, _playerBody);
            Physics.SeparateFromSolid(world, ref pos, hw, hw, world.Player.ColliderWorld);
            _position = pos; OnGround = landed;
            // Dropping 300 below the room ends the enemy directly, without a damage burst.
            if (_position.Y > world.Room.Bottom + 300f) Dead = true; // fell out of the room
            // The 0.35 s cooldown starts only after an accepted hit. Knockback uses dir from the
            // chase step, so a player directly overhead (dx 0) is knocked straight up.
            if (_contactCooldown <= 0f && !world.Player.IsInvulnerable && !world.Player.IsDead
                && world.Player.TryReceiveAttack(ContactRegion, _position,
                    new Vector2(dir * 460f, -380f)))
                _contactCooldown = 0.35f;
        }

        /// <summary>
        /// Any effect not listed gets purple.
        /// </summary>
        static Color EffectColor(StatusEffect eff) => eff switch
        {
            StatusEffect.Burn => new Color(255, 150, 60),
            StatusEffect.Poison => new Color(140, 235, 90),
            StatusEffect.Frozen => new Color(170, 220, 255),
            StatusEffect.Shock => new Color(255, 240, 120),
            _ => new Color(160, 90, 220)
        };

        /// <summary>
        /// Only one tint shows, by priority Burn, Frozen, Poison, Shock; White leaves colors
        /// unchanged under Multiply.
        /// </summary>
        Color EffectTint()
        {
            if (Effects.Has(StatusEffect.Burn)) return new Color(255, 170, 110);
            if (Effects.Has(StatusEffect.Frozen)) return new Color(160, 205, 255);
            if (Effects.Has(StatusEffect.Poison)) return new Color(150, 255, 130);
            if (Effects.Has(StatusEffect.Shock)) return new Color(255, 245, 160);
            return Color.White;
        }

        /// <summary>
        /// Per-channel product normalized to 0..255, keeping the first color's alpha.
        /// </summary>
        static Color Multiply(Color a, Color b) =>
            new Color((byte)(a.R * b.R / 255f), (byte)(a.G * b.G / 255f), (byte)(a.B * b.B / 255f), a.A);

        public void Draw(SpriteBatch sb, Texture2D tex)
        {
            if (Dead) return;
            // body sag (grounded) / bob (airborne), drawn as tinted small boxes
            float wob = OnGround ? MathF.Abs(MathF.Sin(_animT * 6f)) * 0.14f : -0.18f;
            float px = 32f / 8f;
            var effectTint = EffectTint();
            // Alpha starts at 0.35 and rises linearly to 1 as grace ends, e.g. 0.45 s grace with
            // 0.15 s left gives 0.35 + 0.65 × 2/3 ≈ 0.78.
            float spawnPulse = _graceDuration > 0f
                ? Math.Clamp(0.35f + 0.65f * (1f - _graceTimer / _graceDuration), 0f, 1f)
                : 1f;
            for (int i = 0; i < _bodyOffsets.Length; i++)
            {
                var o = _bodyOffsets[i];
                o.X *= 1f - wob * 0.5f; o.Y *= 1f + wob;
                var tinted = Multiply(_bodyColors[i], effectTint);
                tinted.A = (byte)(tinted.A * spawnPulse);
                sb.Draw(tex, _position + o, null, tinted, 0f, Vector2.Zero,
                    new Vector2((Radius * 0.2f + 6f) / px, (Radius * 0.2f + 6f) / px), SpriteEffects.None, 0f);
            }
            // eyes
            float lump = Math.Max(2.5f, Radius * 0.1f);
            var eyeD = new Color(18, 26, 18);
            eyeD.A = (byte)(eyeD.A * spawnPulse);
            // Eyes never shrink below 2.5, so a Small blob (radius 26) still gets visible eyes.
            sb.Draw(tex, _position + new Vector2(-Radius * 0.3f, -Radius * 0.25f), null, eyeD, 0f, Vector2.Zero, new Vector2(lump / px, lump / px), SpriteEffects.None, 0f);
            sb.Draw(tex, _position + new Vector2(Radius * 0.3f, -Radius * 0.25f), null, eyeD, 0f, Vector2.Zero, new Vector2(lump / px, lump / px), SpriteEffects.None, 0f);
            // tiny HP bar
            float w = Radius * 2f, pct = Hp / MaxHp;
            // The backing bar spans the full diameter, 16 above the top of the body; the fill
            // below scales its width by Hp / MaxHp.
            sb.Draw(tex, _position + new Vector2(-w / 2f, -Radius - 16f), null, new Color(0, 0, 0, 170), 0f, Vector2.Zero, new Vector2(w / px, 1.25f), SpriteEffects.None, 0f);
            sb.Draw(tex, _position + new Vector2(-w / 2f, -Radius - 16f), null, new Color(120, 220, 90), 0f, Vector2.Zero, new Vector2(w * pct / px, 1.25f), SpriteEffects.None, 0f);
        }
    }
}
