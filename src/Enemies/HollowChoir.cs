/*
 * Runs a floating boss enemy, draws it, and carries out its attacks. Each Update ticks status
 * effects and routes their damage through TakeDamage. It then steers the boss toward a vertical
 * band above the player at a horizontal stand-off distance and keeps it inside the room. It also
 * summons minions on a timer and advances a Drift → Charge or Bellow → Cooldown → Drift state
 * machine. A Charge ends in FireWail's projectile fan, and a Bellow ends in BellowImpact's area
 * slam at a target stored when the wind-up began. Phase 2 starts once, below half health; it
 * shortens the timers, enlarges the attacks, and is read by Draw for tints and telegraphs.
 */
using Melreren.Combat;
using Melreren.Core;
using Melreren.Particles;
using Melreren.World;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;

namespace Melreren.Enemies
{
    /// <summary>
    /// Hollow Choir — a drifting knot of hollow faces.
    /// Vertical floater: it holds a band above the player instead of riding the player's head,
    /// fires fans of wails and slams the ground where the player stood.
    /// </summary>
    public class HollowChoir : IEnemy
    {
        public Vector2 Position => _position;
        public float Radius { get; }
        public bool OnGround => false;
        public bool Dead { get; private set; }
        // Boss reward: 18 essence (bosses are worth more than ordinary enemies).
        public int EssenceValue => 18;

        public float Scale { get; }
        public float Health => _hp;

        StatusEffects _effects = new StatusEffects();
        public StatusEffects Effects => _effects;

        static readonly Color CoreCol = new Color(196, 120, 255);
        public Color GlowColor => CoreCol;

        public float GlowIntensity
        {
            get
            {
                // During a wind-up the glow ramps with progress: 0.4 to 1.0 for Charge and 0.5 to
                // 1.0 for Bellow. Otherwise it breathes between 0.25 and 0.45.
                if (_state == State.Charge) return 0.4f + 0.6f * _windupProgress;
                if (_state == State.Bellow) return 0.5f + 0.5f * _windupProgress;
                return 0.35f + 0.1f * MathF.Sin(_animT * 3f);
            }
        }

        public Vector2 GlowPosition => _position + new Vector2(0, -6);

        /// <summary>
        /// Seconds left in the slam's damage window. BellowImpact sets it to 0.12 and Update counts
        /// it down to zero.
        /// </summary>
        float _impactTime;

        public Rectangle Hitbox
        {
            get
            {
                // Square footprint with a side of 1.6 × Radius centred on the position. With
                // Radius 58 that is 92.8, truncated to 92 px.
                return new Rectangle((int)(_position.X - Radius * 0.8f), (int)(_position.Y - Radius * 0.8f),
                                     (int)(Radius * 1.6f), (int)(Radius * 1.6f));
            }
        }

        /// <summary>
        /// The index is ignored: every request returns the same circle, 3 px down-right of centre,
        /// with radius 0.83 × 58 ≈ 48. The count comes from the interface default of 1.
        /// </summary>
        public CombatShape HurtRegion(int index) =>
            new CombatShape(_position + new Vector2(3, 3), Radius * 0.83f);

        public CombatShape AttackRegion
        {
            get
            {
                // Empty outside the short window opened by BellowImpact. Inside it, a circle at
                // the slam target with radius 87, or 112 in phase 2.
                if (_impactTime <= 0f) return default;
                return new CombatShape(_bellowTarget, _phase2 ? 112f : 87f);
            }
        }

        // ---- state ----
        Vector2 _position, _velocity;
        /// <summary>
        /// The ratio _hp / _maxHp drives both the phase-2 switch and the health bar.
        /// </summary>
        float _hp, _maxHp;
        readonly GameWorld _world;

        /// <summary>
        /// A per-instance generator feeds the body layout and every timing and summon roll.
        /// </summary>
        Random _rng = new Random();
        State _state = State.Drift;
        /// <summary>
        /// _t counts down the current state's remaining time. _windupProgress runs 0 to 1 during
        /// Charge and Bellow and is 0 otherwise.
        /// </summary>
        float _t, _windupProgress;
        /// <summary>
        /// Captured in StartBellow. It is then reused by BellowImpact, AttackRegion and the
        /// telegraph ring, so the slam lands where the player was, not where they are.
        /// </summary>
        Vector2 _bellowTarget;
        /// <summary>
        /// One-way flag, set by EnterPhase2 and never cleared.
        /// </summary>
        bool _phase2;
        float _animT;

        // Anti-turtle: a player who stays put gets an urgent bellow.
        readonly BossHelpers.Stillness _still = new BossHelpers.Stillness();

        // Cycle timing.
        float _attackCd = 1.2f;
        /// <summary>
        /// The first summon check happens 5 s after spawning.
        /// </summary>
        float _summonT = 5.0f;
        /// <summary>
        /// Full wind-up lengths, kept so progress can be normalised. Their starting value of 1
        /// avoids a zero divisor.
        /// </summary>
        float _chargeTotal = 1f, _bellowTotal = 1f;

        enum State { Drift, Charge, Bellow, Cooldown }

        /// <summary>
        /// Copied from the player position every Update. Draw uses it to shift the eyes toward the
        /// player.
        /// </summary>
        Vector2 _eyeTarget;
        /// <summary>
        /// Offsets and colours are rolled once here and stay fixed for the boss's lifetime; only
        /// the pulse scales them.
        /// </summary>
        Vector2[] _bodyOffsets, _eyeOffsets;
        Color[] _bodyColors;
        int _facing = 1;

        /// <summary>
        /// Health scales with scale, but the radius does not. For example, a scale of 1.5 gives 645
        /// max HP in a 58 px body.
        /// </summary>
        public HollowChoir(Vector2 position, float scale, GameWorld world)
        {
            _position = position;
            _world = world;
            Scale = scale;
            Radius = 58f;
            _maxHp = 430f * scale;
            _hp = _maxHp;
            _eyeTarget = position;

            _bodyOffsets = new Vector2[16];
            _bodyColors = new Color[16];
            Color bodyBase = new Color(70, 52, 96);
            for (int i = 0; i < _bodyOffsets.Length; i++)
            {
                float a = (float)(_rng.NextDouble() * Math.PI * 2);
                // Taking the square root of a uniform roll spreads dots evenly over the disc's
                // area instead of bunching them at the centre. The radius reaches up to 0.85 × 58
                // ≈ 49 px, and the 0.9 factor squashes the disc vertically.
                float rr = Radius * 0.85f * MathF.Sqrt((float)_rng.NextDouble());
                _bodyOffsets[i] = new Vector2(MathF.Cos(a) * rr, MathF.Sin(a) * rr * 0.9f);
                // Next(-16, 17) yields -16 through 16 inclusive. The clamps keep each shifted
                // channel within byte range.
                int jitter = _rng.Next(-16, 17);
                _bodyColors[i] = new Color(
                    (byte)Math.Clamp(bodyBase.R + jitter, 0, 255),
                    (byte)Math.Clamp(bodyBase.G + jitter, 0, 255),
                    (byte)Math.Clamp(bodyBase.B + jitter, 0, 255));
            }

            // Four fixed eye sockets, placed as fractions of Radius around the centre.
            _eyeOffsets = new[]
            {
                new Vector2(-Radius * 0.40f, -Radius * 0.25f),
                new Vector2(Radius * 0.38f, -Radius * 0.15f),
                new Vector2(0, Radius * 0.28f),
                new Vector2(-Radius * 0.15f, -Radius * 0.42f),
            };
        }

        public void TakeDamage(float amount, Vector2 knockback, ParticleManager pm)
        {
            // This guard stops further damage, and a second Die call, once the boss is dead.
            if (Dead) return;
            _hp -= amount;
            // Inertial mass — only 35% of the knockback transfers.
            _velocity += knockback * 0.35f;
            // Localized recoil burst at the struck side rather than the entity's centre.
            Vector2 dir = knockback.LengthSquared() > 1f ? Vector2.Normalize(knockback) : Vector2.UnitX;
            // The burst sits 0.4 × Radius toward the knockback side. Status damage passes zero
            // knockback, which falls back to +X.
            pm.SpawnBurst(_position + dir * Radius * 0.4f, 8,
                          CoreCol, 60f, 260f, 2f, 5f, 0.30f, 0.6f);
            // Dead is set before Die runs, so any TakeDamage reached during the death effects
            // returns at the guard.
            if (_hp <= 0f) { _hp = 0f; Dead = true; Die(); }
        }

        /// <summary>
        /// Clamps to 0 through max HP and leaves Dead as it is.
        /// </summary>
        public void RestoreHealth(float hp) => _hp = Math.Clamp(hp, 0f, _maxHp);

        /// <summary>
        /// Uses the world stored at construction, because TakeDamage only receives a particle
        /// manager.
        /// </summary>
        private void Die()
        {
            Vector2 pos = _position;
            _world.Particles.SpawnBurst(pos, 80, CoreCol, 120f, 560f, 3f, 7f, 0.5f, 1.3f,
                                        2);
            _world.Particles.SpawnBurst(pos, 40, new Color(120, 90, 160), 80f, 380f, 3f, 6f, 0.5f, 1.2f,
                                        2);
            // Audio may be null. In that case the sound is skipped, but the particles, trauma and
            // slow motion still run.
            _world.Audio?.PlaySfxAt("structure_collapse", pos, 1.1f);
            // slow-mo last, after the collapse SFX/burst.
            _world.Camera.AddTrauma(0.9f);
            _world.Camera.TriggerSlowMo();
        }

        public void Update(float dt, GameWorld world)
        {
            if (Dead) return;

            // Effect damage for this tick is returned and applied through TakeDamage with no
            // knockback, so it shares the death path. The lambda adds a small burst at the boss.
            float dmg = Effects.Update(dt, eff =>
                world.Particles.SpawnBurst(_position, 3, CoreCol, 40f, 160f, 2f, 4f, 0.25f, 0.5f));
            if (dmg > 0f)
            {
                TakeDamage(dmg, Vector2.Zero, world.Particles);
                if (Dead) return;
            }

            _animT += dt;
            // Clamped at zero, so AttackRegion turns empty again once the window closes.
            _impactTime = Math.Max(0f, _impactTime - dt);
            _eyeTarget = world.Player.Position;

            float dx = world.Player.Position.X - _position.X;
            // Vertical distance is measured to the player's hurtbox centre, while horizontal
            // distance uses the player position.
            float dy = world.Player.Hurtbox.Center.Y - _position.Y;
            float dist = MathF.Sqrt(dx * dx + dy * dy);
            _facing = dx >= 0 ? 1 : -1;
            // Attacks start only against a living player within 980 px.
            bool playerInRange = !world.Player.IsDead && dist < 980f;

            // Fed every frame so IsStalling(3f) in Drift can detect a player who has stayed put.
            _still.Update(dt, world.Player.Position);
            // Checked every frame. For example, with 430 max HP the switch happens once HP drops
            // below 215.
            if (!_phase2 && _hp / _maxHp < 0.5f) EnterPhase2(world);

            // --- vertical band above the player: hold it, never ride the head --------------
            bool attacking = _state == State.Charge || _state == State.Bellow;
            Rectangle room = world.Room;
            float bandTop = room.Top + 90f;
            float bandBottom = room.Bottom - 140f;
            // A room shorter than 230 px makes bandTop exceed bandBottom. Both then collapse to
            // the room's vertical midpoint.
            if (bandBottom < bandTop) bandTop = bandBottom = (room.Top + room.Bottom) * 0.5f;

            // Aims 260 px above the player, held within the band.
            float targetY = Math.Clamp(world.Player.Position.Y - 260f, bandTop, bandBottom);
            float dyTarget = targetY - _position.Y;
            // A constant 55 px/s climb or descent toward the target. During wind-ups it is 0, so
            // the boss settles in place.
            float hoverVy = attacking ? 0f
                : dyTarget > 0f ? 55f
                : dyTarget < 0f ? -55f : 0f;

            // Stand-off: keep between 380px and 640px from the player.
            float hoverVx = 0f;
            if (!attacking)
            {
                // Past 640 px the boss moves toward the player at 120 px/s; inside 380 px it backs
                // away. Between the two it stops.
                if (dist > 640f) hoverVx = _facing * 120f;
                else if (dist < 380f) hoverVx = -_facing * 120f;
            }

            // Velocity eases toward the desired value by 520 px/s² horizontally and 420 px/s²
            // vertically. The effect speed multiplier slows only horizontal motion.
            _velocity.X = Physics.MoveToward(_velocity.X, hoverVx * Effects.SpeedMultiplier(), 520f * dt);
            _velocity.Y = Physics.MoveToward(_velocity.Y, hoverVy, 420f * dt);
            _position += _velocity * dt;

            const float edgeInset = 70f;
            // Clamps keep the centre 70 px inside every room edge, even if that breaks the band or
            // the stand-off.
            _position.X = Math.Clamp(_position.X, room.Left + edgeInset, room.Right - edgeInset);
            _position.Y = Math.Clamp(_position.Y, room.Top + edgeInset, room.Bottom - edgeInset);

            // --- adds: summon minions while few other enemies are alive ---------------------
            _summonT -= dt;
            if (_summonT <= 0f)
            {
                // Counts every other living enemy, including earlier summons, so the cap limits
                // the total crowd.
                int live = 0;
                foreach (IEnemy e in world.Enemies)
                    if (!ReferenceEquals(e, this) && !e.Dead) live++;

                // A summon happens only while fewer than 3 others are alive, or 4 in phase 2.
                if (live < (_phase2 ? 4 : 3))
                {
                    // Spawns within ±80 px horizontally and one Radius below the centre.
                    Vector2 spawn = _position + new Vector2(
                        ((float)_rng.NextDouble() - 0.5f) * 160f, Radius);
                    if (_rng.NextDouble() < 0.5)
                        world.Enemies.Add(new SludgeEnemy(spawn, SludgeEnemy.SizeClass.Small, null, 0.45f));
                    else
                        world.Enemies.Add(new Bomber(spawn));
                }
                // The timer rearms whether or not a summon happened: every 7 to 9 s, or 4.5 to 6.5
                // s in phase 2.
                _summonT = (_phase2 ? 4.5f : 7.0f) + (float)_rng.NextDouble() * 2f;
            }

            // --- attack cycle: drift → wind-up → attack → cooldown --------------------------
            switch (_state)
            {
                case State.Drift:
                    {
                        _windupProgress = 0f;
                        _attackCd -= dt;
                        // Out of range, _attackCd keeps sinking below zero, so the boss attacks on
                        // the first frame the player comes back in range.
                        if (_attackCd <= 0f && playerInRange)
                        {
                            // A player stalling for 3 s gets the faster bellow first. The tracker
                            // is reset so the same stall does not trigger again.
                            if (_still.IsStalling(3f))
                            {
                                _still.Reset();
                                StartBellow(world, urgent: true);
                            }
                            else if (dist > 300f && _rng.NextDouble() < 0.42f)
                                StartBellow(world, urgent: false);
                            else
                                StartCharge(world);
                        }
                        break;
                    }
                case State.Charge:
                    {
                        _t -= dt;
                        // For example, with a total of 0.6 and _t at 0.15, progress is 0.75.
                        // Clamping _t keeps the final frame at exactly 1.
                        _windupProgress = 1f - Math.Max(0f, _t) / _chargeTotal;
                        if (_t <= 0f)
                        {
                            FireWail(world);
                            // The projectiles fire on the frame the wind-up expires, then a
                            // randomised cooldown begins.
                            SetState(State.Cooldown, CooldownTime());
                        }
                        break;
                    }
                case State.Bellow:
                    {
                        _t -= dt;
                        _windupProgress = 1f - Math.Max(0f, _t) / _bellowTotal;
                        if (_t <= 0f)
                        {
                            // Like Charge, except the resolution is the slam at the stored target.
                            BellowImpact(world);
                            SetState(State.Cooldown, CooldownTime());
                        }
                        break;
                    }
                case State.Cooldown:
                    {
                        _windupProgress = 0f;
                        _t -= dt;
                        if (_t <= 0f)
                        {
                            _state = State.Drift;
                            // Drift then waits this delay before choosing the next attack.
                            _attackCd = NextAttackDelay();
                        }
                        break;
                    }
            }
        }

        void SetState(State s, float t)
        {
            _state = s;
            _t = t;
        }

        /// <summary>
        /// Between 0.8 and 1.2 s, or 0.5 to 0.9 s in phase 2.
        /// </summary>
        float CooldownTime() => (_phase2 ? 0.5f : 0.8f) + (float)_rng.NextDouble() * 0.4f;
        /// <summary>
        /// Between 1.4 and 2.0 s, or 0.9 to 1.5 s in phase 2.
        /// </summary>
        float NextAttackDelay() => (_phase2 ? 0.9f : 1.4f) + (float)_rng.NextDouble() * 0.6f;

        void StartCharge(GameWorld world)
        {
            // The charge wind-up lasts 0.5 to 0.7 s and is stored so progress can be normalised.
            _chargeTotal = 0.5f + (float)_rng.NextDouble() * 0.2f;
            SetState(State.Charge, _chargeTotal);
            world.Audio?.PlaySfxAt("enemy_charge", _position, 1.0f);
        }

        void StartBellow(GameWorld world, bool urgent)
        {
            // Lands under where the player was a moment ago — they can outrun it.
            _bellowTarget = world.Player.Position + new Vector2(0, 12f);
            // The urgent wind-up of 0.7 s leaves a stalling player less time to react than the
            // usual 1.15 s.
            _bellowTotal = urgent ? 0.7f : 1.15f;
            SetState(State.Bellow, _bellowTotal);
            world.Audio?.PlaySfxAt("enemy_charge", _position, 1.0f);
        }

        /// <summary>
        /// Fan of wail shots toward the player; phase 2 adds a leading bellow shot.
        /// The choir floats above, so the fan is aimed at the player's body centre
        /// rather than fired flat.
        /// </summary>
        void FireWail(GameWorld world)
        {
            ProjectileDefinition wail = ProjectileLibrary.WailShot;
            // Aims at half the player body's height above the player position.
            Vector2 target = world.Player.Position + new Vector2(0, -Player.Reaper.BodyHeight / 2f);
            Vector2 to = target - _position;
            // If the boss sits on the target, the fan is fired horizontally in the facing
            // direction instead of normalising a near-zero vector.
            if (to.LengthSquared() < 1f) to = new Vector2(_facing, 0f);
            else to = Vector2.Normalize(to);

            int count = _phase2 ? 5 : 3;
            float fanSpread = 0.55f;
            for (int i = 0; i < count; i++)
            {
                // Even angular steps across 0.55 rad. With 3 shots the offsets are -0.275, 0 and
                // 0.275 rad; with 5 the step is 0.1375. The next line rotates the aim direction by
                // each offset.
                float offset = count == 1 ? 0f : (i / (float)(count - 1) - 0.5f) * fanSpread;
                Vector2 dir = new Vector2(
                    to.X * MathF.Cos(offset) - to.Y * MathF.Sin(offset),
                    to.X * MathF.Sin(offset) + to.Y * MathF.Cos(offset));
                world.Projectiles.Spawn(wail, _position + new Vector2(0, -6), dir * wail.Speed);
            }

            if (_phase2)
            {
                ProjectileDefinition bellowOrb = ProjectileLibrary.BellowShot;
                // Travel time to the target, held between 0.4 and 1.2 s. It sets how far past the
                // target the orb's aim point is placed.
                float leadT = Math.Clamp(Vector2.Distance(_position, target) / bellowOrb.Speed, 0.4f, 1.2f);
                Vector2 lead = target + to * (leadT * bellowOrb.Speed) - _position;
                world.Projectiles.Spawn(bellowOrb, _position + new Vector2(0, -6),
                    Vector2.Normalize(lead) * bellowOrb.Speed);
            }

            world.Audio?.PlaySfxAt("projectile_fire", _position, 1.0f);
            world.Audio?.MarkCombat();
            world.Particles.SpawnBurst(_position + new Vector2(0, -6), 10, CoreCol, 60f, 240f, 2f, 4f, 0.2f, 0.5f);
        }

        /// <summary>
        /// Area slam under where the player stood. Damages structures in range and hits
        /// the player with upward knockback.
        /// </summary>
        void BellowImpact(GameWorld world)
        {
            // Choir bellow — radius and damage grow in phase 2.
            float radius = _phase2 ? 120f : 95f;
            // In phase 2 the slam grows from 95 to 120 px radius and from 65 to 85 damage.
            float dmg = _phase2 ? 85f : 65f;

            world.Audio?.PlaySfxAt("enemy_slam", _bellowTarget, 1.0f);
            world.Audio?.MarkCombat();
            world.Camera.AddTrauma(0.6f);
            world.Particles.SpawnBurst(_bellowTarget, 34, new Color(150, 120, 90),
                                       90f, 360f, 3f, 7f, 0.4f, 1.0f, 2);

            // Structures under the slam take damage too.
            Rectangle area = new Rectangle((int)(_bellowTarget.X - radius), (int)(_bellowTarget.Y - radius),
                                           (int)(radius * 2), (int)(radius * 2));
            // Structures whose bounds overlap the slam's bounding square are damaged around the
            // target point.
            foreach (Melreren.Structures.ParticleStructure s in world.Structures)
                if (s.Bounds.Intersects(area)) world.DamageStructure(s, _bellowTarget, radius, dmg);

            // This must come before TryReceiveAttack, which reads AttackRegion. With the window
            // still closed, the region would be empty.
            _impactTime = 0.12f;
            // Knocks the player horizontally away from the slam point. A player to the left goes
            // left, and one directly on the point goes right.
            float facing = world.Player.Position.X < _bellowTarget.X ? -1f : 1f; // kb away from slam point
            // Recorded so the corruption below applies only when the hit actually cost health.
            float hpBefore = world.Player.Hp;
            // Upward knockback keeps the stagger readable.
            if (world.Player.TryReceiveAttack(AttackRegion, _bellowTarget,
                    new Vector2(facing * 420f, -520f)))
            {
                // Both conditions must hold: HP dropped and the recorded outcome was Applied.
                if (world.Player.Hp < hpBefore &&
                    world.Player.LastHitOutcome.GetValueOrDefault() == PlayerHitOutcome.Applied)
                {
                    // A landed bellow corrupts the player for a moment.
                    world.Player.Effects.Apply(StatusEffect.Corrupt, 3f, 2f);
                }
            }
        }

        void EnterPhase2(GameWorld world)
        {
            // Set first. The caller checks the flag, so this runs only once.
            _phase2 = true;
            world.Audio?.PlaySfxAt("structure_collapse", _position, 1.1f);
            world.Camera.AddTrauma(0.6f);
            world.Camera.TriggerSlowMo();
            world.Particles.SpawnBurst(_position, 40, CoreCol, 120f, 480f, 3f, 7f, 0.4f, 1.0f, 2);
        }

        public void Draw(SpriteBatch sb, Texture2D tex)
        {
            if (Dead) return;

            // The body breathes between 0.95 and 1.05 scale.
            float pulse = 1f + 0.05f * MathF.Sin(_animT * 5f);
            Color tint = _phase2 ? new Color(255, 190, 170) : Color.White;

            // Bellow: widening rust ring telegraphed under where the slam will land.
            if (_state == State.Bellow)
            {
                // The ring grows from 0.6 × 58 ≈ 35 to about 155 across the wind-up. Its alpha
                // rises from 90 to 210.
                float r = Radius * 0.6f + 120f * _windupProgress;
                Color ring = new Color(255, 120, 70, (int)(90 + 120 * _windupProgress));
                sb.Draw(tex, _bellowTarget, null, ring, 0f, Vector2.Zero, new Vector2(r / 2f, r / 2f),
                        SpriteEffects.None, 0f);
            }

            // About (12.76 + 6) / 4 ≈ 4.7 before the pulse.
            float dotSize = ((Radius * 0.22f) + 6f) / 4f * pulse;
            for (int i = 0; i < _bodyOffsets.Length; i++)
            {
                Vector2 o = _bodyOffsets[i];
                Vector2 p = _position + new Vector2(o.X * pulse, o.Y * pulse);
                // In phase 2 the warm tint darkens the green and blue of each body dot.
                sb.Draw(tex, p, null, Multiply(_bodyColors[i], tint), 0f, Vector2.Zero,
                        new Vector2(dotSize, dotSize), SpriteEffects.None, 0f);
            }

            Color eye = _phase2 ? new Color(255, 170, 90) : CoreCol;
            // The eyes lean 3 px toward the player at rest and up to 9 px at full wind-up.
            float gazeShift = 3f + 6f * _windupProgress;

            Vector2 toTarget = _eyeTarget - _position;
            // Left unnormalised when within 1 px, so the eyes hardly shift when the player
            // overlaps the boss.
            if (toTarget.LengthSquared() > 1f) toTarget = Vector2.Normalize(toTarget);

            for (int i = 0; i < _eyeOffsets.Length; i++)
            {
                Vector2 p = _position + _eyeOffsets[i] + toTarget * gazeShift;
                sb.Draw(tex, p, null, eye, 0f, Vector2.Zero, new Vector2(3.5f, 3.5f),
                        SpriteEffects.None, 0f);
            }

            // The core orb grows from 2.5 to 6 scale, and its alpha rises from 150 to 250, as a
            // wind-up builds.
            float orbSize = (10f + 14f * _windupProgress) / 4f;
            Vector2 orbPos = _position + new Vector2(0, -6);
            sb.Draw(tex, orbPos, null,
                    new Color(CoreCol.R, CoreCol.G, CoreCol.B, (byte)(150 + 100 * _windupProgress)),
                    0f, Vector2.Zero, new Vector2(orbSize, orbSize), SpriteEffects.None, 0f);

            // A dark backing bar spans 1.7 × Radius ≈ 99 px. The coloured bar drawn over it is
            // scaled by the clamped health fraction.
            float barW = Radius * 1.7f;
            sb.Draw(tex, _position + new Vector2(-barW / 2f, -Radius - 16f), null,
                    new Color(0, 0, 0, 180), 0f, Vector2.Zero, new Vector2(barW / 4f, 1.5f),
                    SpriteEffects.None, 0f);
            sb.Draw(tex, _position + new Vector2(-barW / 2f, -Radius - 16f), null,
                    CoreCol, 0f, Vector2.Zero,
                    new Vector2(barW * Math.Clamp(_hp / _maxHp, 0f, 1f) / 4f, 1.5f),
                    SpriteEffects.None, 0f);
        }

        /// <summary>
        /// Per-channel product normalised to 0 to 255, keeping a's alpha. For example, a green of
        /// 52 times a tint of 190 gives 38.7, truncated to 38; a white tint leaves colours
        /// unchanged.
        /// </summary>
        private static Color Multiply(Color a, Color b)
        {
            return new Color(
                (byte)(a.R * b.R / 255f),
                (byte)(a.G * b.G / 255f),
                (byte)(a.B * b.B / 255f),
                a.A);
        }
    }
}
