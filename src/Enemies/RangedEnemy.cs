/*
 * Base class for walking enemies that shoot, plus one concrete shooter. Each Update applies status
 * damage first, then runs a three-phase loop: Roam until the player has stayed in a distance band
 * long enough, Windup while braking to a stop, fire once, Cooldown, then back to Roam. Gravity and
 * collision with the room and the player's body run after the phase logic. Subclasses supply walk
 * speed, band limits, colour and the shot itself, and may change the random timings. Draw reads
 * the same phase fields to swell the body, grow a muzzle bulb during the wind-up and flare the
 * glow after a shot.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Melreren.Core;
using Melreren.Combat;
using Melreren.Particles;
using Melreren.World;

namespace Melreren.Enemies
{
    /// <summary>
    /// Shared chassis for ground enemies that patrol and fire a visible, telegraphed ranged attack.
    /// The projectile is spawned through the world's shared projectile manager.
    /// </summary>
    public abstract class RangedEnemy : IEnemy
    {
        /// <summary>
        /// Roam moves and watches the band, Windup counts down to the shot, and Cooldown waits
        /// before returning to Roam.
        /// </summary>
        protected enum Phase { Roam, Windup, Cooldown }

        protected Vector2 _position;
        protected Vector2 _velocity;
        protected float _animT;

        // FSM state
        protected Phase _phase = Phase.Roam;
        /// <summary>
        /// Time the player must stay in the band before a wind-up starts; it is reset to AimDelay
        /// on every out-of-band frame, so that time must be continuous.
        /// </summary>
        protected float _aimTimer;
        /// <summary>
        /// Seconds left in the current wind-up; it may go slightly negative on the frame the shot
        /// fires.
        /// </summary>
        protected float _windupLeft;
        protected float _windupProgress; // 0 -> 1 over the wind-up, for the telegraph draw
        /// <summary>
        /// Seconds left in Cooldown; it is set from CooldownTime when the shot fires.
        /// </summary>
        protected float _cooldownLeft;
        /// <summary>
        /// Set to 0.25 when a shot fires and counted down every frame; it drives the post-shot
        /// glow.
        /// </summary>
        protected float _flareTimer;

        /// <summary>
        /// Parallel with _bodyColors; blob i uses entry i of both, for 16 blobs.
        /// </summary>
        private readonly Vector2[] _bodyOffsets;
        private readonly Color[] _bodyColors;

        protected readonly EnemyTuning _tuning;

        public Vector2 Position => _position;
        public Vector2 Velocity => _velocity;
        public float Radius { get; }
        public float Hp { get; protected set; }
        public float MaxHp { get; }
        public bool OnGround { get; protected set; }
        public bool Dead { get; protected set; }
        public abstract int EssenceValue { get; }

        public Color GlowColor => CoreColor;
        /// <summary>
        /// Glow climbs from 0.4 to 1.0 during the wind-up. After a shot it starts at 1.0 and decays
        /// to its 0.35 floor in about 0.16 seconds. At rest it idles between 0.27 and 0.43.
        /// </summary>
        public float GlowIntensity => _phase == Phase.Windup
            ? 0.4f + 0.6f * _windupProgress
            : (_flareTimer > 0f ? MathF.Max(0.35f, _flareTimer / 0.25f)
                                : 0.35f + 0.08f * MathF.Sin(_animT * 4f));
        public Vector2 GlowPosition => _position;
        public Rectangle Hitbox => new Rectangle(
            (int)(_position.X - Radius * 0.85f), (int)(_position.Y - Radius * 0.85f),
            (int)(Radius * 1.7f), (int)(Radius * 1.7f));
        /// <summary>
        /// A circle shifted 3 right and 3 down with radius 0.83 × Radius (about 19.9 for the
        /// Shooter); index is ignored.
        /// </summary>
        public CombatShape HurtRegion(int index) => new CombatShape(_position + new Vector2(3f, 3f), Radius * 0.83f);


        public StatusEffects Effects { get; } = new StatusEffects();

        // playerBody is always Player.ColliderWorld — reuses a single array every frame.
        private readonly Rectangle[] _playerBody = new Rectangle[1];

        /// <summary>
        /// +1 or -1, set toward the player every frame in every phase, so the muzzle follows the
        /// player even during a wind-up.
        /// </summary>
        protected int _facing = 1;
        /// <summary>
        /// Denominator for the wind-up progress; it is replaced with WindupTime each time a wind-up
        /// starts.
        /// </summary>
        protected float _windupTotal = 1f;
        protected readonly Random _rng = new Random();

        protected RangedEnemy(Vector2 position, float radius, float maxHp, Color bodyColor,
            EnemyTuning tuning = default)
        {
            _position = position;
            Radius = radius;
            _tuning = EnemyTuning.OrVanilla(tuning);
            // The tuning is passed through OrVanilla, then its HpScale multiplies the subclass's
            // base health.
            MaxHp = maxHp * _tuning.HpScale;
            Hp = MaxHp;
            // The first aim delay is a random 0.4 to 0.9 seconds.
            _aimTimer = 0.4f + (float)_rng.NextDouble() * 0.5f;

            _bodyOffsets = new Vector2[16];
            _bodyColors = new Color[16];
            for (int i = 0; i < _bodyOffsets.Length; i++)
            {
                float a = (float)(_rng.NextDouble() * MathHelper.TwoPi);
                // The square root spreads blobs evenly over a disc of radius 0.8 × Radius, which
                // is then flattened to 90% vertically.
                float r = Radius * 0.8f * MathF.Sqrt((float)_rng.NextDouble());
                _bodyOffsets[i] = new Vector2(MathF.Cos(a) * r, MathF.Sin(a) * r * 0.9f);
                // Shade shift of -24 to +24, since Next's upper bound is exclusive, applied
                // equally to all channels.
                int tint = _rng.Next(-24, 25);
                _bodyColors[i] = new Color(
                    (byte)System.Math.Clamp(bodyColor.R + tint, 0, 255),
                    (byte)System.Math.Clamp(bodyColor.G + tint, 0, 255),
                    (byte)System.Math.Clamp(bodyColor.B + tint, 0, 255));
            }
        }

        /// <summary>Core color this enemy reads as — the accent/bleed colour on its body and projectile.</summary>
        protected abstract Color CoreColor { get; }

        protected abstract float WalkSpeed { get; }
        protected abstract float RangeMin { get; }
        protected abstract float RangeMax { get; }

        /// <summary>Fire the projectile at the committed aim. Called once, the instant the wind-up completes.</summary>
        protected abstract void OnFire(GameWorld world);

        /// <summary>
        /// Sits ahead on the facing side and above centre; with Radius 24 that is 13.2 sideways and
        /// 8.4 up.
        /// </summary>
        protected Vector2 MuzzlePosition => _position + new Vector2(_facing * Radius * 0.55f, -Radius * 0.35f);

        /// <summary>Seconds of wind-up before this shot fires. Randomised per shot so no two shots are identical.</summary>
        protected virtual float WindupTime() => 0.45f + (float)_rng.NextDouble() * 0.25f;

        /// <summary>Seconds after firing before the next shot may be taken. Randomised per shot.</summary>
        protected virtual float CooldownTime() => 1.0f + (float)_rng.NextDouble() * 0.6f;

        /// <summary>
        /// Seconds of roaming before re-committing to an aim. Non-zero on entry to Roam so a shot can't start
        /// mid-stride the instant the cooldown ticks over.
        /// </summary>
        protected virtual float AimDelay() => 0.35f + (float)_rng.NextDouble() * 0.45f;

        public void TakeDamage(float amount, Vector2 knockback, ParticleManager pm)
        {
            // Hits after death are ignored; otherwise damage, knockback and a CoreColor burst are
            // applied, and Dead is set when health reaches zero.
            if (Dead) return;
            Hp -= amount;
            _velocity += knockback;
            pm.SpawnBurst(_position + (knockback.LengthSquared() > 0.001f
                ? Vector2.Normalize(knockback) : Vector2.UnitX) * Radius * 0.4f,
                8, CoreColor, 80f, 320f, 2f, 5f, 0.3f, 0.6f);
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
            
            // Effects.Update returns the status damage due this frame; its callback sparks in
            // CoreColor on each tick.
            float dot = Effects.Update(dt, eff =>
            {
                // Visual spark on tick
                world.Particles.SpawnBurst(_position, 3, 
                    CoreColor, 40f, 160f, 2f, 4f, 0.25f, 0.5f);
            });
            
            if (dot > 0f) TakeDamage(dot, Vector2.Zero, world.Particles);
            // A fatal status tick ends the frame before any phase logic or movement runs.
            if (Dead) return;
            
            _animT += dt;
            if (_flareTimer > 0f) _flareTimer -= dt;

            float dx = world.Player.Position.X - _position.X;
            float dy = world.Player.Hurtbox.Center.Y - _position.Y;
            float dist = MathF.Sqrt(dx * dx + dy * dy);
            // The player counts as near only when alive and within 620 horizontally and 170
            // vertically; the band test uses the straight-line dist.
            bool playerNear = !world.Player.IsDead && Math.Abs(dx) < 620f && Math.Abs(dy) < 170f;
            // A player exactly level in X counts as being to the right.
            _facing = dx >= 0f ? 1 : -1;

            switch (_phase)
            {
                case Phase.Roam:
                    if (playerNear && dist >= RangeMin && dist <= RangeMax)
                    {
                        // Close in slowly when beyond mid-range, otherwise hold position.
                        float bandMid = (RangeMin + RangeMax) * 0.5f;
                        // For the Shooter's 340 to 560 band the midpoint is 450, so it creeps
                        // forward at half speed (60 × SpeedScale) only past 504, and otherwise
                        // stands still.
                        float walk = dist > bandMid * 1.12f ? _facing * WalkSpeed * _tuning.SpeedScale * 0.5f : 0f;
                        _velocity.X = Physics.MoveToward(_velocity.X, walk * Effects.SpeedMultiplier(), 700f * dt);
                        _aimTimer -= dt;
                        if (_aimTimer <= 0f)
                        {
                            // The wind-up length is drawn once here and then kept for the whole
                            // wind-up.
                            _phase = Phase.Windup;
                            _windupTotal = WindupTime();
                            _windupLeft = _windupTotal;
                            _windupProgress = 0f;
                            // Audio may be absent, in which case the sound is skipped.
                            world.Audio?.PlaySfxAt("enemy_charge", _position, 1f);
                        }
                    }
                    else
                    {
                        _aimTimer = AimDelay(); // out of band — reset the aim delay
                        // It walks at full speed only when the player is near but beyond RangeMax;
                        // when the player is too close or not near it stops and never retreats.
                        float walkX = playerNear && dist > RangeMax ? _facing * WalkSpeed * _tuning.SpeedScale : 0f;
                        _velocity.X = Physics.MoveToward(_velocity.X, walkX * Effects.SpeedMultiplier(), 700f * dt);
                    }
                    break;

                case Phase.Windup:
                    _windupLeft -= dt;
                    // Progress is clamped at 1 once time runs out; for a 0.6 second total with
                    // 0.15 left, it is 0.75.
                    _windupProgress = 1f - MathF.Max(0f, _windupLeft) / _windupTotal;
                    _velocity.X = Physics.MoveToward(_velocity.X, 0f, 2400f * dt); // brake to a committed stop
                    // The wind-up never checks range, so it completes even if the player leaves or
                    // dies; OnFire runs once because the phase changes on the same frame.
                    if (_windupLeft <= 0f)
                    {
                        OnFire(world);
                        world.Audio?.PlaySfxAt("projectile_fire", MuzzlePosition, 1f);
                        world.Audio?.MarkCombat();
                        _flareTimer = 0.25f;
                        _phase = Phase.Cooldown;
                        _cooldownLeft = CooldownTime();
                    }
                    break;

                case Phase.Cooldown:
                    _cooldownLeft -= dt;
                    // It drifts to a stop more gently than while winding up.
                    _velocity.X = Physics.MoveToward(_velocity.X, 0f, 600f * dt);
                    if (_cooldownLeft <= 0f)
                    {
                        _phase = Phase.Roam;
                        // Re-entering Roam starts a fresh aim delay, so a new shot needs time in
                        // the band first.
                        _aimTimer = AimDelay();
                    }
                    break;
            }

            // Walk-only enemy: roaming, telegraphing and recovering all stay anchored to the same floor plane.
            _velocity.Y = Math.Min(_velocity.Y + 2050f * dt, 1400f);
            float half = Radius * 0.85f;
            var pos = _position;
            _playerBody[0] = world.Player.ColliderWorld;
            Physics.MoveAndCollide(world, ref pos, ref _velocity, half, half, dt, out bool landed, _playerBody);
            Physics.SeparateFromSolid(world, ref pos, half, half, world.Player.ColliderWorld);
            _position = pos;
            OnGround = landed;
            // Falling 300 below the room bottom kills it outright, with no health change or burst.
            if (_position.Y > world.Room.Bottom + 300f) Dead = true;
        }

        public void Draw(SpriteBatch sb, Texture2D tex)
        {
            // A dead enemy draws nothing.
            if (Dead) return;

            // Body swells toward the telegraph instead of squashing — reads as "charging a shot",
            // not "about to jump".
            float swell = 1f + 0.05f * MathF.Sin(_animT * 6f);
            var tint = Color.White;
            if (_phase == Phase.Windup)
            {
                swell += 0.25f * _windupProgress;
                // Over the wind-up green rises from 180 to 255 and blue from 140 to 230; at
                // progress 0 the tint is already warm.
                tint = new Color(255,
                    (int)(byte)(180f + 75f * _windupProgress),
                    (int)(byte)(140f + 90f * _windupProgress));
            }

            // Body
            float blobScale = Radius * 0.2f + 6f, cell = blobScale / 4f * swell;
            for (int i = 0; i < _bodyOffsets.Length; i++)
            {
                var o = _bodyOffsets[i];
                sb.Draw(tex, _position + new Vector2(o.X * swell, o.Y * swell), null,
                    Multiply(_bodyColors[i], tint), rotation: 0f, Vector2.Zero, new Vector2(cell, cell),
                    SpriteEffects.None, 0f);
            }

            // Eyes
            var eye = new Color(30, 14, 10);
            // Both eyes shift 0.18 × Radius (4.32 for the Shooter) toward the facing side.
            float eyeX = _facing * Radius * 0.18f;
            sb.Draw(tex, _position + new Vector2(-Radius * 0.25f + eyeX, -Radius * 0.25f), null,
                eye, 0f, Vector2.Zero, new Vector2(0.875f, 0.875f), SpriteEffects.None, 0f);
            sb.Draw(tex, _position + new Vector2(Radius * 0.25f + eyeX, -Radius * 0.25f), null,
                eye, 0f, Vector2.Zero, new Vector2(0.875f, 0.875f), SpriteEffects.None, 0f);

            if (_phase == Phase.Windup)
            {
                // The muzzle bulb grows from 3 to 12 and its alpha from 120 to 255 as the wind-up
                // completes.
                float bulbSize = 3f + 9f * _windupProgress;
                sb.Draw(tex, MuzzlePosition, null, new Color(CoreColor.R, CoreColor.G, CoreColor.B, (byte)(120f + 135f * _windupProgress)),
                    0f, Vector2.Zero, new Vector2(bulbSize / 2f, bulbSize / 2f), SpriteEffects.None, 0f);
            }

            // Health bar
            float w = Radius * 1.6f;
            // The background and the CoreColor fill share a base width of 1.6 × Radius; the fill
            // scales by Hp / MaxHp.
            sb.Draw(tex, _position + new Vector2(-w / 2f, -Radius - 14f), null,
                new Color(0, 0, 0, 170), 0f, Vector2.Zero, new Vector2(w / 4f, 1.25f), SpriteEffects.None, 0f);
            sb.Draw(tex, _position + new Vector2(-w / 2f, -Radius - 14f), null,
                CoreColor, 0f, Vector2.Zero, new Vector2(w * (Hp / MaxHp) / 4f, 1.25f), SpriteEffects.None, 0f);
        }

        /// <summary>
        /// Scales each channel as a × b / 255 and keeps a's alpha; a White tint leaves the colour
        /// unchanged.
        /// </summary>
        private static Color Multiply(Color a, Color b)
            => new Color((byte)(a.R * b.R / 255), (byte)(a.G * b.G / 255), (byte)(a.B * b.B / 255), a.A);
    }

    /// <summary>The Shooter — fires a slow Embershot bolt on a committed ~0.5–0.7s wind-up.</summary>
    public class Shooter : RangedEnemy
    {
        /// <summary>
        /// Radius 24 with 55 base health, before the tuning's HpScale.
        /// </summary>
        public Shooter(Vector2 position, EnemyTuning tuning = default)
            : base(position, radius: 24f, maxHp: 55f, bodyColor: new Color(186, 92, 50), tuning)
        {
        }

        /// <summary>
        /// Uses the tuning's essence override when present, otherwise 4.
        /// </summary>
        public override int EssenceValue => _tuning.EssenceValue ?? 4;

        protected override float WalkSpeed => 120f;
        /// <summary>
        /// The band is measured as straight-line distance from body centre to the player's hurtbox
        /// height.
        /// </summary>
        protected override float RangeMin => 340f;
        protected override float RangeMax => 560f;
        protected override Color CoreColor => new Color(255, 150, 60);

        /// <summary>
        /// The Shooter narrows the wind-up to 0.5 to 0.7 seconds and the cooldown to 1.1 to 1.7
        /// seconds.
        /// </summary>
        protected override float WindupTime() => 0.5f + (float)_rng.NextDouble() * 0.2f;
        protected override float CooldownTime() => 1.1f + (float)_rng.NextDouble() * 0.6f;

        protected override void OnFire(GameWorld world)
        {
            var def = ProjectileLibrary.EmberShot;
            // The target is read at the firing instant: the player's position raised by half of
            // Player.Reaper.BodyHeight.
            var target = world.Player.Position + new Vector2(0f, -Player.Reaper.BodyHeight / 2f);
            var dir = target - MuzzlePosition;
            // Within 1 unit of the target it fires straight along the facing; otherwise it uses
            // the unit direction, so the speed is exactly def.Speed.
            if (dir.LengthSquared() < 1f) dir = new Vector2(_facing, 0f);
            else dir = Vector2.Normalize(dir);

            world.Projectiles.Spawn(def, MuzzlePosition, dir * def.Speed);
            world.Particles.SpawnBurst(MuzzlePosition, 8, CoreColor,
                60f, 240f, 2f, 4f, 0.15f, 0.4f);
        }
    }
}
