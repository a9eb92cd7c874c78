/*
 * Keeps fixed pools of drifting motes and fog blobs; SetBiome loads the biome's profile and
 * reseeds them with random, biome-specific motion, Update advances them, and DrawFar and DrawNear
 * draw the far and near layers in separate sprite batches. Only the first _moteCount motes and
 * _fogCount blobs are ever updated or drawn; the rest of each array sits unused. The shared clock
 * _t drives the sway of motes and the pulse of fog. Both counts start at zero, so nothing moves or
 * draws until SetBiome has been called, and Clear returns the manager to that idle state.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Melreren.Core;
using Melreren.World;

namespace Melreren.Ambience;

/// <summary>Drifting motes and slow fog banks on two parallax layers, tinted by the current biome.</summary>
public sealed class AmbientEffectManager
{
    /// <summary>
    /// Size of the mote pool; Reseed activates between 45% and 100% of it, depending on the
    /// profile's density.
    /// </summary>
    const int MaxMotes = 130;
    const int MaxFog = 7;
    /// <summary>
    /// Parallax factors, passed both to Wrap and to ParallaxTransform in the draw methods, so a
    /// layer's wrap box follows the same camera offset that the layer is drawn with.
    /// </summary>
    const float FarFactor = 0.5f;
    const float NearFactor = 0.82f;

    struct Mote
    {
        public Vector2 Pos;
        public float Size;
        public float Alpha;
        public float SpeedX;
        public float SpeedY;
        public float Phase;
        public byte Layer; // 0 = far, 1 = near
    }

    struct FogBlob
    {
        public Vector2 Pos;
        public float Size;
        public float SpeedX;
        public float Alpha;
    }

    readonly Mote[] _motes = new Mote[MaxMotes];
    readonly FogBlob[] _fog = new FogBlob[MaxFog];
    readonly Random _rng = new(90210);
    /// <summary>
    /// -1 matches no defined biome, so the first SetBiome call always reseeds.
    /// </summary>
    BiomeId _biome = (BiomeId)(-1);
    int _moteCount;
    int _fogCount;
    AmbientProfile _profile;
    float _t;

    public void SetBiome(BiomeId id)
    {
        // Skips reseeding only when the biome is unchanged and motes are already active; after
        // Clear the count is 0, so the same biome reseeds.
        if (id == _biome && _moteCount > 0) return;
        _biome = id;
        _profile = AmbientProfile.For(id);
        Reseed();
    }

    void Reseed()
    {
        // Example: AshFields density 0.34 gives 130 × 0.637 = 82.8, truncated to 82 motes; the
        // default profile's density 0.8 gives 115.
        _moteCount = (int)(MaxMotes * (0.45f + 0.55f * _profile.Density));
        // Every slot is seeded, not only the active ones.
        for (int i = 0; i < MaxMotes; i++) SeedMote(i);
        // A density from 0 to 1 gives 3 to 7 blobs; for example, 0.34 gives 4.36, truncated to 4.
        _fogCount = (int)(3f + 4f * _profile.Density);
        for (int i = 0; i < MaxFog; i++) SeedFog(i);
    }

    float NextFloat() => (float)_rng.NextDouble();

    void SeedMote(int i)
    {
        Mote mote;
        // Spawns in a fixed box from -300 to 1900 in X and -250 to 850 in Y; Wrap then pulls each
        // mote into the box around the camera view.
        mote.Pos = new Vector2(NextFloat() * 2200f - 300f, NextFloat() * 1100f - 250f);
        // About 45% of motes go to the far layer.
        mote.Layer = (byte)(_rng.NextDouble() < 0.45f ? 0 : 1);
        mote.Phase = NextFloat() * MathHelper.TwoPi;
        // AshFields and FrozenHollow drift with positive SpeedY, RottingGarden uses negative
        // SpeedY, StormFoundry gets fast sideways gusts, and any other biome drifts in every
        // direction.
        switch (_biome)
        {
            case BiomeId.AshFields:
                mote.Size = 2f + NextFloat() * 3f;
                mote.Alpha = 50f + NextFloat() * 80f;
                mote.SpeedX = (NextFloat() - 0.5f) * 46f;
                mote.SpeedY = 14f + NextFloat() * 26f;
                break;
            case BiomeId.FrozenHollow:
                mote.Size = 2f + NextFloat() * 3.5f;
                mote.Alpha = 70f + NextFloat() * 90f;
                mote.SpeedX = (NextFloat() - 0.5f) * 60f;
                mote.SpeedY = 10f + NextFloat() * 20f;
                break;
            case BiomeId.RottingGarden:
                mote.Size = 2f + NextFloat() * 3f;
                mote.Alpha = 45f + NextFloat() * 80f;
                mote.SpeedX = (NextFloat() - 0.5f) * 36f;
                mote.SpeedY = -(12f + NextFloat() * 22f);
                break;
            case BiomeId.StormFoundry:
                mote.Size = 1.5f + NextFloat() * 2.5f;
                mote.Alpha = 80f + NextFloat() * 100f;
                // The sign is a coin flip and the magnitude runs from 90 to 250.
                mote.SpeedX = (NextFloat() < 0.5f ? -1f : 1f) * (90f + NextFloat() * 160f);
                mote.SpeedY = 8f + NextFloat() * 24f;
                break;
            default:
                mote.Size = 2.5f + NextFloat() * 4f;
                mote.Alpha = 50f + NextFloat() * 80f;
                mote.SpeedX = (NextFloat() - 0.5f) * 30f;
                mote.SpeedY = (NextFloat() - 0.5f) * 26f;
                break;
        }
        _motes[i] = mote;
    }

    void SeedFog(int i)
    {
        FogBlob blob;
        blob.Pos = new Vector2(NextFloat() * 2000f - 200f, NextFloat() * 900f - 100f);
        blob.Size = 480f + NextFloat() * 420f;
        blob.SpeedX = (NextFloat() - 0.5f) * 26f;
        // With density 0.34 the base is 13.44, so alpha lands between about 9.4 and 17.5.
        blob.Alpha = (8f + 16f * _profile.Density) * (0.7f + NextFloat() * 0.6f);
        _fog[i] = blob;
    }

    public void Update(float dt, Camera2D cam)
    {
        // A zero or negative dt leaves _t unchanged, so sway and pulse freeze as well.
        if (_moteCount <= 0 || dt <= 0f) return;
        _t += dt;

        for (int i = 0; i < _moteCount; i++)
        {
            ref Mote mote = ref _motes[i];
            // The far layer sways more slowly than the near layer, at 0.9 against 1.4 radians per
            // second.
            float sway = MathF.Sin(_t * (mote.Layer == 0 ? 0.9f : 1.4f) + mote.Phase);
            mote.Pos.X += (mote.SpeedX + sway * 14f) * dt;
            mote.Pos.Y += (mote.SpeedY + MathF.Cos(_t * 1.1f + mote.Phase) * 8f) * dt;
            Wrap(mote.Layer, ref mote.Pos, cam);
        }

        for (int i = 0; i < _fogCount; i++)
        {
            ref FogBlob blob = ref _fog[i];
            blob.Pos.X += blob.SpeedX * dt;
            // Fog wraps across a fixed 2800-unit span from -700 to 2100 and does not follow the
            // camera.
            if (blob.Pos.X < -700f) blob.Pos.X += 2800f;
            else if (blob.Pos.X > 2100f) blob.Pos.X -= 2800f;
        }
    }

    /// <summary>Keeps a mote inside a padded box around the view of its parallax layer.</summary>
    static void Wrap(byte layer, ref Vector2 pos, Camera2D cam)
    {
        float factor = layer == 0 ? FarFactor : NearFactor;
        // The half-extent is half the visible world width, widened by 35% and then by 120 units; a
        // 1280-wide viewport at zoom 1 gives 984.
        float halfWidth = cam.ViewportWidth / (2f * cam.Zoom) * 1.35f + 120f;
        float halfHeight = cam.ViewportHeight / (2f * cam.Zoom) * 1.35f + 120f;
        float centerX = cam.Position.X * factor;
        float centerY = cam.Position.Y * factor;

        // Each call shifts the mote by one full box width, so a mote far outside the box is
        // brought back over several calls.
        if (pos.X < centerX - halfWidth) pos.X += halfWidth * 2f;
        else if (pos.X > centerX + halfWidth) pos.X -= halfWidth * 2f;

        if (pos.Y < centerY - halfHeight) pos.Y += halfHeight * 2f;
        else if (pos.Y > centerY + halfHeight) pos.Y -= halfHeight * 2f;
    }

    public void DrawFar(SpriteBatch sb, Texture2D white, Camera2D cam, BlendState alpha)
    {
        if (_moteCount <= 0) return;
        Color fog = _profile.Fog;
        // Opens and ends its own batch on sb, so this must be called outside any other Begin/End
        // pair on sb.
        sb.Begin(SpriteSortMode.Deferred, alpha, null, null, null, null, cam.ParallaxTransform(FarFactor));
        for (int i = 0; i < _moteCount; i++)
        {
            ref Mote mote = ref _motes[i];
            if (mote.Layer != 0) continue;
            // The largest seeded alpha, 180, becomes 108 here.
            byte a = (byte)Math.Clamp((int)(mote.Alpha * 0.6f), 0, 255);
            var color = new Color(fog.R, fog.G, fog.B, a);
            float scale = mote.Size / 4f;
            sb.Draw(white, mote.Pos, null, color, 0f, Vector2.Zero, new Vector2(scale, scale), SpriteEffects.None, 0f);
        }
        sb.End();
    }

    public void DrawNear(SpriteBatch sb, Texture2D white, Texture2D glow, Camera2D cam, BlendState alpha)
    {
        if (_moteCount <= 0) return;
        Color fog = _profile.Fog;
        sb.Begin(SpriteSortMode.Deferred, alpha, null, null, null, null, cam.ParallaxTransform(NearFactor));
        for (int i = 0; i < _moteCount; i++)
        {
            ref Mote mote = ref _motes[i];
            if (mote.Layer != 1) continue;
            byte a = (byte)Math.Clamp((int)(mote.Alpha * 0.62f), 0, 255);
            var color = new Color(fog.R, fog.G, fog.B, a);
            float scale = mote.Size / 4f;
            sb.Draw(white, mote.Pos, null, color, 0f, Vector2.Zero, new Vector2(scale, scale), SpriteEffects.None, 0f);
        }

        for (int i = 0; i < _fogCount; i++)
        {
            ref FogBlob blob = ref _fog[i];
            // The pulse swings between 0.6 and 1.0, and the i × 1.7 term puts each blob at a
            // different phase.
            float pulse = 0.8f + 0.2f * MathF.Sin(_t * 0.4f + i * 1.7f);
            // With density at most 1, the largest seeded alpha is 31.2, giving about 17 here, so
            // the cap of 28 is not reached.
            byte a = (byte)Math.Clamp((int)(blob.Alpha * pulse * 0.55f), 0, 28);
            var color = new Color(fog.R, fog.G, fog.B, a);
            float scale = blob.Size / 64f;
            // If glow is 64 pixels across, the origin centers it on Pos and Size becomes its drawn
            // width.
            sb.Draw(glow, blob.Pos, null, color, 0f, new Vector2(32f, 32f), new Vector2(scale, scale), SpriteEffects.None, 0f);
        }
        sb.End();
    }

    /// <summary>
    /// Leaves the array contents in place; Update and both draw methods stop until SetBiome
    /// reseeds.
    /// </summary>
    public void Clear()
    {
        _moteCount = 0;
        _fogCount = 0;
    }
}

/// <summary>Per-biome ambient tint, darkness, fog color and particle density.</summary>
public struct AmbientProfile
{
    public Color Tint { get; }
    public float Occlusion { get; }
    public Color Fog { get; }
    public float Density { get; }

    AmbientProfile(Color tint, float occlusion, Color fog, float density)
    {
        Tint = tint;
        Occlusion = occlusion;
        Fog = fog;
        Density = density;
    }

    /// <summary>
    /// Copies the profile and replaces only the occlusion.
    /// </summary>
    public AmbientProfile Brightened(float occlusion) => new(Tint, occlusion, Fog, Density);

    /// <summary>
    /// The default arm covers TheVoid and any other value.
    /// </summary>
    public static AmbientProfile For(BiomeId id) => id switch
    {
        BiomeId.AshFields => new AmbientProfile(new Color(16, 12, 22), 0.87f, new Color(116, 88, 138), 0.34f),
        BiomeId.FrozenHollow => new AmbientProfile(new Color(22, 32, 52), 0.74f, new Color(150, 180, 230), 0.6f),
        BiomeId.RottingGarden => new AmbientProfile(new Color(20, 34, 18), 0.78f, new Color(140, 190, 100), 0.7f),
        BiomeId.StormFoundry => new AmbientProfile(new Color(26, 28, 36), 0.76f, new Color(160, 170, 200), 0.45f),
        _ => new AmbientProfile(new Color(14, 12, 26), 0.88f, new Color(150, 90, 210), 0.8f),
    };
}
