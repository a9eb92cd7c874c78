using System;
using System.Collections.Generic;
using AsepriteDotNet.Aseprite;
using MonoGame.Aseprite;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Melreren.Combat;
using Melreren.Core;
using Melreren.Enemies;
using Melreren.Liquids;
using Melreren.Roguelike;
using Melreren.World;
using SpriteSheet = MonoGame.Aseprite.SpriteSheet;
using AnimationFrame = MonoGame.Aseprite.AnimationFrame;

namespace Melreren.Player;

public class Reaper
{
    public const float DrawScale = 1.5f;
    public const float RunSpeed = 330f;
    public const float JumpVelocity = 770f;
    public const float DoubleJumpVelocity = 720f;
    public const float DashSpeed = 1100f;
    // Deceleration instead of an instant stop, so momentum reads.
    public const float DashDeceleration = 3200f;
    public const float DashRiseSpeedLimit = 320f;
    public const float DashAnimationSpeed = 4f;
    public const float MaxFallSpeed = 1300f;

    // The Reaper's measured body bounds in frame-grid px, and the resulting
    // world-space collider size.
    const float BodyHalfWidthFrame = 13f;
    const float BodyHeightFrame = 24f;
    public const float WorldBodyWidth = 39f;
    public const float WorldBodyHeight = 36f;
    public static float BodyHalfWidth => WorldBodyWidth * 0.5f;
    public static float BodyHeight => WorldBodyHeight;

    private Vector2 _position;
    public Vector2 Position => _position;
    public Vector2 Velocity => _velocity;
    private Vector2 _velocity;
    public int Facing { get; private set; } = 1;
    public bool OnGround { get; private set; }
    public float Hp { get; private set; } = 100f;
    public float MaxHp { get; private set; } = 100f;
    public StatusEffects Effects { get; } = new();
    public LiquidEnvironment Liquid { get; set; } = LiquidEnvironment.None;
    public TemporaryBuffs Buffs { get; } = new();
    public float AttackPickupScale { get; private set; } = 1f;
    public float BaseDamage { get; set; } = 1f;
    public float StructureDamageMultiplier { get; set; } = 1f;
    public float DashCooldownScale { get; set; } = 1f;
    public float ContactDamageScale { get; set; } = 1f;
    public AttackHitTracker SwingHits { get; } = new();

    // Attack/hurt shapes are held in the source FRAME grid (quad origin at
    // the top-left, 140x164). The player translates by its animation anchor
    // (70,80 px) so a frame coordinate lands in the world: the anchor is the
    // feet and centre of the body, so on a flat floor the rect reads exactly
    // as the on-sprite editing guides do, flipping about the anchor when
    // facing left.
    public bool IsInvulnerable { get => _hitInvuln || _state == State.Dash; private set => _hitInvuln = value; }
    public bool IsDead => _state == State.Death;
    public int Essence { get; set; }
    public event Action<bool, float>? PickupProtectionTriggered;
    public float DamageMultiplier => BaseDamage * Buffs.DamageScale * (Effects.Has(StatusEffect.Blessed) ? 1.4f : 1f);
    public PlayerHitOutcome? LastHitOutcome { get; private set; }
    public float GuardAge => _guardPressTime;
    public float GuardMeter => _guardMeter;
    public bool IsGuarding => _state == State.Guard;
    public bool IsGuardBroken => _guardBrokenTimer > 0f;
    public event Action<PlayerHitResult, DamageRequest>? HitResolved;

    public void AddMaxHp(float amount) => MaxHp += amount;

    private readonly List<Rectangle> _enemyBodies = new();
    public Rectangle ColliderWorld => new(
        (int)MathF.Floor(_position.X - BodyHalfWidth),
        (int)MathF.Floor(_position.Y - BodyHeight),
        (int)(BodyHalfWidth * 2), (int)BodyHeight);
    public Vector2 FootAnchor => _position;
    public Rectangle Hurtbox => new((int)MathF.Floor(_position.X - 13.5f), (int)MathF.Floor(_position.Y - 30f), 27, 27);
    public Rectangle GuardRegion => new((int)MathF.Floor(_position.X + (Facing > 0 ? 8f : -28f)), (int)MathF.Floor(_position.Y - 37f), 20, 38);
    public Rectangle FootProbe(int index) => Physics.FootProbe(_position, BodyHalfWidth, index);
    public Rectangle ContactBox => ColliderWorld;

    public AttackDefinition? CurrentAttack { get; private set; }
    public int AnimationFrame => CurrentAttack?.FrameAt(_stateTime) ??
        (_anim == null ? 0 : _anim.CurrentFrame.FrameIndex - _firstFrameIndex);
    public string AnimationName => _currentTag;
    public AttackPhase AttackPhase => CurrentAttack?.Phase(AnimationFrame) ?? AttackPhase.Recovery;

    public Rectangle? ActiveAttackHitbox => CurrentAttack is not null && CurrentAttack.TryBlade(AnimationFrame, out var b)
        ? ToWorld(b.Blade1) : null;
    public Rectangle AttackBox(Rectangle frameBox) => ToWorld(frameBox);

    /// <summary>
    /// Hurt and attack states lock input until the attack's CancelFrame. Hurt has no attack, so it
    /// stays locked for its whole duration.
    /// </summary>
    private bool ActionLocked => _state is State.Attack or State.DoubleSlash or State.SurpriseAttack or State.DashAttack or State.Special or State.Hurt
        && (CurrentAttack is null || AnimationFrame < CurrentAttack.CancelFrame);

    public void CaptureCombatInput(InputController input)
    {
        if (input.AttackPressed) _attackBuffer = 0.12f;
        if (input.JumpPressed) _jumpBuffer = 0.12f;
        if (input.DashPressed) _dashBuffer = 0.1f;
        if (input.ProtectPressed) _protectBuffer = 0.1f;
    }

    public void ClearActionBuffers() => _attackBuffer = _jumpBuffer = _dashBuffer = _protectBuffer = 0f;

    // The frame's source-grid rect in world pixels, scaled by DrawScale and
    // flipped about the anchor for left-facing, then snapped outward. This
    // matches ComputeDraw/Draw so a guide selection and the in-game outline
    // agree rather than drifting apart at the half-pixel level.
    private Rectangle ToWorld(Rectangle frameRect)
    {
        if (frameRect.Width <= 0 || frameRect.Height <= 0) return Rectangle.Empty;
        float s = DrawScale;
        float a0 = (frameRect.X - FrameAnchor.X) * s;
        float a1 = (frameRect.Right - FrameAnchor.X) * s;
        if (Facing < 0) { a0 = -a0; a1 = -a1; }
        // Flipping can swap the two edges, so Min and Max order them. The floor and ceiling round
        // outward, and the rect never shrinks under a pixel.
        int x0 = (int)MathF.Floor(_position.X + MathF.Min(a0, a1));
        int x1 = (int)MathF.Ceiling(_position.X + MathF.Max(a0, a1));
        int y0 = (int)MathF.Floor(_position.Y + DrawFootOffset + (frameRect.Y - FrameAnchor.Y) * s);
        int y1 = (int)MathF.Ceiling(_position.Y + DrawFootOffset + (frameRect.Bottom - FrameAnchor.Y) * s);
        return new Rectangle(x0, y0, x1 - x0, y1 - y0);
    }

    // Run frames 2 and 6 are lowered by DrawScale while on the ground so the
    // flat-ground cycle reads as a physical plant-off. All other poses and
    // tags use no offset.
    private float DrawFootOffset => OnGround && _currentTag == "Run" &&
        (AnimationFrame is 2 or 6) ? DrawScale : 0f;

    public Rectangle FrameBoundsWorld
    {
        get
        {
            if (_anim == null || _anim.CurrentFrame?.TextureRegion == null) return Rectangle.Empty;
            var src = _anim.CurrentFrame.TextureRegion.Bounds;
            return ToWorld(new Rectangle(0, 0, src.Width, src.Height));
        }
    }

    // Non-blank part of the rendered frame, in world pixels. The toolbox uses
    // this for model-fit diagnostics; gameplay uses the fixed, measured
    // visible-body colliders above.
    public Rectangle OpaqueBoundsWorld
    {
        get
        {
            if (_anim == null || _anim.CurrentFrame?.TextureRegion == null) return Rectangle.Empty;
            var src = _anim.CurrentFrame.TextureRegion.Bounds;
            if (!_trims.TryGetValue(src, out var t)) return Rectangle.Empty;
            return ToWorld(t);
        }
    }

    // The anchor (feet, centre) in the 140x164 quad is (70,80); everything
    // else is an offset from it.
    private static readonly Vector2 FrameAnchor = new(70f, 80f);
    // Tags whose frames are trimmed to their content bounds. Tags missing
    // here fall back to the raw quad rather than crashing.
    static readonly string[] TrimmedTags =
    {
        "Idle","Idle Break","Run","Jump","Surprise Jump","Fall",
        "Slash","Double Slash","Surprise Attack","Special Skill",
        "Dash","Hurt","Death",
    };

    private enum State { Idle, IdleBreak, Run, Jump, SurpriseJump, Fall, Attack, DoubleSlash, SurpriseAttack, Special, Dash, DashAttack, Hurt, Guard, Death }
    private State _state;
    private float _stateTime;
    private float _idleTime;
    private float _time;

    private string _currentTag = "";
    private readonly SpriteSheet? _sheet;
    private readonly Dictionary<Rectangle, Rectangle> _trims;
    private AnimatedSprite? _anim;
    private int _firstFrameIndex;

    private float _attackCooldown;
    private float _dashCooldown;
    private float _specialCooldown;
    private float _coyote;
    private int _airJumps = 1;
    private float _jumpBuffer;
    private float _attackBuffer;
    private float _dashBuffer;
    private float _protectBuffer;
    private float _guardMeter = 100f;
    private float _guardBrokenTimer;
    private float _guardPressTime;
    private bool _hitApplied;
    // A downward finisher strikes once, on the landing frame (see Reaper.Update).
    private bool _slamImpactPending;
    // Brief window after a slam lands in which nothing can hit. The impact is
    // delivered in the same frame that puts the player on the floor, and the
    // follow-up strike states are reachable from the ground again, so without
    // this a downed enemy or boss could take a second hit immediately.
    private float _slamGrace;
    private bool _hitInvuln;
    private float _invulnTimer;
    public string DeathCause { get; private set; } = "";

    public Reaper(Vector2 spawn, SpriteSheet? sheet)
    {
        _position = spawn;
        _sheet = sheet;
        _trims = sheet != null ? SpriteTrims.Compute(sheet, TrimmedTags) : new Dictionary<Rectangle, Rectangle>();
        PlayTag(TagFor(State.Idle));
    }

    private void SetState(State s)
    {
        // Re-entering the current state is a no-op. It keeps the clock, hits and animation
        // running, so a repeated SetState(Attack) does not restart a swing.
        if (_state == s) return;
        // Any transition except into the slam itself cancels a pending slam impact, so a hurt,
        // dash or teleport cannot later trigger a landing strike.
        if (s != State.SurpriseAttack) _slamImpactPending = false;
        _state = s;
        _stateTime = 0f;
        _idleTime = 0f;
        _hitApplied = false;
        SwingHits.Clear();
        // Ground or air light is chosen from OnGround at the moment of entry. Mid-swing landings
        // do not swap the attack definition.
        CurrentAttack = s switch
        {
            State.Attack => OnGround ? AttackLibrary.GroundLight : AttackLibrary.Air,
            State.DoubleSlash => AttackLibrary.Heavy,
            State.SurpriseAttack => AttackLibrary.Downward,
            State.DashAttack => AttackLibrary.Dash,
            State.Special => AttackLibrary.Special,
            _ => null
        };
        // Only Heavy and Special consume a ScytheCharge buff, giving 1.8x on the swing that took
        // it. Every other state resets the scale to 1.
        AttackPickupScale = ReferenceEquals(CurrentAttack, AttackLibrary.Heavy) ||
            ReferenceEquals(CurrentAttack, AttackLibrary.Special)
                ? (Buffs.Consume(BuffType.ScytheCharge) ? 1.8f : 1f) : 1f;
        PlayTag(TagFor(s));
        // Attack timing is driven by the attack definition's frame table, not by the sprite. A tag
        // whose frame count differs fails loudly here rather than desyncing blades and poses.
        if (CurrentAttack is not null && _anim is not null && _anim.FrameCount != CurrentAttack.FrameCount)
            throw new InvalidOperationException($"Attack {CurrentAttack.Name} frame count no longer matches its animation.");
    }

    private static void Sfx(GameWorld world, string name, Vector2 pos)
        => world?.Audio?.PlaySfxAt(name, pos, 1f);

    private string TagFor(State s) => s switch
    {
        State.Idle => "Idle",
        State.IdleBreak => "Idle Break",
        State.Run => "Run",
        State.Jump => "Jump",
        State.SurpriseJump => "Surprise Jump",
        State.Fall => "Fall",
        // Choreographed attacks use their named tags.
        State.Attack => "Slash",
        State.DoubleSlash => "Double Slash",
        State.SurpriseAttack => "Surprise Attack",
        State.Special => "Special Skill",
        State.Dash => "Dash",
        State.DashAttack => "Slash",
        State.Hurt => "Hurt",
        State.Death => "Death",
        _ => "Idle"
    };

    private void PlayTag(string tag)
    {
        // The sprite is rebuilt only when the tag changes or the old one has stopped. A finished
        // one-shot tag requested again restarts from frame 0.
        if (_currentTag == tag && _anim != null && _anim.IsAnimating) return;

        // Stand-in mode: no spritesheet, just track the tag name so the
        // rest of the logic (state transitions, attack collision) still runs.
        if (_sheet == null)
        {
            _currentTag = tag;
            return;
        }

        _anim = _sheet.CreateAnimatedSprite(tag);
        // Explicitly start at the first frame (index 0)
        _anim.SetFrame(0);
        _firstFrameIndex = _anim.CurrentFrame.FrameIndex;
        _currentTag = tag;

        if (tag == "Idle" || tag == "Idle Break" || tag == "Run" || tag == "Fall")
            _anim.Play(0, 0); // Loop all frames
        else if (tag == "Surprise Attack")
            _anim.Play(1, 12);
        else
            _anim.Play(1, 0); // Play once, no loop
        // Attack/dash animations are not authored at a clean combat cadence.
        // Each moveset owns its explicit deterministic state clock.
        if (CurrentAttack is not null) _anim.Speed = CurrentAttack.Speed;
        // Dash loops at a fixed reduced cadence for its entire state, rather
        // than inheriting an artistically arbitrary full-speed run rate.
        if (tag == "Dash") _anim.Speed = DashAnimationSpeed;
    }

    public void Update(float dt, InputController input, GameWorld world)
    {
        CaptureCombatInput(input);
        if (!IsDead) Buffs.Update(dt);
        _time += dt;
        _attackCooldown -= dt;
        _dashCooldown -= dt;
        _specialCooldown -= dt;
        _slamGrace -= dt;
        _coyote -= dt;
        _jumpBuffer -= dt;
        _attackBuffer -= dt;
        _dashBuffer -= dt;
        _protectBuffer -= dt;
        if (_invulnTimer > 0f)
        {
            _invulnTimer -= dt;
            IsInvulnerable = _invulnTimer > 0f;
        }
        if (!IsDead)
        {
            float burn = Effects.Update(dt, eff =>
            {
                world.Particles.SpawnBurst(_position + new Vector2(0, -BodyHeight / 2), 3,
                    EffectColor(eff), 40f, 160f, 2f, 4f, 0.25f, 0.5f, 0);
            });
            if (burn > 0f)
            {
                // Burn damage passes through buffs with the non-hit flag. Any absorbed part is
                // reported before HP is reduced.
                float absorbed = Buffs.Absorb(burn, false, out _);
                if (absorbed < burn) PickupProtectionTriggered?.Invoke(false, burn - absorbed);
                Hp -= absorbed;
                if (Hp <= 0f) { Hp = 0f; Die("consumed by affliction"); }
            }
        }

        if (IsDead)
        {
            _stateTime += dt;
            _velocity.Y = Math.Min(_velocity.Y + 2050f * dt, MaxFallSpeed);
            var corpsePos = _position + new Vector2(0, -BodyHeight / 2);
            Physics.MoveAndCollide(world, ref corpsePos, ref _velocity, BodyHalfWidth, BodyHeight / 2, dt, out var corpseGround, null);
            OnGround = corpseGround;
            _position = corpsePos + new Vector2(0, BodyHeight / 2);
            _anim?.Update(dt);
            // The corpse keeps falling under gravity, and the player respawns once the death clock
            // passes 3s.
            if (_stateTime > 3f) Respawn(world);
            return;
        }

        // Horizontal input, with facing.
        int move = (input.MoveLeft ? -1 : 0) + (input.MoveRight ? 1 : 0);
        if (move != 0 && !ActionLocked && _state != State.Dash) Facing = move;

        // Jump buffer, captured edge.
        if (input.JumpPressed) _jumpBuffer = 0.12f;
        if (OnGround) _coyote = 0.1f;

        // Horizontal target + acceleration.
        if (!ActionLocked && _state != State.Dash)
        {
            float target = move * RunSpeed * Effects.SpeedMultiplier() *
                Liquid.MoveMultiplier * (_state == State.Guard ? 0.25f : 1f);
            float accel = world.CurrentBiome.Sliding ? 700f : 2600f;
            float a = (OnGround ? accel : 1800f) * dt;
            _velocity.X = Physics.MoveToward(_velocity.X, target, a);
        }

        // Jump (coyote) and double jump, never while an action is locked.
        if (_jumpBuffer > 0f && _coyote > 0f && !ActionLocked)
        {
            _velocity.Y = -JumpVelocity * Liquid.JumpMultiplier;
            _jumpBuffer = 0f; _coyote = 0f;
            SetState(State.Jump);
            Sfx(world, "player_jump", _position);
            world.Particles.SpawnBurst(_position, 8, new Color(200, 210, 235), 40f, 170f, 2f, 4f, 0.2f, 0.5f, 0);
        }
        else if (_jumpBuffer > 0f && !OnGround && _coyote <= 0f && _airJumps > 0 && !ActionLocked)
        {
            _airJumps--;
            _velocity.Y = -DoubleJumpVelocity * Liquid.JumpMultiplier;
            _jumpBuffer = 0f;
            SetState(State.SurpriseJump);
            Sfx(world, "player_double_jump", _position + new Vector2(0, -16f));
            world.Particles.SpawnBurst(_position + new Vector2(0, -16f), 14, new Color(160, 205, 255), 60f, 240f, 2f, 4f, 0.2f, 0.45f, 0);
        }

        // Dash (horizontal, with brief invulnerability via state).
        if (_dashBuffer > 0f && _dashCooldown <= 0f && !ActionLocked)
        {
            _dashBuffer = 0f;
            SetState(State.Dash);
            Sfx(world, "player_dash", _position);
            _velocity.X = Facing * DashSpeed * Liquid.DashMultiplier;
            // Vertical speed is clamped to [-320, 0]. A dash stops a fall and caps any rise at
            // 320, and gravity is off while dashing.
            _velocity.Y = MathHelper.Clamp(_velocity.Y, -320f, 0f);
            // Example: with both scales at 1 the cooldown is 0.55s. Halving either scale halves
            // it.
            _dashCooldown = 0.55f * DashCooldownScale * Buffs.DashCooldownScale;
        }

        // Attack / combo / dash attack.
        if (_attackBuffer > 0f)
        {
            // A light attack past its cancel frame chains into the heavy slash even though
            // ActionLocked is now false. This check must come before the generic branch, which
            // would restart a light attack.
            if (_state == State.Attack && AnimationFrame >= CurrentAttack!.CancelFrame)
            {
                _attackBuffer = 0f;
                SetState(State.DoubleSlash);
                Sfx(world, "player_slash", _position + new Vector2(0, -BodyHeight / 2));
                _attackCooldown = 0.55f;
            }
            else if (_state == State.Dash)
            {
                _attackBuffer = 0f;
                SetState(State.DashAttack);
                Sfx(world, "player_slash", _position);
            }
            else if (!ActionLocked && (_attackCooldown <= 0f || CurrentAttack is not null))
            {
                _attackBuffer = 0f;
                // Falling + down held: the downward finisher.
                if (OnGround || !input.MoveDown)
                {
                    SetState(State.Attack);
                }
                else
                {
                    SetState(State.SurpriseAttack);
                    // Strike once, on contact with the ground — not on every
                    // fall frame above it.
                    _slamImpactPending = true;
                    // Plunge at least as fast as the current fall.
                    _velocity.Y = MathF.Max(_velocity.Y, 850f);
                }
                Sfx(world, "player_slash", _position + new Vector2(0, -BodyHeight / 2));
                _attackCooldown = 0.42f;
            }
        }

        // Special: full-radius spin around the player.
        if (input.SpecialPressed && _specialCooldown <= 0f && !ActionLocked && _state != State.Dash)
        {
            SetState(State.Special);
            _specialCooldown = 3f;
        }

        // Guard and meter. Guard is a held action, not a queued one.
        if (_protectBuffer > 0f && input.ProtectHeld && OnGround && !ActionLocked && _state != State.Dash &&
            _state != State.Hurt && _guardBrokenTimer <= 0f)
        {
            _protectBuffer = 0f; SetState(State.Guard); _guardPressTime = 0f;
        }
        if (_state == State.Guard)
        {
            _guardPressTime += dt;
            if (!input.ProtectHeld || !OnGround || _guardMeter <= 0f)
                SetState(Math.Abs(_velocity.X) > 30f ? State.Run : State.Idle);
            else _guardMeter = Math.Max(0f, _guardMeter - 26f * dt);
        }
        // The meter regenerates at 22/s outside guard, but not while guard-broken. The broken
        // timer ticks down after this check.
        if (_state != State.Guard && _guardBrokenTimer <= 0f) _guardMeter = Math.Min(100f, _guardMeter + 22f * dt);
        _guardBrokenTimer = Math.Max(0f, _guardBrokenTimer - dt);

        // While an attack is locked, input still steers the horizontal
        // component at the attack's movement modifier.
        if (ActionLocked && CurrentAttack is not null && _state != State.DashAttack)
            _velocity.X = Physics.MoveToward(_velocity.X, move * RunSpeed * CurrentAttack.MovementModifier, 1800f * dt);

        // Gravity, except while dashing.
        if (_state != State.Dash) _velocity.Y = Math.Min(_velocity.Y + 2050f * dt, MaxFallSpeed);

        _velocity += Liquid.CurrentForce * dt;

        // Move and resolve collisions. The previous position is handed to the
        // scythe hit check as the start of this frame's swept motion.
        var oldPos = _position;
        _enemyBodies.Clear();
        var enemyBodies = _enemyBodies;
        // While the slam is pending, enemy bodies are not solid: the push-out
        // would otherwise lift the player off the enemy and the strike would
        // whiff on empty air.
        if (!_slamImpactPending)
            for (int i = 0; i < world.Enemies.Count; i++)
            {
                var e = world.Enemies[i];
                if (!e.Dead) enemyBodies.Add(e.BodyCollider);
            }
        // Physics works on the body centre, while _position is the feet. The half-height is added
        // and then removed around the call, and the corpse branch above uses the same round-trip.
        var executionPos = _position + new Vector2(0, -BodyHeight / 2);
        Physics.MoveAndCollide(world, ref executionPos, ref _velocity,
            BodyHalfWidth, BodyHeight / 2, dt, out var grounded, enemyBodies);
        OnGround = grounded;
        // Landing restores the single air jump. The double jump branch spends it and requires the
        // coyote window to have run out first.
        if (grounded) _airJumps = 1;
        _position = executionPos + new Vector2(0, BodyHeight / 2);

        if (_slamImpactPending && OnGround)
        {
            _slamImpactPending = false;
            _slamGrace = 0.35f;
            Sfx(world, "player_heavy_slash", _position);
            world.Particles.SpawnBurst(_position, 14, new Color(200, 210, 235),
                60f, 230f, 2f, 4f, 0.2f, 0.45f, 0);
            // Jump the start-up right to the active frame so the strike
            // lands the instant the body reaches the floor, instead of
            // playing the start-up on the empty ground first.
            _stateTime = MathF.Max(_stateTime, (CurrentAttack!.Blades[0].Frame - CurrentAttack.StartFrame) * 0.1f / CurrentAttack.Speed);
        }
        // Falling 240px below the room's bottom edge kills the player.
        if (_position.Y > world.Room.Bottom + 240f)
            Die("fell into the void");

        // Attacks use their local state clock, while idle/run/jump remain
        // simple loops.
        int beforeFrame = AnimationFrame;
        _stateTime += dt;
        // While the slam is still falling, hold the clock just before its
        // first blade frame so the strike waits for the landing.
        if (_state == State.SurpriseAttack && _slamImpactPending)
            _stateTime = MathF.Min(_stateTime,
                (CurrentAttack!.Blades[0].Frame - CurrentAttack.StartFrame) *
                0.1f / CurrentAttack.Speed - 0.001f);
        if (CurrentAttack is not null)
        {
            int frame = AnimationFrame;
            _anim?.SetFrame(frame);
            // Walk every pose passed this step so a frame spike does not skip
            // a blade frame.
            for (int pose = beforeFrame; pose <= frame; pose++)
            {
                if (CurrentAttack.TryBlade(pose, out var blade))
                {
                    // The starting pose already struck on the previous step, so it is skipped. The
                    // exception is when no frame advanced this step, where it is the only pose
                    // there is.
                    if (pose != beforeFrame || pose == frame)
                    {
                        SwingHits.BeginStrike(blade.Strike);
                        if (CurrentAttack.AreaRadius > 0)
                        {
                            // An area attack blasts once per state, because SetState resets
                            // _hitApplied. Later blade frames of the same spin then only begin
                            // strikes on SwingHits.
                            if (!_hitApplied)
                            {
                                _hitApplied = true;
                                world.ApplySpecialBlast(_position + new Vector2(0, -48), CurrentAttack.AreaRadius);
                            }
                        }
                        else world.ApplyScytheHit(CurrentAttack, blade, SwingHits, oldPos);
                    }
                }
            }

            if (_stateTime >= CurrentAttack.Duration)
                SetState(OnGround ? (Math.Abs(_velocity.X) > 30f ? State.Run : State.Idle) : State.Fall);
        }
        if (_state == State.Dash)
        {
            // Decelerate toward a stop rather than cutting to zero: momentum
            // reads, and the dash animation plays out.
            _velocity.X = Physics.MoveToward(_velocity.X, 0f, DashDeceleration * dt);
            if (AnimationFinished) SetState(OnGround
                ? (Math.Abs(_velocity.X) > 30f ? State.Run : State.Idle)
                : State.Fall);
        }
        if (_state == State.Hurt)
        {
            if (_stateTime > 0.4f || AnimationFinished) SetState(State.Idle);
        }
        if (_state == State.SurpriseJump)
        {
            // The flip is a reaction to a just-spent second jump; landing or the
            // animation running out ends it rather than holding it past contact.
            if (AnimationFinished || _velocity.Y > 60f || OnGround)
                SetState(OnGround ? (Math.Abs(_velocity.X) > 30f ? State.Run : State.Idle) : State.Fall);
        }
        if (_state == State.Jump)
        {
            // Let a rising jump play out when the apex is slow; release early if
            // it has already started falling (otherwise it lingers into a Fall).
            if (_velocity.Y > 60f || AnimationFinished) SetState(State.Fall);
        }
        if (_state == State.Run && Math.Abs(_velocity.X) < 25f) SetState(State.Idle);
        if (_state is State.Idle or State.IdleBreak)
            if (Math.Abs(_velocity.X) > 30f) SetState(State.Run);

        // Idle -> idle break after a few seconds standing still.
        if (_state == State.Idle && Math.Abs(_velocity.X) < 25f)
        {
            _idleTime += dt;
            // Only calm Idle accumulates the idle timer. SetState clears it on every transition.
            if (_idleTime > 4f) SetState(State.IdleBreak);
        }
        if (_state == State.Fall && OnGround) SetState(Math.Abs(_velocity.X) > 30f ? State.Run : State.Idle);

        if (CurrentAttack is null) _anim?.Update(dt);
    }

    /// <summary>
    /// Without a sprite, a one-shot animation counts as finished after 0.4s of state time.
    /// </summary>
    private bool AnimationFinished => _anim is null ? _stateTime >= 0.4f : !_anim.IsAnimating;

    public void Heal(float amount)
    {
        if (IsDead) return;
        Hp = Math.Min(MaxHp, Hp + amount);
    }

    public bool TryReceiveAttack(CombatShape shape, Vector2 source, Vector2 knockback)
    {
        if (IsDead || shape.IsEmpty) return false;
        var req = DamageRequest.Contact(12f * ContactDamageScale, knockback, source, Hurtbox.Center.ToVector2());
        // A guard only counts if the shape touches the guard box and the source lies in the facing
        // arc. Otherwise the hurtbox alone decides.
        bool guard = IsGuarding && shape.Intersects(GuardRegion) && PlayerDamageResolver.InArc(req, Facing);
        if (!guard && !shape.Intersects(Hurtbox)) return false;
        req.GuardContact = guard;
        var region = guard ? GuardRegion : Hurtbox;
        // The overlap's own centre, clamped into the struck region: the
        // attack's measured geometry, and a centroid that stays on the part
        // of the body present in the hit so it never reads as detached.
        req.ContactPosition = new Vector2(
            Math.Clamp(shape.Center.X, region.Left, region.Right),
            Math.Clamp(shape.Center.Y, region.Top, region.Bottom));
        TakeHit(req);
        return true;
    }

    public void TakeContactDamage(Vector2 knockback)
    {
        // With no source given, the hit is treated as coming from 40px behind the facing side, at
        // mid-body.
        TakeContactDamage(knockback, _position + new Vector2(-Facing * 40f, -BodyHeight / 2));
    }
    public void TakeContactDamage(Vector2 knockback, Vector2 source)
    {
        TakeHit(DamageRequest.Contact(12f * ContactDamageScale, knockback, source, _position + new Vector2(0, -BodyHeight / 2)));
    }

    public PlayerHitResult TakeHit(DamageRequest req)
    {
        if (IsDead) return new PlayerHitResult { Outcome = PlayerHitOutcome.Immune, MeterAfter = _guardMeter };
        // The downward slam is immune to hits for its whole duration.
        if (_state == State.SurpriseAttack)
            return new PlayerHitResult { Outcome = PlayerHitOutcome.Immune, MeterAfter = _guardMeter };
        // Just-landed slam: nothing may hit yet (see _slamGrace). Checked before
        // the resolver so an enemy does not keep paying its attack cooldown on
        // hits that were never going to land.
        if (_slamGrace > 0f)
        {
            var slammed = new PlayerHitResult { Outcome = PlayerHitOutcome.Immune, Knockback = req.Knockback, MeterAfter = _guardMeter };
            _velocity = req.Knockback;
            HitResolved?.Invoke(slammed, req);
            return slammed;
        }
        var guard = new PlayerGuardSnapshot
        {
            Guarding = IsGuarding,
            Meter = _guardMeter,
            Facing = Facing,
            PressTime = Math.Max(0, _guardPressTime - req.TimeBeforeStepEnd)
        };
        var result = PlayerDamageResolver.Resolve(req, guard, IsInvulnerable);
        LastHitOutcome = result.Outcome;
        _guardMeter = result.MeterAfter;

        if (result.DamageDealt > 0)
        {
            // Pickup-gained buffs soak damage first.
            float taken = result.DamageDealt;
            result.DamageDealt = Buffs.Absorb(taken, true, out bool shielded);
            if (result.DamageDealt < taken) PickupProtectionTriggered?.Invoke(shielded, taken - result.DamageDealt);
            Hp -= result.DamageDealt;
            // Any damaging hit grants 1.1s of invulnerability. A block still takes damage but does
            // not enter Hurt.
            _invulnTimer = 1.1f;
            IsInvulnerable = true;
            _velocity = result.Knockback;
            if (result.Outcome != PlayerHitOutcome.Blocked) SetState(State.Hurt);
            if (Hp <= 0f) { Hp = 0f; Die(DeathCauseFor(req.Category)); }
        }
        else if (result.Outcome == PlayerHitOutcome.Blocked)
        {
            // A zero-damage block adds the knockback to the current velocity rather than replacing
            // it.
            _velocity += result.Knockback;
        }

        if (result.GuardBroken) _guardBrokenTimer = 0.9f;
        HitResolved?.Invoke(result, req);
        return result;
    }

    private static string DeathCauseFor(DamageCategory c) => c switch
    {
        DamageCategory.Projectile => "struck down",
        DamageCategory.Structure => "crushed",
        _ => "slain"
    };

    private void Die(string cause)
    {
        if (IsDead) return;
        DeathCause = cause;
        Buffs.Clear();
        _stateTime = 0f;
        CurrentAttack = null;
        SwingHits.Clear();
        _slamImpactPending = false;
        _state = State.Death;
        PlayTag("Death");
    }

    public void Respawn(GameWorld world)
    {
        _position = world.SpawnPoint;
        _velocity = Vector2.Zero;
        Effects.Clear();
        Buffs.Clear();
        Liquid = LiquidEnvironment.None;
        AttackPickupScale = 1f;
        // Run-scoped vitals and pickup bonuses reset on respawn.
        MaxHp = 100f;
        Hp = MaxHp;
        Essence = 0;
        BaseDamage = 1f;
        StructureDamageMultiplier = 1f;
        DashCooldownScale = 1f;
        ContactDamageScale = 1f;
        _guardMeter = 100f;
        _guardBrokenTimer = 0f;
        _guardPressTime = 0f;
        _attackBuffer = _jumpBuffer = _coyote = _dashBuffer = _protectBuffer = 0f;
        LastHitOutcome = null;
        DeathCause = "";
        // Setting the flag false then true leaves it true. The 1.5s timer clears it later in
        // Update.
        IsInvulnerable = false;
        _invulnTimer = 1.5f;
        IsInvulnerable = true;
        _slamImpactPending = false;
        _slamGrace = 0f;
        SetState(State.Idle);
    }

    public void RestorePose(Vector2 position, int facing)
    {
        Teleport(position);
        Facing = facing < 0 ? -1 : 1;
    }

    public void RestoreVitals(float hp, float maxHp)
    {
        // MaxHp is floored at 1, and HP is clamped into [0, MaxHp], so restored data cannot give
        // negative or over-full health.
        MaxHp = Math.Max(1f, maxHp);
        Hp = Math.Clamp(hp, 0f, MaxHp);
    }

    public void Teleport(Vector2 pos)
    {
        _position = pos;
        _attackBuffer = _jumpBuffer = _coyote = _dashBuffer = _protectBuffer = 0f;
        OnGround = false;
        _velocity = Vector2.Zero;
        _slamImpactPending = false;
        SetState(State.Idle);
    }

    // Frame-to-world placement shared by Draw and the layer guides, so the
    // rect a spritesheet tool shows can match the in-game outline. `trim`
    // shortens the source rect by the baked content bounds, with the anchor
    // moved so the draw target is unchanged (see Draw); null leaves the
    // quad as-is. `feet` is the animation's footline in world pixels:
    // placing it at FrameAnchor.Y draws the quad centred on FrameAnchor -
    // the fixed baseline that keeps the silhouette consistent instead of
    // lining up each pose's feet.
    public static (Rectangle Source, Vector2 Origin, Vector2 Draw) ComputeDraw(
        Rectangle frameBounds, Rectangle? trim, int facing, Vector2 feet, float scale)
    {
        var source = trim.HasValue
            ? new Rectangle(frameBounds.X + trim.Value.X, frameBounds.Y + trim.Value.Y, trim.Value.Width, trim.Value.Height)
            : frameBounds;
        var origin = trim.HasValue
            ? FrameAnchor - new Vector2(trim.Value.X, trim.Value.Y)
            : FrameAnchor;
        var draw = feet;
        if (facing < 0)
            // Mirror about the centre line rather than just negating the scale:
            // the content bounds are not centred in the quad, so a plain mirror
            // would swap the gap on either side of the body and the limbs would
            // poke past where the collider says the body is. The anchor's x
            // lands exactly on the target either way (2*origin.X - trim.Width).
            draw.X += (2f * origin.X - source.Width) * scale;
        return (source, origin, draw);
    }

    public void Draw(SpriteBatch sb)
    {
        if (_anim == null) return;
        var frame = _anim.CurrentFrame;
        if (frame.TextureRegion == null) return;

        var tint = EffectTint();
        // The sprite flashes red for half of each 1/18s phase while invulnerable.
        if (IsInvulnerable && !IsDead && ((int)(_time * 18) % 2 == 0)) tint = new Color(255, 90, 90, 170);
        var fx = Facing < 0 ? SpriteEffects.FlipHorizontally : SpriteEffects.None;
        var frameBounds = frame.TextureRegion.Bounds;
        var pose = ComputeDraw(frameBounds, _trims.TryGetValue(frameBounds, out var trim) ? trim : null,
            Facing, _position + new Vector2(0, DrawFootOffset), DrawScale);
        sb.Draw(frame.TextureRegion.Texture, pose.Draw, pose.Source, tint, 0f,
            pose.Origin, new Vector2(DrawScale, DrawScale), fx, 0f);
    }

    private static Color EffectColor(StatusEffect e) => e switch
    {
        StatusEffect.Burn => new Color(255, 150, 60),
        StatusEffect.Poison => new Color(140, 235, 90),
        StatusEffect.Frozen => new Color(170, 220, 255),
        StatusEffect.Shock => new Color(255, 240, 120),
        StatusEffect.Surge => new Color(255, 235, 120),
        StatusEffect.Blessed => new Color(255, 225, 130),
        _ => new Color(160, 90, 220)
    };

    private Color EffectTint()
    {
        if (Effects.Has(StatusEffect.Burn)) return new Color(255, 175, 120);
        if (Effects.Has(StatusEffect.Frozen)) return new Color(165, 210, 255);
        if (Effects.Has(StatusEffect.Poison)) return new Color(160, 255, 140);
        if (Effects.Has(StatusEffect.Surge) || Effects.Has(StatusEffect.Blessed)) return new Color(255, 240, 170);
        if (Effects.Has(StatusEffect.Corrupt)) return new Color(190, 140, 235);
        return Color.White;
    }
}
