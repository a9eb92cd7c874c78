/*
 * Keeps fixed ring buffers of up to 16000 simple particles and 256 debris chunks, with new spawns
 * overwriting the oldest slots. Update moves the particles, and ParticleRenderer draws them as
 * tinted squares that fade with remaining life.
 */
using System; using Microsoft.Xna.Framework; using Microsoft.Xna.Framework.Graphics; using Melreren.Structures;

namespace Melreren.Particles;

public class ParticleManager {
    private const int MaxParticles = 16000; private const int MaxChunks = 256;
    private readonly Particle[] _particles = new Particle[MaxParticles]; private readonly DebrisChunk[] _chunks = new DebrisChunk[MaxChunks];
    private int _particleCursor, _chunkCursor; private readonly Random _rng = new(99);
    public float Intensity { get; set; } = 1f; public Particle[] Particles => _particles; public DebrisChunk[] Chunks => _chunks;
    /// <summary>
    /// Overwrites the cursor slot whether it is live or not, so the oldest particle is dropped once
    /// 16000 are in use.
    /// </summary>
    public void Spawn(Particle p) => _particles[_particleCursor++ % MaxParticles] = p;
    public void SpawnBurst(Vector2 pos, int count, Color color, float speedMin, float speedMax, float sizeMin, float sizeMax, float lifeMin, float lifeMax, byte kind = 0) {
        // Count scales by Intensity and truncates, e.g. 10 at 0.55 gives 5; zero or negative
        // results spawn nothing.
        int actual = Math.Max(0, (int)(count * Intensity));
        for (int i = 0; i < actual; i++) { float a = (float)(_rng.NextDouble() * Math.PI * 2), s = speedMin + (float)_rng.NextDouble() * (speedMax - speedMin), l = lifeMin + (float)_rng.NextDouble() * (lifeMax - lifeMin);
            Spawn(new Particle { Position = pos, Velocity = new Vector2(MathF.Cos(a) * s, MathF.Sin(a) * s - 70), Color = color, Size = sizeMin + (float)_rng.NextDouble() * (sizeMax - sizeMin), Life = l, MaxLife = l, Kind = kind, Active = true }); }
    }
    public void SpawnChunk(Vector2 pos, float sizeX, float sizeY, Color color, Material material = Material.Stone) {
        int index = _chunkCursor++ % MaxChunks; _chunks[index].Pattern?.Dispose();
        // Sizes are raised to at least 12, but Mass uses the requested sizes, e.g. a 6 by 6
        // request gets mass 0.25.
        _chunks[index] = new DebrisChunk { Position = pos, Velocity = new Vector2((float)(_rng.NextDouble() - .5) * 70, 40 + (float)_rng.NextDouble() * 80), SizeX = Math.Max(12, sizeX), SizeY = Math.Max(12, sizeY), Rotation = 0, AngularVel = (float)(_rng.NextDouble() - .5) * 3, Color = color, Mass = sizeX * sizeY / 144f, Material = material, Active = true, Seed = _rng.Next() };
    }
    public void DisposeChunkPatterns() { for (int i = 0; i < MaxChunks; i++) { _chunks[i].Pattern?.Dispose(); _chunks[i].Pattern = null; } }
    /// <summary>
    /// Kind 1 falls at 1950 px/s² with no drag, while other kinds lose 2.6 times dt of their speed
    /// while alive. A particle spawned with Life of 0 or less never expires here.
    /// </summary>
    public void Update(float dt) { for (int i = 0; i < MaxParticles; i++) { ref var p = ref _particles[i]; if (!p.Active) continue; if (p.Kind == 1) p.Velocity.Y += 1950 * dt; else if (p.Life > 0) p.Velocity *= MathF.Max(0, 1 - 2.6f * dt); p.Position += p.Velocity * dt; if (p.Life > 0) { p.Life -= dt; if (p.Life <= 0) p.Active = false; } } }
    public void Clear() { DisposeChunkPatterns(); Array.Clear(_particles); Array.Clear(_chunks); _particleCursor = _chunkCursor = 0; }
}

public class ParticleRenderer : IDisposable {
    private readonly Texture2D _tex; public ParticleRenderer(GraphicsDevice gd) { _tex = new Texture2D(gd, 4, 4); var d = new Color[16]; Array.Fill(d, Color.White); _tex.SetData(d); }
    /// <summary>
    /// Alpha follows remaining life but never drops below 20%. The 4-pixel texture is scaled by
    /// Size/4, so each particle is Size pixels wide.
    /// </summary>
    public void Draw(SpriteBatch sb, ParticleManager pm) { foreach (var p in pm.Particles) { if (!p.Active) continue; var c = p.Color; if (p.Life > 0 && p.MaxLife > 0) c.A = (byte)(c.A * MathHelper.Clamp(p.Life / p.MaxLife, .2f, 1)); if (c.A > 0) sb.Draw(_tex, p.Position, null, c, 0, Vector2.Zero, new Vector2(p.Size / 4), SpriteEffects.None, 0); } }
    public void Dispose() => _tex.Dispose();
}
