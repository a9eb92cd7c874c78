using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Melreren.Ambience;
using Melreren.Core;

namespace Melreren.Rendering
{
    /// <summary>
    /// Half-resolution darkness map for world lighting and ambience.
    ///
    /// RenderDarknessMap fills the map with the ambient overlay, then punches a soft radial hole at
    /// each light (world-space, camera transform applied; reverse-subtract on alpha). Composite
    /// alpha-blends the map over the already-drawn scene (screen space) — everything outside every
    /// light's radius stays dim.
    /// </summary>
    public class LightingRenderer : IDisposable
    {
        private const int GlowSize = 64;

        private readonly GraphicsDevice _gd;
        private readonly Texture2D _glow;
        private RenderTarget2D _map;
        private int _w, _h;

        public Texture2D GlowTexture => _glow;

        public LightingRenderer(GraphicsDevice gd)
        {
            _gd = gd;
            _glow = CreateGlowTexture(gd);
        }

        /// <summary>
        /// Fills the offscreen map with the ambient overlay, then punches one soft radial hole per
        /// light. Runs its own Begin/End — must not execute between other Begin/End passes. Restores
        /// render targets and viewport when done.
        /// </summary>
        public void RenderDarknessMap(SpriteBatch sb, Camera2D cam, LightManager lights, AmbientProfile ambient)
        {
            EnsureSize(cam.ViewportWidth, cam.ViewportHeight);
            // EnsureSize always leaves a map, so this only bails after Dispose nulled it.
            if (_map is null) return;

            // Saved before switching targets so the finally block can put back whatever the caller
            // had bound, even if drawing throws.
            var prevTargets = _gd.GetRenderTargets();
            var prevViewport = _gd.Viewport;
            _gd.SetRenderTarget(_map);
            _gd.Viewport = new Viewport(0, 0, _w, _h);
            try
            {
                // Half-resolution matches the map, so scale the shared world→screen transform down by 0.5
                var transform = cam.ViewTransform() * Matrix.CreateScale(0.5f);

                // Occlusion 0..1 becomes the map's darkness alpha; 0.6 gives 153, and out-of-range
                // values clamp.
                var a = (byte)Math.Clamp((int)(255f * ambient.Occlusion), 0, 255);
                _gd.Clear(new Color(ambient.Tint.R, ambient.Tint.G, ambient.Tint.B, a));

                // PunchBlend keeps the map's colour and subtracts each glow's alpha from the map
                // alpha, so lights carve holes rather than add brightness.
                sb.Begin(SpriteSortMode.Deferred, PunchBlend, null, null, null, null, transform);
                var arr = lights.Lights;
                for (var i = 0; i < lights.Count; i++)
                {
                    var l = arr[i];
                    // A light of Radius 32 gives scale 0.5; doubled to 1.0 the 64px sprite spans
                    // 64px, i.e. 32 each side of centre.
                    var scale = l.Radius / GlowSize;   // glow sprite is GlowSize px across; Radius is its half-extent
                    // Intensity sets how much darkness the hole removes; 1 clears the centre
                    // fully, 0 leaves it dark.
                    var li = (byte)Math.Clamp((int)(255f * l.Intensity), 0, 255);
                    sb.Draw(_glow, l.Position, null, new Color((byte)255, (byte)255, (byte)255, li), 0f, new Vector2(GlowSize / 2f, GlowSize / 2f), new Vector2(scale * 2f, scale * 2f), SpriteEffects.None, 0f);
                }
                sb.End();
            }
            finally
            {
                _gd.Viewport = prevViewport;
                _gd.SetRenderTargets(prevTargets);
            }
        }

        /// <summary>
        /// Alpha-blends the darkness map over the scene in screen space. Ends the caller's open batch,
        /// draws the map in a batch of its own and ends that too, so no batch is left open afterwards.
        /// </summary>
        public void Composite(SpriteBatch sb, Camera2D cam)
        {
            if (_map is null) return;
            // Assumes the caller has a batch open; ending it first flushes the scene so the map
            // lands on top.
            sb.End();
            sb.Begin(SpriteSortMode.Deferred, Alpha, null, null, null, null, Matrix.Identity);
            // The half-size map is stretched back over the full viewport, which softens the hole
            // edges further.
            sb.Draw(_map, new Rectangle(0, 0, cam.ViewportWidth, cam.ViewportHeight), Color.White);
            sb.End();
        }

        private void EnsureSize(int vw, int vh)
        {
            // Halving with a floor of 1 keeps a zero or one-pixel viewport from creating an empty
            // render target.
            var w = Math.Max(1, vw / 2);
            var h = Math.Max(1, vh / 2);
            if (_map is not null && _w == w && _h == h) return;
            // The old target is released before replacement so resizes don't leak GPU memory.
            _map?.Dispose();
            (_w, _h) = (w, h);
            _map = new RenderTarget2D(_gd, w, h, false, SurfaceFormat.Color, DepthFormat.None);
        }

        private static Texture2D CreateGlowTexture(GraphicsDevice gd)
        {
            var tex = new Texture2D(gd, GlowSize, GlowSize);
            var pixels = new Color[GlowSize * GlowSize];
            for (var y = 0; y < GlowSize; y++)
            {
                for (var x = 0; x < GlowSize; x++)
                {
                    // Pixel centers in [-1, 1]; distance 1 is the edge inscribed in the square.
                    var nx = ((x + 0.5f) / GlowSize) * 2f - 1f;
                    var ny = ((y + 0.5f) / GlowSize) * 2f - 1f;
                    var d = MathF.Sqrt(nx * nx + ny * ny);
                    // Pixels beyond the inscribed circle clamp to zero, so the square's corners
                    // are fully transparent.
                    var f = MathHelper.Clamp(1f - d, 0f, 1f);
                    f = f * f * (3f - 2f * f);   // smoothstep: eased, full in the middle, zero at the rim
                    f *= f;                       // then square it for a tighter core, gentler rim
                    pixels[y * GlowSize + x] = new Color(1f, 1f, 1f, f);
                }
            }
            tex.SetData(pixels);
            return tex;
        }

        public void Dispose()
        {
            _map?.Dispose();
            _map = null;
            _glow.Dispose();
            // The blend states belong to this instance, so they are disposed with it and can't be
            // used afterwards.
            PunchBlend.Dispose();
            Alpha.Dispose();
            AdditiveGlow.Dispose();
        }

        // Darkness-map blend states. Alpha is the screen composite's straight alpha blend.
        private readonly BlendState PunchBlend = new() { ColorSourceBlend = Blend.Zero, ColorDestinationBlend = Blend.One, AlphaSourceBlend = Blend.One, AlphaDestinationBlend = Blend.One, AlphaBlendFunction = BlendFunction.ReverseSubtract };
        public readonly BlendState Alpha = new() { ColorSourceBlend = Blend.SourceAlpha, ColorDestinationBlend = Blend.InverseSourceAlpha, AlphaSourceBlend = Blend.One, AlphaDestinationBlend = Blend.InverseSourceAlpha };
        public readonly BlendState AdditiveGlow = new() { ColorSourceBlend = Blend.SourceAlpha, ColorDestinationBlend = Blend.One, AlphaSourceBlend = Blend.Zero, AlphaDestinationBlend = Blend.One };
    }
}
