/*
 * Keeps a list of motes on a 1920 by 1080 canvas: Init scatters them over the whole area, Update
 * moves each one upward with a sine sway and recycles any that leave the top, and Draw renders
 * them as additively blended soft circles faded by an intensity value.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Melreren.UI;

/// <summary>
/// A field of soft drifting motes that rise through the menu background. Additive blend, low
/// opacity, slow movement - atmosphere rather than decoration.
/// </summary>
public class AmbientParticles
{
    private struct Mote
    {
        public Vector2 Pos;
        public float Speed;
        public float Size;
        public float Phase;       // x sway
        public float Warmth;      // 0..1; above 0.6 blends toward cool blue
    }

    private readonly List<Mote> _motes = new();
    private readonly Random _rng = new(90210);
    private float _time;

    public void Init(int count)
    {
        _motes.Clear();
        for (int i = 0; i < count; i++) _motes.Add(Spawn(anywhere: true));
    }

    /// <summary>
    /// With anywhere false the mote starts at y 1100, just below the bottom edge, so recycled motes
    /// rise into view; speeds run from 12 to 42 per second and sizes from 6 to 28.
    /// </summary>
    private Mote Spawn(bool anywhere) => new()
    {
        Pos = new Vector2((float)_rng.NextDouble() * 1920f, anywhere ? (float)_rng.NextDouble() * 1080f : 1100f),
        Speed = 12f + (float)_rng.NextDouble() * 30f,
        Size = 6f + (float)_rng.NextDouble() * 22f,
        Phase = (float)(_rng.NextDouble() * MathHelper.TwoPi),
        Warmth = (float)_rng.NextDouble()
    };

    public void Update(float dt)
    {
        _time += dt;
        for (int i = 0; i < _motes.Count; i++)
        {
            // Mote is a struct, so this is a copy, and the write back below is what keeps the
            // change.
            var m = _motes[i];
            m.Pos.Y -= m.Speed * dt;
            m.Pos.X += MathF.Sin(_time * 0.6f + m.Phase) * 14f * dt;
            if (m.Pos.Y < -30) m = Spawn(false);
            _motes[i] = m;
        }
    }

    public void Draw(SpriteBatch sb, float intensity)
    {
        if (intensity <= 0.01f) return;
        sb.Begin(SpriteSortMode.Deferred, BlendState.Additive);
        foreach (var m in _motes)
        {
            // For example, Warmth 0.8 gives (0.8 - 0.6) / 0.4 = 0.5, halfway to the blue.
            var c = Color.Lerp(UiTheme.Accent, new Color(90, 150, 185), m.Warmth <= 0.6f ? 0 : (m.Warmth - 0.6f) / 0.4f);
            c.A = (byte)(46f * intensity);
            sb.Draw(UiTextures.SoftCircle, new Rectangle((int)(m.Pos.X - m.Size / 2), (int)(m.Pos.Y - m.Size / 2),
                    (int)m.Size, (int)m.Size), c);
        }
        sb.End();
    }
}
