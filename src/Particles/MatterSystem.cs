/*
 * Simulates up to 384 pooled matter particles. Each particle falls under gravity against level
 * collision or, while pulling is on, swirls toward the player and is absorbed. Each Update
 * rebuilds a 64-pixel spatial hash, stamps the particles inside the pull radius with the current
 * frame number, then moves each one with Pull or Loose according to that stamp. SolidProbe
 * supplies collision and OnAbsorb reports captures. Draw renders a fading pull ring and three
 * sprites per particle.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Melreren.Structures;

namespace Melreren.Particles;

// Pooled matter particles. Loose particles blow up and fall;
// pulled ones spiral toward the emitter and are absorbed.
public sealed class MatterSystem
{
    /// <summary>
    /// Pool size; Emit reuses slots in ring order, so the 385th emission overwrites the oldest
    /// slot.
    /// </summary>
    public const int MaxCount = 384;
    private const float Gravity = 620f;
    private const float SettleProbeHeight = 10f;
    private const float AbsorbRadius = 26f;
    private const float MaxPullSpeed = 620f;

    public struct MatterParticle
    {
        public Vector2 Position;
        public Vector2 Velocity;
        public Material Material;
        public float Size;
        public float Life;
        public float MaxLife;
        public float Phase;
        /// <summary>0 = loose (blown up / falling), 1 = pulled.</summary>
        public byte State;
        public bool Active;
    }

    /// <summary>
    /// _active must change whenever any slot's Active flag flips, or ActiveCount drifts.
    /// </summary>
    private readonly MatterParticle[] _pool = new MatterParticle[MaxCount];
    private int _cursor;
    private int _active;
    private float _time;
    private System.Random _rng = new System.Random(24301);

    // Solid probe: returns true if a world-space rect overlaps level collision.
    public Func<Rectangle, bool> SolidProbe { get; set; }
    public Action<Vector2, Material> OnAbsorb { get; set; }

    public MatterParticle[] Pool => _pool;
    public int ActiveCount => _active;

    public void Reseed(int seed) => _rng = new Random(seed);

    public void Clear()
    {
        for (int i = 0; i < MaxCount; i++)
            if (_pool[i].Active)
                _pool[i].Active = false;
        _active = 0;
        _cursor = 0;
    }

    public void Emit(Vector2 position, Material material)
    {
        // Takes the cursor slot even if it is live; the decrement keeps ActiveCount right when a
        // live particle is overwritten.
        ref var p = ref _pool[_cursor];
        _cursor = (_cursor + 1) % MaxCount;
        if (p.Active) _active--;
        float a = (float)(_rng.NextDouble() * Math.PI * 2);
        // Random direction at 20 to 80 px/s, shifted 40 px/s upward, since positive Y points down
        // here (gravity adds to Velocity.Y).
        float speed = 20 + (float)_rng.NextDouble() * 60;
        p.Position = position + new Vector2((float)(_rng.NextDouble() - 0.5) * 8, (float)(_rng.NextDouble() - 0.5) * 8);
        p.Velocity = new Vector2(MathF.Cos(a) * speed, MathF.Sin(a) * speed - 40);
        p.Material = material;
        p.Size = 2.6f + (float)_rng.NextDouble() * 1.8f;
        float life = 18f + (float)_rng.NextDouble() * 12f;
        p.Life = life;
        p.MaxLife = life;
        p.Phase = (float)(_rng.NextDouble() * Math.PI * 2);
        p.State = 0;
        p.Active = true;
        _active++;
    }

    public void Update(float dt, Vector2 playerCenter, bool pulling, float pullRadius, float pullStrength = 1f)
    {
        _time += dt;
        // _frame advances every update, so a _pullMark stamp counts only in its own frame and old
        // stamps expire without clearing.
        _frame++;
        _pullGlow = MathHelper.Clamp(_pullGlow + (pulling ? dt * 7f : -dt * 7f), 0f, 1f);

        // hash rebuild
        RebuildHash();
        // The hash must be rebuilt first, because MarkPullCandidates looks particles up by their
        // current cells.
        if (pulling)
            MarkPullCandidates(playerCenter, pullRadius);

        for (int i = 0; i < MaxCount; i++)
        {
            ref var p = ref _pool[i];
            if (!p.Active) continue;
            p.Life -= dt;
            // Expired particles are freed before moving, so a particle with no life left is
            // neither pulled nor absorbed.
            if (p.Life <= 0) { p.Active = false; _active--; continue; }

            // Only particles stamped this frame are pulled; particles that drift out of range
            // return to loose motion.
            if (pulling && _pullMark[i] == _frame)
                Pull(ref p, playerCenter, dt, pullStrength);
            else
                Loose(ref p, dt);
        }
    }

    private void Pull(ref MatterParticle p, Vector2 playerCenter, float dt, float strength)
    {
        // Tangential swirl + strong radial collapse.
        Vector2 toTarget = playerCenter - p.Position;
        float dist = toTarget.Length();
        // Within a pixel of the centre the direction is unreliable, so straight up is used
        // instead.
        Vector2 toward = dist >= 1f ? toTarget / dist : new Vector2(0f, -1f);
        Vector2 tangent = new Vector2(-toward.Y, toward.X);
        // Swirl swings between -240 and 240 with a per-particle phase and shrinks linearly inside
        // 60 px, e.g. a quarter at 15 px.
        float swirlSign = MathF.Sin(p.Phase + _time * 6f) * 240f * MathF.Min(1f, dist / 60f);
        // Velocity decays by exp(-3.2 dt), about 5% per frame at 60 fps, while gaining 1500 px/s²
        // toward the centre times strength.
        p.Velocity = p.Velocity * MathF.Exp(-3.2f * dt)
                   + (toward * (1500f * strength) + tangent * swirlSign) * dt;
        const float maxPullSpeed = 620f;
        float len = p.Velocity.Length();
        // Rescales the whole vector, keeping its direction while capping speed at 620 px/s.
        if (len > maxPullSpeed) p.Velocity *= maxPullSpeed / len;

        // Swept capture so a fast particle can't hop over the player in one
        // step: clamp the advance to the emitter once the move
        // would carry it past.
        Vector2 move = p.Position + p.Velocity * dt;
        // A negative dot means the vectors from the centre to the old and new positions are over
        // 90° apart, so the particle snaps onto the centre.
        if (Vector2.Dot(playerCenter - move, playerCenter - p.Position) < 0f)
            move = playerCenter;
        p.Position = move;

        // Capture radius is 26 px; the slot is freed and counted down before OnAbsorb gets the
        // position and material.
        if ((playerCenter - p.Position).LengthSquared() < 26f * 26f)
        {
            p.Active = false;
            _active--;
            OnAbsorb?.Invoke(p.Position, p.Material);
            return;
        }
        // State 1 tells Draw the particle is pulled; Loose resets it to 0.
        p.State = 1;
    }

    private void Loose(ref MatterParticle p, float dt)
    {
        if (p.State != 0) p.State = 0;
        p.Velocity.Y += 620f * dt;
        p.Velocity *= MathF.Exp(-0.9f * dt);
        Vector2 next = p.Position + p.Velocity * dt;
        // Settle on / stop at level collision so spilled matter doesn't sink into walls.
        // Unless moving up fast, probe just below the next position and land there.
        if (SolidProbe != null)
        {
            // Skips the floor probe while rising faster than 40 px/s, so upward bursts are not
            // stopped by ground beneath them.
            if (p.Velocity.Y > -40f)
            {
                var fRect = new Rectangle((int)(next.X - 2), (int)(next.Y + p.Size), 5, 10);
                if (SolidProbe(fRect))
                {
                    // Landing keeps the old height, zeros vertical speed and keeps 60% of
                    // horizontal speed, so settled matter slides to a stop.
                    next.Y = p.Position.Y;
                    p.Velocity = new Vector2(p.Velocity.X * 0.6f, 0f);
                }
            }
            // Body box of side 2×Size, at least 1 px; an overlap cancels the whole move but keeps
            // the velocity set above.
            var rect = new Rectangle((int)(next.X - p.Size), (int)(next.Y - p.Size), Math.Max(1, (int)(p.Size * 2)), Math.Max(1, (int)(p.Size * 2)));
            if (SolidProbe(rect))
                next = p.Position;
        }
        p.Position = next;
    }

    // ---- spatial hash (64px cells), rebuilt each frame ----
    private const float HashCell = 64f;
    private readonly Dictionary<long, List<int>> _hash =
        new Dictionary<long, List<int>>();

    private void RebuildHash()
    {
        _hash.Clear();
        for (int i = 0; i < MaxCount; i++)
        {
            if (!_pool[i].Active) continue;
            long k = CellKey(_pool[i].Position);
            if (!_hash.TryGetValue(k, out var list))
                _hash[k] = list = new List<int>(2);
            list.Add(i);
        }
    }

    private readonly int[] _pullMark = new int[MaxCount];
    private int _frame;
    private float _pullGlow;
    private Texture2D _ringTex;

    private void MarkPullCandidates(Vector2 center, float radius)
    {
        // Covers the square around the circle: centre (100,100) with radius 50 spans cells 0 to 2
        // per axis, and the distance test then drops the corners.
        int x0 = (int)MathF.Floor((center.X - radius) / HashCell);
        int x1 = (int)MathF.Floor((center.X + radius) / HashCell);
        int y0 = (int)MathF.Floor((center.Y - radius) / HashCell);
        int y1 = (int)MathF.Floor((center.Y + radius) / HashCell);
        float r2 = radius * radius;
        for (int x = x0; x <= x1; x++)
            for (int y = y0; y <= y1; y++)
            {
                long k = ((long)(x + 32768)) << 16 | (uint)(y + 32768);
                if (!_hash.TryGetValue(k, out var list)) continue;
                for (int j = 0; j < list.Count; j++)
                {
                    int i = list[j];
                    ref var p = ref _pool[i];
                    if ((p.Position - center).LengthSquared() > r2) continue;
                    _pullMark[i] = _frame;
                }
            }
    }

    private static long CellKey(Vector2 p)
    {
        int cx = (int)MathF.Floor(p.X / HashCell);
        int cy = (int)MathF.Floor(p.Y / HashCell);
        // Offsets each index by 32768 and packs x above the low 16 bits of y. Keys stay distinct
        // while both indices lie in -32768 to 32767. For example, position (100, -10) gives cells
        // (1, -1) and key 32769<<16 | 32767.
        return ((long)(cx + 32768)) << 16 | (uint)(cy + 32768);
    }

    // Glowing dots: a colored core, a glow halo and a jittering white pixel.
    public void Draw(SpriteBatch sb, Texture2D glow, Texture2D white,
                     Vector2 pullCenter = default, float pullRadius = 0f)
    {
        // Pull-field indicator: cached ring texture, faded by an eased pull-state
        // glow and drawn first so matter sits on top of the field.
        if (_pullGlow > 0.01f && pullRadius > 0f)
        {
            EnsureRingTexture(sb.GraphicsDevice);
            float ease = _pullGlow * (0.15f + 0.04f * MathF.Sin(_time * 3f));
            // The ring band sits 40 px from the centre of the 96 px texture, hence origin 48; e.g.
            // a 120 px radius scales by 3.
            float s = pullRadius / 40f;   // ring texture radius is 40px
            sb.Draw(_ringTex, pullCenter, null,
                    new Color(110, 225, 240) * ease, 0f, new Vector2(48f, 48f),
                    new Vector2(s, s), SpriteEffects.None, 0f);
        }

        float halfOrigin = glow.Width / 2f;
        for (int i = 0; i < MaxCount; i++)
        {
            ref var p = ref _pool[i];
            if (!p.Active) continue;
            // Fades linearly over the last 3 seconds of life and is at full strength before that.
            float lifeN = MathHelper.Clamp(p.Life / 3.0f, 0f, 1f);
            bool pulled = p.State == 1;
            float emissive = 0.65f + 0.35f * Materials.Emissive(p.Material);
            float pulse = pulled ? 1f : (0.84f + 0.16f * MathF.Sin(p.Phase + _time * 3.2f));
            var baseColor = Materials.BaseColor(p.Material);
            var edgeColor = Materials.EdgeColor(p.Material);
            float coreSize = (pulled ? 24f : 17f) * pulse;
            Vector2 coreScale = new Vector2(coreSize / glow.Width, coreSize / glow.Width);
            float coreRot = 0f;
            if (pulled)
            {
                // Velocity-aligned elongation: trails while fast,
                // pure dot when settling.
                float spd = p.Velocity.Length();
                // Above 40 px/s the core turns along the velocity and stretches up to 1.5 times
                // its width at 620 px/s.
                if (spd > 40f)
                {
                    coreRot = MathF.Atan2(p.Velocity.Y, p.Velocity.X);
                    coreScale.X *= 1f + 0.5f * MathHelper.Clamp(spd / 620f, 0f, 1f);
                }
            }
            sb.Draw(glow, p.Position, null,
                baseColor * (0.42f * emissive * lifeN * (pulled ? 1.35f : 1f)),
                coreRot, new Vector2(halfOrigin, halfOrigin),
                coreScale, SpriteEffects.None, 0f);
            float contentSize = p.Size * 2.4f * (pulled ? 1.2f : 1f) * pulse;
            sb.Draw(glow, p.Position, null,
                edgeColor * (0.95f * emissive * lifeN),
                coreRot, new Vector2(halfOrigin, halfOrigin),
                new Vector2(contentSize / glow.Width, contentSize / glow.Width),
                SpriteEffects.None, 0f);
            float px = Math.Max(1.2f, p.Size * 0.35f);
            Vector2 jitter = new Vector2(
                MathF.Cos(p.Phase + _time * 7f),
                MathF.Sin(p.Phase * 1.7f + _time * 6f)) * (px * 0.9f);
            sb.Draw(white, p.Position + jitter, null,
                Color.White * (0.35f + 0.35f * emissive) * lifeN,
                0f, Vector2.Zero, new Vector2(px, px),
                SpriteEffects.None, 0f);
        }
    }

    private void EnsureRingTexture(GraphicsDevice device)
    {
        if (_ringTex != null) return;
        const int n = 96;
        var tex = new Texture2D(device, n, n);
        var data = new Color[n * n];
        float c = (n - 1) / 2f;
        for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
            {
                float dx = x - c, dy = y - c;
                float dist = MathF.Sqrt(dx * dx + dy * dy);
                // Brightness is 1 at exactly 40 px from the centre and falls to 0 by 3 px on
                // either side.
                float band = MathHelper.Clamp(1f - MathF.Abs(dist - 40f) / 3f, 0f, 1f);
                byte v = (byte)(255f * band);
                data[y * n + x] = new Color(v, v, v);
            }
        tex.SetData(data);
        _ringTex = tex;
    }
}
