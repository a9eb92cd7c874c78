/*
 * Drives a hopping enemy that chases the player when within 560 horizontally and 150 vertically,
 * arms once within 95 units, brakes while a 0.75 s fuse runs down, and then explodes. Update
 * applies status effects first, since damage-over-time can kill it, and only then steers, applies
 * gravity and collides. Explode sets Dead and _exploded together, which turns on the 120-radius
 * AttackRegion, hits the player and damages nearby structures. Draw renders 16 jittered, tinted
 * particles, two eyes and a health bar.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Melreren.Combat;
using Melreren.Core;
using Melreren.Particles;
using Melreren.World;

namespace Melreren.Enemies;

public class Bomber : IEnemy
{
    /// <summary>
    /// Set only in Explode, so a Bomber killed by damage or by falling never gets a live
    /// AttackRegion.
    /// </summary>
    private bool _exploded;
    // === IEnemy props ===
    public Vector2 Position => _position;
    public Vector2 Velocity => _velocity;
    /// <summary>
    /// Square of side 1.7 × Radius centred on the position: with Radius 20 that is 34 wide,
    /// starting 17 left of and 17 above the centre.
    /// </summary>
    public Rectangle Hitbox => new Rectangle((int)(_position.X - Radius * 0.85f), (int)(_position.Y - Radius * 0.85f), (int)(Radius * 1.7f), (int)(Radius * 1.7f));
    /// <summary>
    /// The index is ignored; the circle sits 3 units right of and 3 below the centre, with radius
    /// 20 × 0.83 = 16.6.
    /// </summary>
    public CombatShape HurtRegion(int index) => new CombatShape(_position + new Vector2(3f, 3f), Radius * 0.83f);
    // The AOE starts IN the blast frame (_exploded), not a tick after Dead — so the frame the blast
    // spawns is already hittable.
    public CombatShape AttackRegion => _exploded ? new CombatShape(_position, 120f) : default;
    public float Radius { get; } = 20f;
    public float Hp { get; private set; }
    public float MaxHp { get; private set; }
    public bool OnGround { get; private set; }
    public bool Dead { get; private set; }
    public int EssenceValue => _tuning.EssenceValue ?? 3;
    public StatusEffects Effects { get; } = new StatusEffects();
    // === /IEnemy props ===

    private readonly Rectangle[] _playerBody = new Rectangle[1];

    public bool Armed { get; private set; }
    private Vector2 _position;
    private Vector2 _velocity;
    private float _hopTimer;
    private float _animT;
    private float _armTimer;
    /// <summary>Random particle offsets filling the round body, each with a slightly shifted colour.</summary>
    private readonly Vector2[] _bodyOffsets;
    private readonly Color[] _bodyColors;
    private static readonly Color GlowCol = new(255, 150, 60);
    public Color GlowColor => GlowCol;
    /// <summary>
    /// Armed, the glow flickers between 0.7 and 1.0 at the same rate as the drawn body pulse;
    /// unarmed, it stays at 0.4.
    /// </summary>
    public float GlowIntensity => Armed ? 0.7f + 0.3f * MathF.Abs(MathF.Sin(_animT * 42f)) : 0.4f;
    public Vector2 GlowPosition => _position;
    private readonly Random _rng = new();
    private readonly EnemyTuning _tuning;

    public Bomber(Vector2 position, EnemyTuning tuning = default)
    {
        _position = position;
        _tuning = EnemyTuning.OrVanilla(tuning);
        MaxHp = 45f * _tuning.HpScale;
        Hp = MaxHp;
        _bodyOffsets = new Vector2[16];
        _bodyColors = new Color[16];
        Color baseCol = new Color(208, 108, 62);
        for (int i = 0; i < _bodyOffsets.Length; i++)
        {
            float a = (float)(_rng.NextDouble() * Math.PI * 2.0);
            float dist = Radius * 0.8f * MathF.Sqrt((float)_rng.NextDouble());  // shell radius (sqrt → even fill)
            _bodyOffsets[i] = new Vector2(MathF.Cos(a) * dist, MathF.Sin(a) * dist * 0.9f);  // squashed a touch
            // Next's upper bound is exclusive, so the shift runs from -24 to 24. It is added
            // equally to each channel and clamped to a byte.
            int shift = _rng.Next(-24, 25);
            _bodyColors[i] = new Color(Math.Clamp(baseCol.R + shift, 0, 255), Math.Clamp(baseCol.G + shift, 0, 255),
                                       Math.Clamp(baseCol.B + shift, 0, 255));
        }
        // The first hop comes after 0.6–1.8 s, so Bombers spawned together don't hop in step.
        _hopTimer = 0.6f + (float)_rng.NextDouble() * 1.2f;
    }

    public void TakeDamage(float amount, Vector2 knockback, ParticleManager pm)
    {
        if (Dead) return;
        Hp -= amount;
        _velocity += knockback;
        // The burst appears 0.4 × Radius from the centre in the knockback direction, or toward +X
        // when the knockback is near zero, as with status-effect ticks.
        pm.SpawnBurst(_position + (knockback.LengthSquared() > 0.001f ? Vector2.Normalize(knockback) : Vector2.UnitX) * Radius * 0.4f,
            8, new Color(255, 170, 90), 80f, 320f, 2.0f, 5.0f, 0.3f, 0.6f);
        if (Hp <= 0f) { Hp = 0f; Dead = true; }
    }

    public void ApplyLiquidForce(Vector2 force, float dt) => _velocity += force * dt;
    /// <summary>
    /// Sets an absolute value clamped into [0, MaxHp]; Dead is left as it is.
    /// </summary>
    public void RestoreHealth(float hp) => Hp = Math.Clamp(hp, 0f, MaxHp);

    public void Update(float dt, GameWorld world)
    {
        if (Dead) return;
        float dot = Effects.Update(dt, eff => world.Particles.SpawnBurst(
            _position, 3, new Color(255, 160, 70), 40f, 160f, 2f, 4f, 0.25f, 0.5f));
        if (dot > 0f) TakeDamage(dot, Vector2.Zero, world.Particles);
        // A second check, because the damage-over-time tick above may have just killed it.
        if (Dead) return;

        _animT += dt;
        float dx = world.Player.Position.X - _position.X;
        // Horizontal distance is taken from the player's position, but vertical distance from the
        // player's hurtbox centre.
        float dy = world.Player.Hurtbox.Center.Y - _position.Y;
        bool playerClose = MathF.Abs(dx) < 560f && MathF.Abs(dy) < 150f;
        float dir = MathF.Sign(dx);

        if (!Armed)
        {
            // Brisk hopping pursuit; arms once close enough to the player.
            _hopTimer -= dt;
            // Outside the close window the target speed is 0, so it brakes in place but keeps
            // hopping.
            float targetVx = (playerClose ? dir * 175f * _tuning.SpeedScale : 0f) * Effects.SpeedMultiplier();
            _velocity.X = Physics.MoveToward(_velocity.X, targetVx, 900f * dt);
            if (_hopTimer <= 0f && OnGround) { _velocity.Y = -640f; _hopTimer = 1.1f + (float)_rng.NextDouble() * 0.8f; }

            float dist = MathF.Sqrt(dx * dx + dy * dy);
            // Arming uses straight-line distance: for example dx 60 and dy 70 give about 92.2,
            // which arms.
            if (dist < 95f) { Armed = true; _armTimer = 0.75f; world.Particles.SpawnBurst(_position, 10, new Color(255, 200, 120), 40f, 180f, 2f, 4f, 0.2f, 0.5f); }
        }
        else
        {
            // Armed: stop and wind the fuse, then go off.
            _velocity.X = Physics.MoveToward(_velocity.X, 0f, 1600f * dt);
            _armTimer -= dt;
            // The return skips gravity and collision on the blast frame.
            if (_armTimer <= 0f) { Explode(world); return; }
        }
        _velocity.Y = Math.Min(_velocity.Y + 2050f * dt, 1400f);

        // Collides with solids + the player's collider.
        float r = Radius * 0.85f;
        Vector2 pos = _position;
        // The player's collider is passed as an extra obstacle, and SeparateFromSolid then pushes
        // it out of any overlap that remains.
        _playerBody[0] = world.Player.ColliderWorld;
        Physics.MoveAndCollide(world, ref pos, ref _velocity, r, r, dt, out bool grounded, _playerBody);
        Physics.SeparateFromSolid(world, ref pos, r, r, world.Player.ColliderWorld);
        _position = pos;
        OnGround = grounded;

        // Falling 300 below the room kills it without a blast.
        if (_position.Y > world.Room.Bottom + 300f) Dead = true;
    }

    private void Explode(GameWorld world)
    {
        Dead = true;
        _exploded = true;   // AttackRegion turns on the same frame — the whole blast window is hittable
        world.Particles.SpawnBurst(_position, 56, new Color(255, 150, 60), 120f, 560f, 3f, 7f, 0.4f, 1.1f, 1);
        world.Particles.SpawnBurst(_position, 22, new Color(255, 240, 200), 40f, 260f, 2f, 5f, 0.15f, 0.5f);
        world.Camera.AddTrauma(0.8f);

        // Knockback points from the blast to the player's hurtbox centre, falling back to +X; it
        // is then scaled to 560 with an extra 440 upward.
        Vector2 kb = (world.Player.Hurtbox.Center.ToVector2() - _position);
        kb = kb.LengthSquared() > 0.001f ? Vector2.Normalize(kb) : Vector2.UnitX;
        // AttackRegion is already non-default here because _exploded was set above; setting it
        // after this call would pass an empty region.
        world.Player.TryReceiveAttack(AttackRegion, _position, kb * 560f + new Vector2(0f, -440f));

        // Structures are tested against a 300 × 300 square, which is wider than the 120-radius
        // circle used against the player.
        foreach (var s in world.Structures)
            if (s.Bounds.Intersects(new Rectangle((int)(_position.X - 150f), (int)(_position.Y - 150f), 300, 300)))
                world.DamageStructure(s, _position, 85f, 70f);
    }

    public void Draw(SpriteBatch sb, Texture2D tex)
    {
        if (Dead) return;
        // While armed, the 120 blast radius is drawn as a translucent ring.
        if (Armed) CollisionDebug.DrawCircle(sb, tex, _position, 120f, GlowCol * 0.45f, 40);
        // Armed: fast flicker + bigger, lighter body. Unarmed: plain tint + gentle pulse.
        float pulse = Armed ? 1f + 0.3f * MathF.Abs(MathF.Sin(_animT * 42f)) : 1f + 0.06f * MathF.Sin(_animT * 6f);
        Color tint = Armed ? new Color(255, (int)(190f + 60f * MathF.Abs(MathF.Sin(_animT * 42f))), 170) : Color.White;

        // With Radius 20 this gives (4 + 6) / 4 = 2.5, multiplied by the pulse.
        float pr = (Radius * 0.2f + 6f) / 4f * pulse;
        for (int i = 0; i < _bodyOffsets.Length; i++)
        {
            Vector2 o = _bodyOffsets[i];
            sb.Draw(tex, _position + new Vector2(o.X * pulse, o.Y * pulse), null,
                    Multiply(_bodyColors[i], tint), 0f, Vector2.Zero, new Vector2(pr, pr), SpriteEffects.None, 0f);
        }

        // Two dark eyes.
        Color eye = new Color(40, 12, 8);
        sb.Draw(tex, _position + new Vector2(-Radius * 0.3f, -Radius * 0.25f), null, eye, 0f, Vector2.Zero, new Vector2(0.875f, 0.875f), SpriteEffects.None, 0f);
        sb.Draw(tex, _position + new Vector2(Radius * 0.3f, -Radius * 0.25f), null, eye, 0f, Vector2.Zero, new Vector2(0.875f, 0.875f), SpriteEffects.None, 0f);

        // health bar
        float barW = Radius * 1.6f;
        sb.Draw(tex, _position + new Vector2(-barW / 2f, -Radius - 14f), null, new Color(0, 0, 0, 170), 0f, Vector2.Zero, new Vector2(barW / 4f, 1.25f), SpriteEffects.None, 0f);
        // The fill is scaled by Hp / MaxHp: with barW 32 the scale is 8 at full health and 4 at
        // half.
        sb.Draw(tex, _position + new Vector2(-barW / 2f, -Radius - 14f), null, new Color(255, 150, 70), 0f, Vector2.Zero, new Vector2((barW * (Hp / MaxHp)) / 4f, 1.25f), SpriteEffects.None, 0f);
    }

    /// <summary>
    /// Channel-wise product that keeps a's alpha; a white tint leaves the colour unchanged.
    /// </summary>
    private static Color Multiply(Color a, Color b) => new Color((byte)(a.R * b.R / 255f), (byte)(a.G * b.G / 255f), (byte)(a.B * b.B / 255f), a.A);
}
