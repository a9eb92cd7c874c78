/*
 * A flying enemy driven by a state machine. Each Update ticks status effects, samples the player,
 * switches once to a harder phase below 40% health, runs the current state and clamps the position
 * to the room. Drift holds a distance band and, when the cooldown expires or after repeated
 * attacks, starts a shadow step, spin or dash. A dash or spin goes through a windup, an active
 * state and then Recover, which returns to Drift. A shadow step teleports and goes straight into a
 * dash windup. Hits outside Recover deal only 15% damage, so Recover is the window to punish.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Melreren.Combat;
using Melreren.Core;
using Melreren.Particles;
using Melreren.Player;
using Melreren.World;

namespace Melreren.Enemies
{
    public class Wraith : IEnemy
    {
        /// <summary>
        /// Core tint shared by the glow, every particle burst, the spin ring, the dash telegraph
        /// and the health bar fill.
        /// </summary>
        private static readonly Color CoreCol = new Color(120, 235, 245);

        private enum State
        {
            Drift,
            DashWindup,
            Dashing,
            SpinWindup,
            Spinning,
            ShadowStep,
            Recover
        }

        /// <summary>
        /// Drives streak jitter and tints, the spin-or-dash choice, the post-recover cooldown
        /// spread and the spin trail positions.
        /// </summary>
        private readonly Random _rng = new Random();
        /// <summary>
        /// Fed the player position every tick. Drift asks it whether the player is stalling, and it
        /// is reset when a shadow step starts.
        /// </summary>
        private readonly BossHelpers.Stillness _still = new BossHelpers.Stillness();
        /// <summary>
        /// Limits a dash or spin to one hit. It is cleared when an attack starts and read by
        /// EnterRecover to decide whether the attack counter drops.
        /// </summary>
        private bool _attackConnected;
        /// <summary>
        /// Running clock for the sine bob in Drift, the idle glow pulse and the guarded flicker.
        /// </summary>
        private float _animT;
        /// <summary>
        /// Starts at 0.9 so the first attack waits 0.9 seconds of Drift. It is re-rolled each time
        /// Recover ends.
        /// </summary>
        private float _attackCd = 0.9f;

        private float _hp;
        private float _maxHp;
        /// <summary>
        /// Locked when a dash starts. It sets the telegraph line, dash velocity, trail and
        /// knockback, so the player can sidestep during the windup.
        /// </summary>
        private Vector2 _dashDir = Vector2.UnitX;
        /// <summary>
        /// Once set it is never cleared. It shortens recovery and cooldowns, speeds and lengthens
        /// the dash and widens the spin.
        /// </summary>
        private bool _phase2;

        // Streak geometry: cosmetic only. Collision uses the Hitbox box.
        private readonly Vector2[] _streakOffsets;
        private readonly Color[] _streakColors;
        /// <summary>
        /// Either -1 or 1. It mirrors the streak X offsets and gives the dash direction when the
        /// player is almost exactly on the wraith.
        /// </summary>
        private int _facing = 1;

        /// <summary>
        /// Countdown shared by every timed state. Each StartX and EnterRecover sets it, and the
        /// state code subtracts dt and acts when it reaches zero.
        /// </summary>
        private float _t;
        private readonly GameWorld _world;
        /// <summary>
        /// Kept so Recover can turn the remaining time into a 0 to 1 progress value.
        /// </summary>
        private float _recoverTotal = 0.6f;
        /// <summary>
        /// The player position taken when the step begins, so player movement during the
        /// 0.14-second delay does not change where the wraith lands.
        /// </summary>
        private Vector2 _shadowTarget;
        private State _state = State.Drift;
        private Vector2 _velocity;
        /// <summary>
        /// Rises from 0 to 1 during a windup and keeps its last value afterwards. The core size in
        /// Draw reads it in every state except Recover.
        /// </summary>
        private float _windupProgress;
        private float _recoverProgress;

        // Attacks started since the last shadow step; two or more force a shadow step.
        private int _movesSinceHit;

        public Vector2 Position { get; private set; }

        public float Radius { get; }
        public bool OnGround => false;

        public bool Dead { get; private set; }

        public int EssenceValue => 15;

        public float Scale { get; }

        public float Health => _hp;

        public Color GlowColor => CoreCol;

        /// <summary>
        /// Recover ramps from 0.6 to 1.0 (0.8 halfway), a windup ramps from 0.5 to 0.8, and
        /// otherwise the glow pulses between 0.22 and 0.30.
        /// </summary>
        public float GlowIntensity
        {
            get
            {
                if (_state == State.Recover)
                    return 0.6f + 0.4f * _recoverProgress;
                if (_state == State.DashWindup || _state == State.SpinWindup)
                    return 0.5f + 0.3f * _windupProgress;
                return 0.22f + 0.08f * MathF.Abs(MathF.Sin(_animT * 7f));
            }
        }

        public Vector2 GlowPosition => Position;

        public StatusEffects Effects { get; } = new StatusEffects();

        /// <summary>
        /// Body box centered on <see cref="Position"/>, scaled by <see cref="Radius"/>.
        /// </summary>
        public Rectangle Hitbox => new Rectangle(
            (int)(Position.X - Radius * 0.7f),
            (int)(Position.Y - Radius * 0.9f),
            (int)(Radius * 1.4f),
            (int)(Radius * 1.8f));

        /// <summary>
        /// Single hurt region: the same fixed box for every index.
        /// </summary>
        public CombatShape HurtRegion(int index) => new CombatShape(
            new Rectangle((int)Position.X - 21, (int)Position.Y - 8, 50, 43));

        // Dash: a box around the body. Spin: a disc at the body.
        public CombatShape AttackRegion =>
            _state == State.Dashing
                ? new CombatShape(new Rectangle((int)Position.X - 18, (int)Position.Y - 6, 44, 36))
                : _state == State.Spinning
                    ? new CombatShape(Position, _phase2 ? 150f : 120f)
                    : default;

        /// <summary>
        /// Only max health scales here: scale 1.5 gives 450 hp, while Radius stays 40.
        /// </summary>
        public Wraith(Vector2 position, float scale, GameWorld world)
        {
            Position = position;
            _world = world;
            Scale = scale;
            Radius = 40f;
            _maxHp = 300f * scale;
            _hp = _maxHp;

            // Streaks spread across the body, trailing lower toward the edges,
            // with slightly varied tints. Collision never changes.
            _streakOffsets = new Vector2[12];
            _streakColors = new Color[12];
            var baseCol = new Color(90, 200, 215);
            for (var i = 0; i < _streakOffsets.Length; i++)
            {
                // The 12 streaks get frac from -0.5 to 0.5. The first sits at x = -17 and y = 23
                // plus up to 6 of jitter, and the middle ones sit near y = 2.
                var frac = i / (float)(_streakOffsets.Length - 1) - 0.5f;
                _streakOffsets[i] = new Vector2(34f * frac, Math.Abs(frac) * 46f + _rng.Next(-6, 7));
                // One random shift from -20 to 20 is applied to all three channels, clamped to the
                // byte range.
                var v = _rng.Next(-20, 21);
                _streakColors[i] = new Color((byte)Math.Clamp(baseCol.R + v, 0, 255),
                                             (byte)Math.Clamp(baseCol.G + v, 0, 255),
                                             (byte)Math.Clamp(baseCol.B + v, 0, 255));
            }
        }

        /// <summary>
        /// Example: a 20-damage hit removes 3 hp and takes 20% of the knockback outside Recover,
        /// but removes the full 20 and takes 60% of the knockback during Recover. The particle
        /// count of 3 or 9 mirrors this.
        /// </summary>
        public void TakeDamage(float amount, Vector2 knockback, ParticleManager pm)
        {
            if (Dead) return;

            // Full damage only while recovering; otherwise hits are reduced to chip damage.
            float mod = _state == State.Recover ? 1f : 0.15f;
            _hp -= amount * mod;
            _velocity += knockback * (mod < 1f ? 0.2f : 0.6f);

            int count = mod < 1f ? 3 : 9;
            // A zero or tiny knockback, such as the damage applied from status effects, falls back
            // to a burst along +X.
            var dir = knockback.LengthSquared() > 1f ? Vector2.Normalize(knockback) : Vector2.UnitX;
            pm.SpawnBurst(Position + dir * Radius * 0.4f, count, CoreCol,
                50f, 240f, 2f, 4f, 0.25f, 0.5f, 0);

            // The Dead guard at the top makes Die run at most once, and health is floored at 0 for
            // the health bar.
            if (_hp <= 0f)
            {
                _hp = 0f;
                Dead = true;
                Die();
            }
        }

        /// <summary>
        /// Sets health directly, clamped to 0 through max. Dead is left unchanged.
        /// </summary>
        public void RestoreHealth(float hp)
        {
            _hp = Math.Clamp(hp, 0f, _maxHp);
        }

        /// <summary>
        /// Uses the world stored at construction rather than one passed in.
        /// </summary>
        private void Die()
        {
            var center = Position;
            _world.Particles.SpawnBurst(center, 70, CoreCol,
                110f, 540f, 3f, 7f, 0.5f, 1.3f, 1);
            _world.Particles.SpawnBurst(center, 40, new Color(60, 120, 140),
                70f, 360f, 3f, 6f, 0.5f, 1.2f, 1);
            _world.Audio?.PlaySfxAt("structure_collapse", center, 1.1f);
            _world.Camera.AddTrauma(0.8f);
            _world.Camera.TriggerSlowMo();
        }

        public void Update(float dt, GameWorld world)
        {
            if (Dead) return;
            // The returned amount goes through TakeDamage with no knockback, so it is also cut to
            // 15% outside Recover. If it kills the wraith, the rest of the tick is skipped.
            float dot = Effects.Update(dt, _ =>
                world.Particles.SpawnBurst(Position, 3, CoreCol, 40f, 160f, 2f, 4f, 0.25f, 0.5f, 0));
            if (dot > 0f) { TakeDamage(dot, Vector2.Zero, world.Particles); if (Dead) return; }

            _animT += dt;

            float dx = world.Player.Position.X - Position.X;
            // Horizontal distance uses the player position, but vertical distance uses the hurtbox
            // centre, so the wraith measures to the body's middle.
            float dy = world.Player.Hurtbox.Center.Y - Position.Y;
            float dist = MathF.Sqrt(dx * dx + dy * dy);

            // A 4-pixel dead zone stops the facing from flipping every frame while the wraith is
            // directly above or below the player.
            if (Math.Abs(dx) > 4f) _facing = Math.Sign(dx);

            bool playerAlive = !world.Player.IsDead;

            // Sample player-position stillness every tick.
            _still.Update(dt, world.Player.Position);

            // Checked before the state switch, so the frame that crosses the threshold already
            // uses phase-2 numbers. With 300 max hp this happens below 120.
            if (_phase2 == false && _hp / _maxHp < 0.4f) EnterPhase2(world);

            switch (_state)
            {
                case State.Drift:
                {
                    // === DRIFT STATE ===
                    // keep a set distance from the player with sine bobbing
                    float desiredDist = _phase2 ? 260f : 320f;

                    // direction from enemy toward player
                    Vector2 toPlayer = new Vector2(dx, dy);
                    if (toPlayer.LengthSquared() > 1f)
                        toPlayer = Vector2.Normalize(toPlayer);

                    // if too far from player, move closer (toward player)
                    // if too close, move away (back toward circling range)
                    float moveDir = 0f; // 0 = circle in place, 1 = close gap, -1 = back off
                    if (dist > desiredDist + 40f) moveDir = (1f);       // too far, close in
                    else if (dist < desiredDist - 40f) moveDir = (-1f);  // too close, back off

                    Vector2 radialMove = toPlayer * moveDir * (_phase2 ? 300f : 220f);
                    // Steer the current velocity toward the desired one at a capped rate.
                    Vector2 backingVel = radialMove + new Vector2(0f, MathF.Sin(_animT * 3f) * 40f);
                    // At 900 per second, reversing from 220 away to 220 toward the player takes
                    // about half a second, which keeps drift smooth.
                    _velocity = MoveToward(_velocity, backingVel, 900f * dt);

                    Vector2 drift = _velocity;
                    Position += drift * dt;

                    _attackCd -= dt;
                    // Two or more unanswered attacks skip the cooldown. Checks run in order: a
                    // stalling player or the counter forces a shadow step; otherwise, within 150,
                    // a 60% roll picks a spin; anything else dashes.
                    if (playerAlive && (_attackCd <= 0f || _movesSinceHit >= 2))
                    {
                        // Shadow step when the player stalls or after repeated attacks.
                        if (_still.IsStalling(2f) || _movesSinceHit >= 2)
                        {
                            _still.Reset();
                            StartShadowStep(world);
                        }
                        else if (dist < 150f && _rng.NextDouble() < 0.6f)
                            StartSpin(world);
                        else
                            StartDash(world);
                    }
                    break;
                }

                case State.DashWindup:
                {
                    // === DASH_WINDUP ===
                    _t -= dt;
                    // With 0.15 seconds left, progress is 1 - 0.15 / 0.30 = 0.5. Clamping _t at 0
                    // caps it at 1.
                    _windupProgress = 1f - Math.Max(0f, _t) / 0.30f;
                    _velocity = MoveToward(_velocity, Vector2.Zero, 2000f * dt);

                    if (_t <= 0f)
                    {
                        _state = State.Dashing;
                        // A full dash covers 0.30 * 820 = 246 units in phase 1 and about 333 in
                        // phase 2, less if the room clamp stops it.
                        _t = _phase2 ? 0.34f : 0.30f;
                        _velocity = _dashDir * (_phase2 ? 980f : 820f);
                        world.Audio?.PlaySfxAt("enemy_charge", Position, 1f);
                    }
                    break;
                }

                case State.Dashing:
                {
                    // === DASHING ===
                    var previous = Position;
                    Position += _velocity * dt;

                    world.Particles.SpawnBurst(Position - _dashDir * 30f, 2, CoreCol,
                        20f, 90f, 2f, 4f, 0.2f, 0.4f, 0);

                    if (playerAlive && !_attackConnected)
                    {
                        // Sweep the attack box along the segment moved this tick so a
                        // fast dash can't skip past the player. One hit per dash.
                        var current = Position;
                        int steps = Math.Max(1, (int)MathF.Ceiling(Vector2.Distance(previous, current) / 2f));
                        for (var s = 0; s <= steps && !_attackConnected; s++)
                        {
                            Position = Vector2.Lerp(previous, current, s / (float)steps);
                            _attackConnected = world.Player.TryReceiveAttack(
                                AttackRegion, Position, _dashDir * 560f + new Vector2(0f, -360f));
                        }
                        Position = current;
                    }

                    _t -= dt;
                    if (_t <= 0f)
                        EnterRecover(world);
                    break;
                }

                case State.SpinWindup:
                {
                    // === SPIN_WINDUP ===
                    _t -= dt;
                    _windupProgress = 1f - Math.Max(0f, _t) / 0.35f;
                    _velocity = MoveToward(_velocity, Vector2.Zero, 2000f * dt);

                    if (_t <= 0f)
                    {
                        _state = State.Spinning;
                        _t = 0.32f;
                        world.Audio?.PlaySfxAt("enemy_slam", Position, 1f);
                    }
                    break;
                }

                case State.Spinning:
                {
                    // === SPINNING ===
                    float spinReach = _phase2 ? 150f : 120f;
                    // Used only for the knockback direction; the hit test itself uses the disc
                    // from AttackRegion.
                    var playerCenter = new Vector2(world.Player.Hurtbox.Center.X,
                                                   (float)world.Player.Hurtbox.Center.Y);

                    // One hit per spin.
                    if (playerAlive && !_attackConnected)
                    {
                        // Guards against normalising a zero vector when the centres coincide.
                        var kd = playerCenter == Position
                            ? Vector2.UnitX
                            : Vector2.Normalize(playerCenter - Position);
                        _attackConnected = world.Player.TryReceiveAttack(AttackRegion, Position, kd * 520f + new Vector2(0f, -360f));
                    }

                    // subtle trail while spinning
                    world.Particles.SpawnBurst(
                        Position + new Vector2(_rng.Next((int)-spinReach, (int)spinReach), _rng.Next((int)-spinReach, (int)spinReach)) * 1.0f,
                        2, CoreCol, 40f, 160f, 2f, 5f, 0.2f, 0.5f, 0);

                    _t -= dt;
                    if (_t <= 0f)
                        EnterRecover(world);
                    break;
                }

                case State.ShadowStep:
                {
                    // === SHADOW_STEP ===
                    _t -= dt;
                    if (_t <= 0f)
                    {
                        // teleport beside the stored target, on the side the wraith came from
                        var behind = _shadowTarget;
                        // A wraith left of the target, or level with it, lands 70 to the left, and
                        // otherwise 70 to the right. The lift of half a body height matches the
                        // dash aim point.
                        var side = Position.X <= behind.X ? -1f : 1f;
                        Position = new Vector2(behind.X + side * 70f, behind.Y - Reaper.BodyHeight * 0.5f);
                        _velocity = Vector2.Zero;

                        world.Particles.SpawnBurst(Position, 18, CoreCol,
                            60f, 260f, 2f, 5f, 0.3f, 0.6f, 0);

                        // The landing point uses the stored target, but StartDash aims at the
                        // player's current position.
                        StartDash(world);
                    }
                    break;
                }

                case State.Recover:
                {
                    // === RECOVER ===
                    _recoverProgress = 1f - Math.Max(0f, _t) / _recoverTotal;
                    _velocity = MoveToward(_velocity, Vector2.Zero, 700f * dt);
                    // Knockback taken during Recover still moves the wraith, decelerating at 700
                    // per second.
                    Position += _velocity * dt;

                    _t -= dt;
                    if (_t <= 0f)
                    {
                        _state = State.Drift;
                        // The next attack waits 0.8 to 1.3 seconds in phase 1 and 0.5 to 1.0
                        // seconds in phase 2.
                        _attackCd = (_phase2 ? 0.5f : 0.8f) + (float)_rng.NextDouble() * 0.5f;
                    }
                    break;
                }
            }

            // stay within room bounds
            var room = world.Room;
            // Keeps the centre 34 units inside every wall, after any teleport or dash this tick.
            float margin = 34f;
            Position = new Vector2(
                Math.Clamp(Position.X, room.Left + margin, room.Right - margin),
                Math.Clamp(Position.Y, room.Top + margin, room.Bottom - margin));
        }

        private void StartDash(GameWorld world)
        {
            // Aims at a point half a body height above the player position, the same height a
            // shadow step lands at.
            var to = world.Player.Position + new Vector2(0f, -Reaper.BodyHeight * 0.5f) - Position;
            _dashDir = to.LengthSquared() > 1f ? Vector2.Normalize(to) : new Vector2(_facing, 0f);
            _attackConnected = false;
            _state = State.DashWindup;
            _t = 0.30f;
            // Each started dash or spin counts toward the two-attack limit, including the dash
            // that follows a shadow step.
            _movesSinceHit++;
        }

        private void StartSpin(GameWorld world)
        {
            _attackConnected = false;
            _state = State.SpinWindup;
            _t = 0.35f;
            _movesSinceHit++;
        }

        private void StartShadowStep(GameWorld world)
        {
            _shadowTarget = world.Player.Position;
            _state = State.ShadowStep;
            _t = 0.14f;
            // Clearing the counter here means the dash that follows starts the count again at 1.
            _movesSinceHit = 0;
            world.Particles.SpawnBurst(Position, 18, CoreCol, 60f, 260f, 2f, 5f, 0.3f, 0.6f, 0);
        }

        private void EnterRecover(GameWorld world)
        {
            _state = State.Recover;
            // The phase decides the recovery length: 0.6 seconds normally, 0.4 in phase 2.
            _recoverTotal = _phase2 ? 0.4f : 0.6f;
            _t = _recoverTotal;
            // Each finished attack that landed gives back one count, so two attacks that miss
            // in a row bring the counter to 2; a shadow step resets it to 0.
            if (_attackConnected && _movesSinceHit >= 1)
                _movesSinceHit--;
        }

        /// <summary>
        /// Changes only the phase flag and effects; the current state carries on unchanged.
        /// </summary>
        private void EnterPhase2(GameWorld world)
        {
            _phase2 = true;
            world.Audio?.PlaySfxAt("structure_collapse", Position, 1f);
            world.Camera.AddTrauma(0.55f);
            world.Camera.TriggerSlowMo();
            world.Particles.SpawnBurst(Position, 40, CoreCol,
                120f, 480f, 3f, 7f, 0.4f, 1f, 1);
        }

        /// <summary>
        /// Draw order matters: the ring, telegraph and ripple go first, then the streaks, then the
        /// core on top and the health bar last.
        /// </summary>
        public void Draw(SpriteBatch sb, Texture2D tex)
        {
            if (Dead) return;

            // spin reach, ring around the body
            if (_state == State.SpinWindup || _state == State.Spinning)
                CollisionDebug.DrawCircle(sb, tex, Position, _phase2 ? 150f : 120f,
                    _state == State.Spinning ? CoreCol : CoreCol * 0.4f, 48);

            // Flicker while guarded, steady while vulnerable.
            float flash = _state == State.Recover ? 1f : 0.5f + 0.15f * MathF.Sin(_animT * 9f);

            // dash telegraph: a line along the committed direction, brightening with the windup
            if (_state == State.DashWindup)
            {
                var end = Position + _dashDir * 260f;
                DrawLine(sb, tex, Position, end,
                    new Color(CoreCol.R, CoreCol.G, CoreCol.B, (byte)(120f + 120f * _windupProgress)), 3f);
            }

            // recover ripple, expanding and fading
            if (_state == State.Recover)
            {
                float rd = Radius * (1.4f + 0.8f * _recoverProgress);
                sb.Draw(tex, Position, null,
                    new Color(CoreCol.R, CoreCol.G, CoreCol.B, (byte)(150f - 90f * _recoverProgress)),
                    0f, Vector2.Zero, new Vector2(rd / 2f, rd / 2f), SpriteEffects.None, 0f);
            }

            Color dr = flash < 1f ? new Color(160, 210, 220) : new Color(220, 250, 255);

            // ghost streaks
            for (var i = 0; i < _streakOffsets.Length; i++)
            {
                var offset = _streakOffsets[i];
                var p = Position + new Vector2(offset.X * _facing, offset.Y);
                var col = Multiply(_streakColors[i], dr);
                // Streak alpha follows the flicker, so streaks fade in and out while guarded and
                // stay solid in Recover.
                col.A = (byte)(col.A * flash);
                sb.Draw(tex, p, null, col, 0f, Vector2.Zero, new Vector2(2.4f, 2.4f), SpriteEffects.None, 0f);
            }

            // core fill, flickering
            Color core = _state == State.Recover ? Color.White : CoreCol;
            // With progress 0 the scale is 2, and at full progress it is 3.5, so the core swells
            // through a windup or recovery.
            float coreScale = (8f + 6f * (_state == State.Recover ? _recoverProgress : _windupProgress)) / 4f;
            sb.Draw(tex, Position, null, new Color(core.R, core.G, core.B, (byte)(120f + 135f * flash)),
                0f, Vector2.Zero, new Vector2(coreScale, coreScale), SpriteEffects.None, 0f);

            // health bar
            float barW = Radius * 1.8f;
            sb.Draw(tex, Position + new Vector2(-barW / 2f, -Radius - 14f), null,
                new Color(0, 0, 0, 180), 0f, Vector2.Zero, new Vector2(barW / 4f, 1.5f), SpriteEffects.None, 0f);
            sb.Draw(tex, Position + new Vector2(-barW / 2f, -Radius - 14f), null,
                CoreCol, 0f, Vector2.Zero, new Vector2(barW * Math.Clamp(_hp / _maxHp, 0f, 1f) / 4f, 1.5f),
                SpriteEffects.None, 0f);
        }

        // Moves current toward target by at most maxDelta.
        private static Vector2 MoveToward(Vector2 current, Vector2 target, float maxDelta)
        {
            // Example: from 0 toward 100 with maxDelta 15 gives 15. Once the remaining gap is 15
            // or less it snaps exactly to the target, so it never overshoots.
            var diff = target - current;
            float distSq = diff.LengthSquared();
            if (distSq <= 1e-8f || distSq <= maxDelta * maxDelta) return target;
            return current + diff / MathF.Sqrt(distSq) * maxDelta;
        }

        private static void DrawLine(SpriteBatch sb, Texture2D tex, Vector2 a, Vector2 b, Color color, float thickness)
        {
            var delta = b - a;
            float length = delta.Length();
            if (length < 1f) return;

            var dir = delta / length;
            // One dot about every 8 units: the 260-unit telegraph gives 32 steps, so 33 dots
            // including both ends.
            int steps = Math.Max(1, (int)(length / 8f));
            for (var i = 0; i <= steps; i++)
            {
                var p = a + dir * (length * i / steps);
                sb.Draw(tex, p, null, color, 0f,
                    Vector2.Zero, new Vector2(thickness, thickness), SpriteEffects.None, 0f);
            }
        }

        private static Color Multiply(Color a, Color b)
        {
            // Each colour channel is scaled by the other colour's channel over 255, so 200 times
            // 128 gives about 100 and 255 leaves a channel unchanged. The alpha comes from the
            // first colour only.
            return new Color(
                (byte)(a.R * b.R / 255f),
                (byte)(a.G * b.G / 255f),
                (byte)(a.B * b.B / 255f),
                a.A);
        }
    }
}
