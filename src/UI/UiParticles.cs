/*
 * Additive menu particles held in one fixed-size list, split into slot ranges. Init must run
 * first: slots 0-69 drift downward and respawn, slots 70-81 orbit the current attract target, and
 * slots 82-177 are a ring of short-lived burst particles. Update moves each active particle by its
 * mode. Draw opens its own additive SpriteBatch and limits drift motes by intensity.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Melreren.UI;

// Drifting ember motes, motes that orbit an attract target and one-shot bursts.
// Screen-space, reference resolution.
public class UiParticles
{
    const int MoteCount      = 70;
    const int AttractorCount = 12;
    const int BurstPool      = 96;

    enum Mode : byte { Drift, Attract, Burst }

    struct P
    {
        public Mode Mode;
        public bool Active;
        public Vector2 Pos, Vel;
        public float Size, Phase, Speed;
        public Color Color;
        public float Life, MaxLife;
    }

    /// <summary>
    /// Capacity 178 is exactly 70 + 12 + 96. Burst indexing assumes this layout, so it breaks if
    /// Init has not filled the list.
    /// </summary>
    readonly List<P> _p = new(178);
    /// <summary>
    /// The fixed seed makes the mote layout the same on every run.
    /// </summary>
    readonly Random _rng = new(1337);
    static readonly Color MoteDim = new(141, 97, 179);
    float _time;
    Rectangle? _target;
    int _burstCursor;

    public void Init()
    {
        _p.Clear();
        for (int i = 0; i < MoteCount; i++) _p.Add(NewMote(anywhere: true));
        for (int i = 0; i < AttractorCount; i++)
        {
            var m = NewMote(anywhere: true);
            m.Mode = Mode.Attract;
            m.Size = 3 + (float)_rng.NextDouble() * 4;
            _p.Add(m);
        }
        // Pool slots start inactive. MaxLife -1 marks them as never used.
        for (int i = 0; i < BurstPool; i++) _p.Add(new P { Active = false, MaxLife = -1 });
    }

    P NewMote(bool anywhere = false)
    {
        // About 12% of motes are big, fast ones. Big motes fall at 46..116 px/s, the rest at
        // 14..40 px/s.
        bool big = _rng.NextDouble() < 0.12;
        return new P
        {
            Mode = Mode.Drift, Active = true, MaxLife = -1,
            Pos = new Vector2((float)_rng.NextDouble() * 1920f, anywhere ? (float)_rng.NextDouble() * 1080f : -30f),
            Speed = big ? 46 + (float)_rng.NextDouble() * 70 : 14 + (float)_rng.NextDouble() * 26,
            Size  = big ? 9 + (float)_rng.NextDouble() * 8   : 5 + (float)_rng.NextDouble() * 13,
            Phase = (float)(_rng.NextDouble() * Math.PI * 2),
            Color = Color.Lerp(MoteDim, UiTheme.SoulGlow, (float)_rng.NextDouble()),
        };
    }

    public void AttractTo(Rectangle? target) => _target = target;

    public void Burst(Vector2 pos, int count, Color color)
    {
        for (int i = 0; i < count; i++)
        {
            // The cursor advances before writing, so the first burst lands in slot 1 of the ring.
            // Once more than 96 particles have been requested, the oldest are overwritten.
            _burstCursor = (_burstCursor + 1) % BurstPool;
            float a = (float)(_rng.NextDouble() * Math.PI * 2);
            float s = 40 + (float)_rng.NextDouble() * 130;
            _p[MoteCount + AttractorCount + _burstCursor] = new P
            {
                Mode = Mode.Burst, Active = true, Pos = pos,
                Vel = new Vector2(MathF.Cos(a), MathF.Sin(a)) * s,
                Size = 3 + (float)_rng.NextDouble() * 4, Color = color,
                Life = 0.35f + (float)_rng.NextDouble() * 0.3f, MaxLife = 0.65f,
            };
        }
    }

    public void Update(float dt, float intensity)
    {
        _time += dt;
        for (int i = 0; i < _p.Count; i++)
        {
            var p = _p[i];
            if (!p.Active) continue;

            switch (p.Mode)
            {
                case Mode.Drift:
                {
                    p.Pos.Y += p.Speed * dt;
                    p.Pos.X += MathF.Sin(_time * 0.5f + p.Phase) * 16 * dt;
                    // Respawned motes start at y = -30, off the top edge. The 1110 limit lets a
                    // mote leave the bottom of the 1080-high canvas completely before it is
                    // replaced.
                    if (p.Pos.Y > 1110) p = NewMote();
                    break;
                }
                case Mode.Attract:
                {
                    if (_target is Rectangle tr)
                    {
                        var anchor = new Vector2(tr.X + 18, tr.Center.Y);
                        float a = _time * (1.1f + p.Speed * 0.01f) + p.Phase;
                        // Size runs from 3 to 7, so the orbit radius runs from 11.5 to 17.5 px.
                        // For example, size 4 gives 7 + 6 = 13.
                        float radius = 7 + (p.Size / 4f) * 6;
                        var goal = anchor + new Vector2(MathF.Cos(a), MathF.Sin(a)) * radius;
                        // Each frame closes a dt*6 fraction of the gap to the goal, which is about
                        // 10% at 60 fps. The clamp to 1 snaps straight to the goal on very long
                        // frames. With no target the attractors simply stay where they are.
                        p.Pos += (goal - p.Pos) * Math.Min(1f, dt * 6f);
                    }
                    break;
                }
                case Mode.Burst:
                {
                    p.Pos += p.Vel * dt;
                    // Velocity decays by a factor of 1 - 3.2*dt per frame. The Max(0) stops a
                    // large dt from reversing direction.
                    p.Vel *= Math.Max(0, 1f - 3.2f * dt);
                    p.Life -= dt;
                    // The copy must be written back before continue, because P is a struct and the
                    // deactivation would otherwise be lost.
                    if (p.Life <= 0) { p.Active = false; _p[i] = p; continue; }
                    break;
                }
            }
            _p[i] = p;
        }
    }

    public void Draw(SpriteBatch sb, float intensity)
    {
        if (intensity <= 0.02f || _p.Count == 0) return;
        // Only drift motes are capped. Intensity 0.5 draws the first 35, while attractors and
        // bursts are always drawn.
        int cap = (int)(MoteCount * Math.Clamp(intensity, 0f, 1f));

        // Begin and End happen inside this method, so it must be called while no other batch on
        // the same SpriteBatch is open.
        sb.Begin(SpriteSortMode.Deferred, BlendState.Additive);
        int drawn = 0;
        for (int i = 0; i < _p.Count; i++)
        {
            var p = _p[i];
            if (!p.Active) continue;

            switch (p.Mode)
            {
                case Mode.Drift:
                {
                    if (drawn >= cap) continue;
                    drawn++;
                    DrawSoft(sb, p.Pos, p.Size, Tint(p.Color, (byte)(40 * intensity)));
                    break;
                }
                case Mode.Attract:
                {
                    // Attractors are hidden whenever no target is set, even though they remain
                    // active.
                    if (_target == null) continue;
                    DrawSoft(sb, p.Pos, p.Size, Tint(UiTheme.SoulGlow, (byte)(150 * intensity)));
                    break;
                }
                case Mode.Burst:
                {
                    // Life starts at 0.35..0.65 against MaxLife 0.65, so fresh bursts begin at
                    // varied brightness. At Life 0.325, k is 0.5 and alpha is 100*intensity.
                    float k = Math.Clamp(p.Life / p.MaxLife, 0f, 1f);
                    DrawSoft(sb, p.Pos, p.Size, Tint(p.Color, (byte)(200 * intensity * k)));
                    break;
                }
            }
        }
        sb.End();
    }

    static void DrawSoft(SpriteBatch sb, Vector2 pos, float size, Color c)
    {
        // Fully transparent particles skip the draw call entirely.
        if (c.A == 0) return;
        int s = Math.Max(1, (int)size);
        // The whole 64 px circle is scaled into an s by s rectangle centred on the particle.
        sb.Draw(UiTextures.SoftCircle, new Rectangle((int)(pos.X - s / 2f), (int)(pos.Y - s / 2f), s, s), c);
    }

    static Color Tint(Color rgb, byte a) => new(rgb.R, rgb.G, rgb.B, a);
}
