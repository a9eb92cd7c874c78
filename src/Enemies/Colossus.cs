/*
 * Runs a boss with five health pools (head, torso, two arms, core). Each hit lands on a part
 * chosen by weighted random pick. Breaking a part spawns sludge enemies and rewards, while
 * breaking the core kills the boss. Update drives a timer-based state machine: Idle drifts toward
 * the player and, when its timer expires, chooses a blink, swipe, lunge or slam; each windup
 * counts down into an active state, and active states return to Idle through EndAction.
 * AttackRegion, HurtRegion, Draw and GlowIntensity all read the shared _action, _facing and
 * _phase2 fields, so hit boxes and visuals follow the same state. Phase 2 is entered once, when
 * summed remaining part health drops below 45%.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Melreren.Audio;
using Melreren.Combat;
using Melreren.Core;
using Melreren.Liquids;
using Melreren.Particles;
using Melreren.Roguelike;
using Melreren.Structures;
using Melreren.World;
using Melreren.World.Gen;

namespace Melreren.Enemies;

/// <summary>
/// Stone/ash colossus: destructible torso, head, two arms, and a glowing core hidden behind the
/// breakable parts. Breaking the core ends the fight; other parts only "break" into sludge
/// enemies. Two phases: below 45% of its overall health it drifts faster, rests less and lunges harder.
/// </summary>
public class Colossus : IEnemy
{
    /// <summary>
    /// Set by the first TryReceiveAttack that lands during an attack, so each action hits the
    /// player at most once; cleared by EndAction and by the fall-out reset.
    /// </summary>
    private bool _attackConnected;

    /// <summary>
    /// Every state except Idle runs on the _actionT countdown and leads either to another state or
    /// back to Idle through EndAction; Blink leads straight into SlamWindup.
    /// </summary>
    private enum ActionState
    {
        Idle,
        SlamWindup,
        SlamImpact,
        SwipeWindup,
        SwipeActive,
        LungeWindup,
        LungeActive,
        Blink
    }

    /// <summary>
    /// Values double as indexes into _parts, so their order fixes the layout of CapturePartHealth's
    /// array; legs have no entry and cannot be broken.
    /// </summary>
    private enum PartId
    {
        Head,
        Torso,
        ArmLeft,
        ArmRight,
        Core
    }

    private struct Part
    {
        public float Hp;
        public float MaxHp;
        public bool Active;
    }

    public Vector2 Position => _position;
    public float Radius => 90f;
    public bool OnGround { get; private set; }
    public bool Dead { get; private set; }
    public StatusEffects Effects { get; } = new();
    public int EssenceValue => 16;

    /// <summary>Head, torso, both arms, legs and core.</summary>
    public int HurtRegionCount => 6;
    /// <summary>
    /// One-element buffer refilled each frame with the player's collider and handed to
    /// MoveAndCollide, reused instead of allocating a new array per frame.
    /// </summary>
    private readonly Rectangle[] _playerBody = new Rectangle[1];

    private readonly Part[] _parts = new Part[5];
    private readonly GameWorld _world;
    private readonly Random _rng = new();

    private Vector2 _position;
    private Vector2 _velocity;

    private ActionState _action = ActionState.Idle;
    /// <summary>
    /// Countdown for the current non-idle state; each transition sets it to the next state's
    /// duration.
    /// </summary>
    private float _actionT;
    /// <summary>
    /// Delay before the first attack; later idle delays come from EndAction.
    /// </summary>
    private float _idleT = 1.4f;
    private float _animT;
    /// <summary>
    /// -1 faces left. Facing is only updated while Idle, so a windup keeps the direction it started
    /// with.
    /// </summary>
    private int _facing = -1;
    /// <summary>
    /// Makes SlamImpact's damage, shake and hit check run only on the first frame of the impact
    /// state.
    /// </summary>
    private bool _slamHitDone;
    /// <summary>
    /// Fed the player's position every frame in Update; Idle asks it whether the player is stalling
    /// before choosing a blink.
    /// </summary>
    private readonly BossHelpers.Stillness _still = new();

    private bool _phase2;

    /// <summary>
    /// Dot offsets relative to the drawn base position, each paired by index with a color in the
    /// matching array.
    /// </summary>
    private readonly Vector2[] _headParts;
    private readonly Color[] _headColors;
    private readonly Vector2[] _torsoParts;
    private readonly Color[] _torsoColors;
    private readonly Vector2[] _armLParts;
    private readonly Color[] _armLColors;
    private readonly Vector2[] _armRParts;
    private readonly Color[] _armRColors;
    private readonly Vector2[] _legParts;
    private readonly Color[] _legColors;

    public float Scale { get; }

    /// <summary>
    /// Part health scales with scale (at 1 the total is 90+150+70+70+170 = 550), while the dot
    /// offsets and hit rectangles do not.
    /// </summary>
    public Colossus(Vector2 position, float scale, GameWorld world)
    {
        _position = position;
        _world = world;
        Scale = scale;
        float s = scale;
        SetPart(PartId.Head, 90f * s);
        SetPart(PartId.Torso, 150f * s);
        SetPart(PartId.ArmLeft, 70f * s);
        SetPart(PartId.ArmRight, 70f * s);
        SetPart(PartId.Core, 170f * s);

        // Silhouette dots: stone grey with a little flecking so it reads metallic.
        (_headParts, _headColors) = Make(14, new Vector2(-28, -95), 56f, 40f, new Color(112, 118, 138));
        (_torsoParts, _torsoColors) = Make(26, new Vector2(-45, -58), 90f, 72f, new Color(125, 130, 148));
        (_armLParts, _armLColors) = Make(9, new Vector2(-72, -56), 24f, 62f, new Color(118, 124, 142));
        (_armRParts, _armRColors) = Make(9, new Vector2(48, -56), 24f, 62f, new Color(118, 124, 142));
        (_legParts, _legColors) = Make(14, new Vector2(-30, 14), 60f, 80f, new Color(105, 110, 128));
    }

    /// <summary>
    /// Scatters count dots uniformly in the w-by-h box starting at origin. Each dot gets the base
    /// color shifted by one random amount from -18 to 18 on all three channels, clamped to 0-255;
    /// e.g. base (112,118,138) with tweak -18 gives (94,100,120).
    /// </summary>
    private (Vector2[] pos, Color[] col) Make(int count, Vector2 origin, float w, float h, Color baseColor)
    {
        var pos = new Vector2[count];
        var col = new Color[count];
        for (int i = 0; i < count; i++)
        {
            pos[i] = origin + new Vector2((float)_rng.NextDouble() * w, (float)_rng.NextDouble() * h);
            int tweak = _rng.Next(-18, 19);
            col[i] = new Color(
                Math.Clamp(baseColor.R + tweak, 0, 255),
                Math.Clamp(baseColor.G + tweak, 0, 255),
                Math.Clamp(baseColor.B + tweak, 0, 255));
        }
        return (pos, col);
    }

    /// <summary>
    /// Parts start full and active; TakeDamage may later drive Hp below zero.
    /// </summary>
    private void SetPart(PartId id, float hp) =>
        _parts[(int)id] = new Part { Hp = hp, MaxHp = hp, Active = true };

    /// <summary>
    /// A 140 by 190 box centered on X, spanning 95 above to 95 below the position; not moved by the
    /// breathing bob.
    /// </summary>
    public Rectangle Hitbox => new(
        (int)(_position.X - 70f), (int)(_position.Y - 95f),
        140, 190);

    public Microsoft.Xna.Framework.Rectangle BodyCollider => Physics.ToRect(_position, 60f, 92f);

    /// <summary>
    /// Hurt rect of one part, moved along with the body's breathing bob and slam offset.
    /// Empty once that part has broken; the legs never break.
    /// </summary>
    public Melreren.Core.CombatShape HurtRegion(int index)
    {
        // Region indexes differ from PartId: 4 is the legs, which have no health and are always
        // present, and 5 reads _parts[4], the core.
        Rectangle r = index switch
        {
            0 => _parts[0].Active ? new Rectangle(-28, -95, 66, 50) : Rectangle.Empty,   // head
            1 => _parts[1].Active ? new Rectangle(-45, -58, 100, 82) : Rectangle.Empty,  // torso
            2 => _parts[2].Active ? new Rectangle(-72, -56, 34, 72) : Rectangle.Empty,    // arm L
            3 => _parts[3].Active ? new Rectangle(48, -56, 34, 72) : Rectangle.Empty,   // arm R
            4 => new Rectangle(-30, 14, 70, 90),                                                // legs
            5 => _parts[4].Active ? new Rectangle(-12, -32, 30, 30) : Rectangle.Empty,   // core
            _ => Rectangle.Empty
        };
        // Broken parts return a default shape, so callers get nothing to hit there.
        if (r.IsEmpty) return default;
        // The Y offset matches Draw's basePos: a ±3 sine bob, raised 34 during slam windup and
        // dropped 10 on impact, truncated to whole pixels.
        r.Offset((int)_position.X, (int)(_position.Y + MathF.Sin(_animT * 2.2f) * 3f
            + (_action == ActionState.SlamWindup ? -34f : _action == ActionState.SlamImpact ? 10f : 0f)));
        return new Melreren.Core.CombatShape(r);
    }

    /// <summary>
    /// Swipe and lunge boxes mirror around the position by _facing; the swipe spans X+20..X+150
    /// facing right and X-150..X-20 facing left. The slam box is 350 wide, centered, and reaches
    /// below the feet.
    /// </summary>
    public Melreren.Core.CombatShape AttackRegion => _action switch
    {
        ActionState.SwipeActive => new Melreren.Core.CombatShape(new Rectangle(
            (int)(_position.X + (_facing > 0 ? 20f : -150f)), (int)_position.Y + 55, 130, 40)),
        ActionState.LungeActive => new Melreren.Core.CombatShape(new Rectangle(
            (int)(_position.X + (_facing > 0 ? 15f : -65f)), (int)_position.Y - 65, 50, 125)),
        ActionState.SlamImpact => new Melreren.Core.CombatShape(new Rectangle(
            (int)_position.X - 175, (int)_position.Y + 55, 350, 55)),
        _ => default
    };

    /// <summary>
    /// The hit lands on a weighted-random part rather than on the region struck. Hp may go
    /// negative, and the p.Active check means a part breaks only on the hit that first takes it to
    /// zero.
    /// </summary>
    public void TakeDamage(float amount, Vector2 knockback, ParticleManager pm)
    {
        if (Dead) return;
        int pick = PickPart();
        var p = _parts[pick];
        p.Hp -= amount;
        _parts[pick] = p;
        // Only a quarter of the knockback reaches the body.
        _velocity += knockback * 0.25f;
        pm.SpawnBurst(PartCenter((PartId)pick), 8, PartColor((PartId)pick), 60f, 280f, 2f, 5f, 0.25f, 0.6f);
        if (p.Hp <= 0f && p.Active)
        {
            p.Active = false;
            _parts[pick] = p;
            BreakPart((PartId)pick);
        }
    }

    public void ApplyLiquidForce(Vector2 force, float dt)
    {
        _velocity += force * dt;
    }

    /// <summary>
    /// Liquid currents push this body at a quarter strength for every liquid kind.
    /// </summary>
    public float LiquidCurrentScale(LiquidKind kind) => 0.25f;

    /// <summary>Current hp of every part (including inactive parts, whose hp is already 0 / below 0).</summary>
    public float[] CapturePartHealth()
    {
        // Five entries in PartId order, not in HurtRegion order.
        var hp = new float[_parts.Length];
        for (int i = 0; i < _parts.Length; i++) hp[i] = _parts[i].Hp;
        return hp;
    }

    /// <summary>Restores a per-part hp value captured by <see cref="CapturePartHealth"/>. Parts that
    /// were already broken must be restored broken (<c>Hp &lt;= 0</c> with <c>Active = false</c>):
    /// a destroyed body must come back destroyed, or leaving the room would resurrect it with full
    /// health. A no-op on null or a mismatched-length array, which a caller treats as "no data".</summary>
    public void RestorePartHealth(float[] parts)
    {
        if (parts == null || parts.Length != _parts.Length) return;
        for (int i = 0; i < _parts.Length; i++)
        {
            var p = _parts[i];
            // Clamping means a saved -12 restores as 0 and counts as broken; anything above zero
            // restores active.
            float hp = Math.Clamp(parts[i], 0f, p.MaxHp);
            p.Hp = hp;
            p.Active = hp > 0f;
            _parts[i] = p;
        }
        // Setting Dead directly skips Die, so a restored dead colossus plays no bursts, sound or
        // camera effects. Restored broken parts likewise spawn no sludge or rewards.
        if (!_parts[(int)PartId.Core].Active) Dead = true;
    }

    /// <summary>
    /// Weights are head 2, torso 1 and each arm 1.5. The core weighs 0.2 while the torso stands and
    /// 4 once the torso is broken; broken parts weigh 0. With everything intact the total is 6.2,
    /// and a roll of 2.5 passes head (0.5 left) and lands on torso (-0.5). After the torso breaks,
    /// with head and arms intact, the core gets 4 of 9.
    /// </summary>
    private int PickPart()
    {
        float[] w = new float[5];
        w[(int)PartId.Head] = _parts[(int)PartId.Head].Active ? 2f : 0f;
        w[(int)PartId.Torso] = _parts[(int)PartId.Torso].Active ? 1f : 0f;
        w[(int)PartId.ArmLeft] = _parts[(int)PartId.ArmLeft].Active ? 1.5f : 0f;
        w[(int)PartId.ArmRight] = _parts[(int)PartId.ArmRight].Active ? 1.5f : 0f;
        bool exposed = !_parts[(int)PartId.Torso].Active;
        w[(int)PartId.Core] = _parts[(int)PartId.Core].Active ? (exposed ? 4f : 0.2f) : 0f;
        float total = 0f;
        foreach (var v in w) total += v;
        // With nothing left to weigh, the core is returned.
        if (total <= 0f) return (int)PartId.Core;
        float roll = (float)_rng.NextDouble() * total;
        for (int i = 0; i < w.Length; i++)
        {
            roll -= w[i];
            if (roll <= 0f) return i;
        }
        return (int)PartId.Core;
    }

    /// <summary>
    /// Head and arms each spawn one Small sludge near their center, the torso spawns two, and each
    /// of these also drops four essence wisps. The core instead calls Die and returns before the
    /// reward spawn.
    /// </summary>
    private void BreakPart(PartId id)
    {
        Vector2 center = PartCenter(id);
        _world.Particles.SpawnBurst(center, 40, PartColor(id), 100f, 480f, 3f, 7f, 0.5f, 1.2f, 1);
        _world.Audio?.PlaySfxAt("enemy_part_break", center);
        _world.Camera.AddTrauma(0.55f);

        switch (id)
        {
            case PartId.Head:
                _world.Enemies.Add(new SludgeEnemy(center + new Vector2(0, 40f), SludgeEnemy.SizeClass.Small));
                break;
            case PartId.ArmLeft:
            case PartId.ArmRight:
                _world.Enemies.Add(new SludgeEnemy(center + new Vector2(0, 30f), SludgeEnemy.SizeClass.Small));
                break;
            case PartId.Torso:
                _world.Enemies.Add(new SludgeEnemy(center + new Vector2(-40f, 50f), SludgeEnemy.SizeClass.Small));
                _world.Enemies.Add(new SludgeEnemy(center + new Vector2(40f, 50f), SludgeEnemy.SizeClass.Small));
                break;
            case PartId.Core:
                Die();
                return;
        }
        _world.SpawnReward(PickupType.EssenceWisp, center, 4,
            RewardZoneKind.PostCombatReward, MaterialFragmentKind.Spirit);
    }

    /// <summary>
    /// Besides effects, only sets Dead; Update and Draw stop on Dead, and TakeDamage ignores
    /// further hits.
    /// </summary>
    private void Die()
    {
        Dead = true;
        Vector2 o = _position + new Vector2(0, -30f);
        _world.Particles.SpawnBurst(o, 90, new Color(255, 200, 110), 140f, 640f, 3f, 8f, 0.5f, 1.4f, 1);
        _world.Particles.SpawnBurst(o, 50, new Color(150, 155, 175), 80f, 420f, 3f, 7f, 0.6f, 1.5f, 1);
        _world.Audio?.PlaySfxAt("structure_collapse", o, 1.2f);
        _world.Camera.AddTrauma(1f);
        _world.Camera.TriggerSlowMo();
    }

    /// <summary>
    /// The core uses the default arm, 20 above the position, matching where Draw puts the core and
    /// where GlowPosition sits.
    /// </summary>
    private Vector2 PartCenter(PartId id) => id switch
    {
        PartId.Head => _position + new Vector2(0, -75f),
        PartId.Torso => _position + new Vector2(0, -22f),
        PartId.ArmLeft => _position + new Vector2(-60f, -25f),
        PartId.ArmRight => _position + new Vector2(60f, -25f),
        _ => _position + new Vector2(0, -20f),
    };

    private static Color PartColor(PartId id) =>
        id == PartId.Core ? new Color(255, 200, 110) : new Color(140, 145, 160);

    public void Update(float dt, GameWorld world)
    {
        if (Dead) return;
        // Status effects tick first, and their damage goes through TakeDamage like a hit, so a
        // damage-over-time tick can break parts or kill; hence the second Dead check.
        float dot = Effects.Update(dt, eff => world.Particles.SpawnBurst(
            _position + new Vector2(0, -40f), 4, EffectColor(eff), 40f, 180f, 2f, 5f, 0.25f, 0.5f));
        if (dot > 0f) TakeDamage(dot, Vector2.Zero, world.Particles);
        if (Dead) return;
        _animT += dt;

        float dx = world.Player.Position.X - _position.X;
        // The 4-pixel dead zone keeps facing from flipping while the player stands almost exactly
        // above.
        if (_action == ActionState.Idle && MathF.Abs(dx) > 4f)
            _facing = Math.Sign(dx);

        _still.Update(dt, world.Player.Position);

        switch (_action)
        {
            case ActionState.Idle:
            {
                // Idle drifts toward the player until inside the wanted gap. When the idle
                // timer runs out it blinks past a player who has stood still too long, and
                // otherwise swipes up close, lunges from far away, or slams.
                float gap = MathF.Abs(dx);
                // Phase 2 closes to 150 instead of 210 and drifts at 135 instead of 95, eased
                // toward that speed at 620 per second squared.
                float wantedGap = _phase2 ? 150f : 210f;
                float driftSpeed = _phase2 ? 135f : 95f;
                float drift = gap > wantedGap ? _facing * driftSpeed : 0f;
                _velocity.X = Physics.MoveToward(_velocity.X, drift, 620f * dt);
                // The idle timer only counts down here; it is refilled by EndAction and by the
                // fall-out reset.
                _idleT -= dt;
                if (_idleT <= 0f)
                {
                    // Blink takes priority when the player is alive and stalling; otherwise the
                    // choice goes by horizontal gap. Under 240 it is a coin flip between swipe and
                    // slam, and 240 to 360 always slams. Beyond 360 it lunges 40% of the time (60%
                    // in phase 2) and otherwise slams.
                    if (!world.Player.IsDead && _still.IsStalling(2.5f))
                    {
                        _still.Reset();
                        _action = ActionState.Blink;
                        _actionT = 0.16f;
                        world.Audio?.PlaySfxAt("enemy_charge", _position);
                    }
                    else if (gap < 240f && _rng.NextDouble() < 0.5)
                    {
                        _action = ActionState.SwipeWindup;
                        _actionT = 0.4f;
                    }
                    else if (gap > 360f && _rng.NextDouble() < (_phase2 ? 0.6f : 0.4f))
                    {
                        _action = ActionState.LungeWindup;
                        _actionT = 0.35f;
                        world.Audio?.PlaySfxAt("enemy_charge", _position);
                    }
                    else
                    {
                        _action = ActionState.SlamWindup;
                        _actionT = 0.55f;
                        world.Audio?.PlaySfxAt("enemy_charge", _position);
                    }
                }
                break;
            }
            case ActionState.SlamWindup:
                _velocity.X = Physics.MoveToward(_velocity.X, 0, 1200f * dt);
                _actionT -= dt;
                if (_actionT <= 0f)
                {
                    _action = ActionState.SlamImpact;
                    _actionT = 0.3f;
                    // Cleared here so the coming impact state runs SlamImpact exactly once.
                    _slamHitDone = false;
                }
                break;
            case ActionState.SlamImpact:
                if (!_slamHitDone)
                {
                    _slamHitDone = true;
                    SlamImpact(world);
                }
                _actionT -= dt;
                if (_actionT <= 0f) EndAction();
                break;
            case ActionState.SwipeWindup:
                _velocity.X = Physics.MoveToward(_velocity.X, 0, 1200f * dt);
                _actionT -= dt;
                if (_actionT <= 0f)
                {
                    _action = ActionState.SwipeActive;
                    _actionT = 0.3f;
                }
                break;
            case ActionState.SwipeActive:
            {
                // The player check repeats every frame until it lands. Structures in the box,
                // except ones it stands on, take damage on every frame of the 0.3 second window,
                // not once.
                var swipe = AttackRegion.Bounds;
                if (!_attackConnected)
                    _attackConnected = world.Player.TryReceiveAttack(AttackRegion, _position, new Vector2(_facing * 480f, -380f));
                foreach (var s in world.Structures)
                {
                    if (s.Bounds.Intersects(swipe) && !IsFooting(s))
                        world.DamageStructure(s, new Vector2((float)swipe.Center.X, (float)swipe.Center.Y), 50f, 35f);
                }
                _actionT -= dt;
                if (_actionT <= 0f) EndAction();
                break;
            }
            case ActionState.LungeWindup:
                _velocity.X = Physics.MoveToward(_velocity.X, 0, 1400f * dt);
                _actionT -= dt;
                if (_actionT <= 0f)
                {
                    _action = ActionState.LungeActive;
                    _actionT = 0.38f;
                    // Launch speed is set once at the start of the lunge: 640, or 760 in phase 2,
                    // in the facing direction. MoveAndCollide then carries the body.
                    _velocity.X = _facing * (_phase2 ? 760f : 640f);
                }
                break;
            case ActionState.LungeActive:
            {
                // Structures are tested against the whole body box (same as Hitbox), while the
                // player is tested against the narrower AttackRegion.
                var body = new Rectangle((int)(_position.X - 70f), (int)(_position.Y - 95f), 140, 190);
                if (!_attackConnected)
                    _attackConnected = world.Player.TryReceiveAttack(AttackRegion, _position, new Vector2(_facing * 620f, -420f));
                foreach (var s in world.Structures)
                {
                    if (s.Bounds.Intersects(body) && !IsFooting(s))
                        world.DamageStructure(s, _position + new Vector2(0, 60f), 55f, 30f);
                }
                world.Particles.SpawnBurst(_position + new Vector2(-_facing * 40f, -20f), 2,
                    new Color(170, 175, 190), 30f, 120f, 2f, 4f, 0.2f, 0.4f);
                _actionT -= dt;
                if (_actionT <= 0f)
                {
                    // This deceleration runs for one frame only; Idle's MoveToward keeps slowing
                    // the body afterwards.
                    _velocity.X = Physics.MoveToward(_velocity.X, 0, 900f * dt);
                    EndAction();
                }
                break;
            }
            case ActionState.Blink:
            {
                _actionT -= dt;
                if (_actionT <= 0f)
                {
                    world.Particles.SpawnBurst(_position + new Vector2(0, -30f), 16,
                        new Color(255, 200, 120), 60f, 260f, 2f, 5f, 0.3f, 0.6f);
                    // Lands 95 pixels from the player on the side it was already on: at X 100 with
                    // the player at 500, side is -1 and it appears at X 405. Y takes the smaller,
                    // higher value of its own and the player's.
                    Vector2 behind = world.Player.Position;
                    float side = _position.X <= behind.X ? -1f : 1f;
                    _position = new Vector2(behind.X + side * 95f, Math.Min(_position.Y, behind.Y));
                    _velocity = Vector2.Zero;
                    world.Particles.SpawnBurst(_position + new Vector2(0, -30f), 16,
                        new Color(255, 200, 120), 60f, 260f, 2f, 5f, 0.3f, 0.6f);
                    // A blink always ends in a slam, with a 0.45 windup instead of the idle slam's
                    // 0.55.
                    _action = ActionState.SlamWindup;
                    _actionT = 0.45f;
                }
                break;
            }
        }

        // Checked after the action, so damage taken this frame can switch phases; _phase2 is never
        // cleared. At scale 1 the threshold is summed remaining health under 247.5 of 550.
        if (!_phase2 && TotalHpFraction() < 0.45f)
            EnterPhase2(world);

        // Gravity of 2050 per second squared, capped at a fall speed of 1600.
        _velocity.Y = Math.Min(_velocity.Y + 2050f * dt, 1600f);
        var pos = _position;
        _playerBody[0] = world.Player.ColliderWorld;
        Physics.MoveAndCollide(world, ref pos, ref _velocity, 60f, 92f, dt, out bool ground, _playerBody);
        Physics.SeparateFromSolid(world, ref pos, 60f, 92f, world.Player.ColliderWorld);
        _position = pos;
        OnGround = ground;
        // Falling 300 below the room's bottom moves it to a BossHelpers spot and puts it back in
        // Idle with attack state cleared; parts and phase are kept.
        if (_position.Y > world.Room.Bottom + 300f)
        {
            _position = BossHelpers.ReemergeSpot(world, _rng);
            _velocity = Vector2.Zero;
            _attackConnected = false;
            _action = ActionState.Idle;
            _idleT = 1.2f;
            world.Particles.SpawnBurst(_position + new Vector2(0, -30f), 24,
                new Color(255, 200, 120), 80f, 320f, 2f, 6f, 0.3f, 0.7f);
        }
    }

    /// <summary>
    /// The next idle delay is 0.7 to 1.6 seconds, or 0.45 to 1.35 in phase 2.
    /// </summary>
    private void EndAction()
    {
        _attackConnected = false;
        _action = ActionState.Idle;
        _idleT = (_phase2 ? 0.45f : 0.7f) + (float)_rng.NextDouble() * 0.9f;
    }

    /// <summary>
    /// Negative part Hp counts as zero, so overkill on one part does not lower the fraction
    /// further; returns 0 when there is no max.
    /// </summary>
    private float TotalHpFraction()
    {
        float hp = 0f, max = 0f;
        for (int i = 0; i < _parts.Length; i++)
        {
            hp += Math.Max(0f, _parts[i].Hp);
            max += _parts[i].MaxHp;
        }
        return max <= 0f ? 0f : hp / max;
    }

    /// <summary>
    /// Called from Update only while _phase2 is false. Besides effects it only sets the flag, which
    /// Update, EndAction, Draw and GlowIntensity read.
    /// </summary>
    private void EnterPhase2(GameWorld world)
    {
        _phase2 = true;
        world.Audio?.PlaySfxAt("structure_collapse", _position, 1.1f);
        world.Camera.AddTrauma(0.7f);
        world.Camera.TriggerSlowMo();
        world.Particles.SpawnBurst(_position + new Vector2(0, -30f), 40,
            new Color(255, 90, 60), 120f, 480f, 3f, 7f, 0.4f, 1f, 1);
    }

    /// <summary>
    /// A structure under the colossus's feet while it stands on the ground is treated as
    /// terrain and left alone by its own attacks.
    /// </summary>
    private bool IsFooting(ParticleStructure s)
    {
        // While airborne nothing counts as footing, so its attacks can damage anything they touch.
        if (!OnGround) return false;
        // A 108 by 36 strip from 82 to 118 below the position. A structure counts only if its
        // bounds overlap the strip and it also reports solid material there.
        Rectangle feet = new((int)(_position.X - 54f), (int)(_position.Y + 82f), 108, 36);
        return s.Bounds.Intersects(feet) && s.IntersectsSolid(feet);
    }

    private void SlamImpact(GameWorld world)
    {
        world.Audio?.PlaySfxAt("enemy_slam", _position);
        world.Audio?.MarkCombat();
        world.Camera.AddTrauma(0.9f);
        world.Camera.TriggerSlowMo();
        // Foot points sit 34 to either side and 88 down; each structure in the zone takes damage
        // from both, so it is hit twice.
        Vector2 left = _position + new Vector2(-34f, 88f);
        Vector2 right = _position + new Vector2(34f, 88f);
        world.Particles.SpawnBurst(left, 18, new Color(160, 165, 180), 80f, 300f, 2f, 6f, 0.3f, 0.8f, 1);
        world.Particles.SpawnBurst(right, 18, new Color(160, 165, 180), 80f, 300f, 2f, 6f, 0.3f, 0.8f, 1);
        // The structure zone (380 by 160, starting 20 below) is larger than the player's slam
        // AttackRegion (350 by 55, starting 55 below).
        Rectangle zone = new((int)(_position.X - 190f), (int)(_position.Y + 20f), 380, 160);
        foreach (var s in world.Structures)
        {
            if (s.Bounds.Intersects(zone) && !IsFooting(s))
            {
                world.DamageStructure(s, left, 75f, 55f);
                world.DamageStructure(s, right, 75f, 55f);
            }
        }
        // Knockback pushes the player away from the colossus's center rather than along _facing.
        // The hit check runs only on this first impact frame, so a player who enters the box later
        // in the 0.3 seconds is not hit.
        float dir = world.Player.Position.X < _position.X ? -1f : 1f;
        if (!_attackConnected)
            _attackConnected = world.Player.TryReceiveAttack(AttackRegion, _position, new Vector2(dir * 560f, -460f));
    }

    public void Draw(SpriteBatch sb, Texture2D tex)
    {
        if (Dead) return;
        // The swipe arc is 24 dots from 24 to 144 pixels out in the facing direction, curving from
        // 55 to 85 below the position at its middle. The windup draws it at a quarter of the
        // active color.
        if (_action is ActionState.SwipeWindup or ActionState.SwipeActive)
        {
            float intensity = _action == ActionState.SwipeActive ? 1f : 0.25f;
            for (int i = 0; i < 24; i++)
            {
                float t = i / 23f;
                Vector2 p = _position + new Vector2(_facing * (24f + t * 120f), 55f + MathF.Sin(t * MathF.PI) * 30f);
                sb.Draw(tex, p, null, new Color(255, 175, 95) * intensity, 0f, Vector2.Zero,
                    new Vector2(2.5f), SpriteEffects.None, 0f);
            }
        }

        float breath = MathF.Sin(_animT * 2.2f) * 3f;
        // Uses the same bob and slam raise as HurtRegion, so drawn parts and hurt boxes stay
        // aligned.
        float raise = _action == ActionState.SlamWindup ? -34f : _action == ActionState.SlamImpact ? 10f : 0f;
        Vector2 basePos = _position + new Vector2(0, breath + raise);
        Color tint = EffectTint();
        if (_phase2)
            tint = new Color((int)Math.Min(255, tint.R + 70), (int)(tint.G * 0.68f), (int)(tint.B * 0.68f));

        // Draw order stacks head over arms over torso over legs, with the core and eyes drawn last
        // on top; broken parts are simply not drawn.
        DrawPart(sb, tex, _legParts, _legColors, basePos, tint);
        if (_parts[(int)PartId.Torso].Active) DrawPart(sb, tex, _torsoParts, _torsoColors, basePos, tint);
        if (_parts[(int)PartId.ArmLeft].Active) DrawPart(sb, tex, _armLParts, _armLColors, basePos, tint);
        if (_parts[(int)PartId.ArmRight].Active) DrawPart(sb, tex, _armRParts, _armRColors, basePos, tint);
        if (_parts[(int)PartId.Head].Active) DrawPart(sb, tex, _headParts, _headColors, basePos, tint);

        bool exposed = !_parts[(int)PartId.Torso].Active;
        if (_parts[(int)PartId.Core].Active)
        {
            // The core pulses faster (rate 9 instead of 4) and draws larger once the torso is
            // gone.
            float pulse = 0.5f + 0.5f * MathF.Sin(_animT * (exposed ? 9f : 4f));
            Color coreCol = new(255, (int)(170 + 60 * pulse), (int)(80 + 80 * pulse));
            float s = (exposed ? 30f : 24f) / 4f;
            sb.Draw(tex, basePos + new Vector2(0, -20), null, coreCol, 0f, Vector2.Zero,
                new Vector2(s, s), SpriteEffects.None, 0f);
        }

        if (_parts[(int)PartId.Head].Active)
        {
            Color eyes = new(255, 140, 60);
            sb.Draw(tex, basePos + new Vector2(-14, -78), null, eyes, 0f, Vector2.Zero,
                new Vector2(3.5f, 3.5f), SpriteEffects.None, 0f);
            sb.Draw(tex, basePos + new Vector2(14, -78), null, eyes, 0f, Vector2.Zero,
                new Vector2(3.5f, 3.5f), SpriteEffects.None, 0f);
        }

        // Same sum as TotalHpFraction. The fill uses the same divisor as the background, so at
        // half health it is drawn at scale 21.25 against 42.5.
        float total = 0f, max = 0f;
        for (int i = 0; i < _parts.Length; i++)
        {
            total += Math.Max(0f, _parts[i].Hp);
            max += _parts[i].MaxHp;
        }
        const float barWidth = 170f;
        sb.Draw(tex, basePos + new Vector2(-barWidth / 2f, -124), null, new Color(0, 0, 0, 190), 0f, Vector2.Zero,
            new Vector2(barWidth / 4f, 2f), SpriteEffects.None, 0f);
        sb.Draw(tex, basePos + new Vector2(-barWidth / 2f, -124), null, new Color(255, 190, 90), 0f, Vector2.Zero,
            new Vector2(barWidth * (total / max) / 4f, 2f), SpriteEffects.None, 0f);
    }

    /// <summary>
    /// Each dot is drawn at 1.8 scale in its stored color multiplied by the tint.
    /// </summary>
    private static void DrawPart(SpriteBatch sb, Texture2D tex, Vector2[] offsets, Color[] colors, Vector2 basePos, Color tint)
    {
        for (int i = 0; i < offsets.Length; i++)
        {
            sb.Draw(tex, basePos + offsets[i], null, Multiply(colors[i], tint), 0f, Vector2.Zero, new Vector2(1.8f), SpriteEffects.None, 0f);
        }
    }

    private static Color EffectColor(StatusEffect eff) => eff switch
    {
        StatusEffect.Burn => new Color(255, 150, 60),
        StatusEffect.Poison => new Color(140, 235, 90),
        StatusEffect.Frozen => new Color(170, 220, 255),
        StatusEffect.Shock => new Color(255, 240, 120),
        _ => new Color(160, 90, 220)
    };

    /// <summary>
    /// Only one effect colors the body, checked in the order Burn, Frozen, Poison, Shock.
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
    /// Multiplies each channel and scales the result back to 0-255, keeping a's alpha: 120 with a
    /// tint channel of 170 gives 80.
    /// </summary>
    private static Color Multiply(Color a, Color b) => new(
        (byte)(a.R * b.R / 255f),
        (byte)(a.G * b.G / 255f),
        (byte)(a.B * b.B / 255f),
        a.A);

    private static readonly Color GlowCol = new(255, 180, 90);
    public Color GlowColor => GlowCol;

    /// <summary>
    /// Ranges from 0.4 (covered core, idle, phase 1) up to 1.25 (exposed, winding up, phase 2,
    /// pulse at peak), and is zero once the core breaks.
    /// </summary>
    public float GlowIntensity
    {
        get
        {
            // Core is the only "exposed" part once the torso is gone — pulse harder then.
            if (!_parts[(int)PartId.Core].Active) return 0f;
            bool exposed = !_parts[(int)PartId.Torso].Active;
            float baseI = exposed ? .75f : .4f;
            if (_action is ActionState.SlamWindup or ActionState.SwipeWindup or ActionState.LungeWindup)
                baseI += 0.25f;
            if (_phase2) baseI += 0.15f;
            return baseI + 0.1f * MathF.Abs(MathF.Sin(_animT * (exposed ? 9f : 4f)));
        }
    }

    public Vector2 GlowPosition => _position + new Vector2(0, -20f);
}
