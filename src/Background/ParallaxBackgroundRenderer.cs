using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Melreren.Core;

namespace Melreren.Background;

/// <summary>
/// Ash Fields rebuilt as presentation-only background storytelling: each room
/// gets one composed fallen-empire world made from distant ruins, broken colossal
/// bodies and drifting ash. The camera parallaxes these layers, and a subtle
/// shake response adds motion without touching gameplay state.
/// Not intended to look loud; it should read as a quiet backdrop under combat.
/// </summary>
public sealed class ParallaxBackgroundRenderer : IDisposable
{
    // Premultiplied alpha so soft PNG edges fade instead of halos.
    private readonly BlendState PremultipliedAlpha = new()
    {
        ColorSourceBlend = Blend.One,
        ColorDestinationBlend = Blend.InverseSourceAlpha,
        AlphaSourceBlend = Blend.One,
        AlphaDestinationBlend = Blend.InverseSourceAlpha,
    };

    // Linear clamp keeps hand-drawn art smooth when downscaled and prevents
    // wrapped layers from showing bright seams.
    private readonly SamplerState LinearClamp = new()
    {
        Filter = TextureFilter.Linear,
        AddressU = TextureAddressMode.Clamp,
        AddressV = TextureAddressMode.Clamp,
    };

    private readonly Dictionary<string, Texture2D> _textures = new();
    private BackgroundComposition? _composition;

    // Independent atmosphere drift + cached frame anchor (decoupled from the
    // camera pan, which only supplies lookaround motion).
    private Vector2 _atmosphereDrift;
    private Vector2 _frameAnchor;
    private Rectangle _roomBounds;
    private float _driftSpeed;

    private const float CoverageMargin = 96f;
    private const float FrameMaxOffset = 56f;
    private const bool ForegroundEnabled = false;

    /// <summary>
    /// Loads the full static Ash Fields background asset set. Assets are fixed
    /// for the whole level, so this only needs to run once.
    /// </summary>
    public void LoadTextures(ContentManager content)
    {
        foreach (var layer in AshFieldsBackgroundDefinition.Layers)
        {
            foreach (var asset in layer.Assets)
            {
                // Layers may share asset names; each one is loaded only once.
                if (!_textures.ContainsKey(asset))
                {
                    _textures[asset] = content.Load<Texture2D>($"Backgrounds/AshFields/{asset}");
                }
            }
        }
    }

    /// <summary>
    /// Rebuilds the per-room composition once for the room.
    /// Selection and variation happen here, not during Draw.
    /// </summary>
    public void NewComposition(Random rng, Vector2 cameraPosition, Rectangle roomBounds)
    {
        // The camera position is stored as the anchor for frame lag and tile alignment for the
        // rest of this room.
        _frameAnchor = cameraPosition;
        _roomBounds = roomBounds;

        // The layer order here must match the definition's Layers order, since Draw and the
        // toggles work by index.
        var far = BuildLayer(AshFieldsBackgroundDefinition.Layers[0], rng);
        var distant = BuildLayer(AshFieldsBackgroundDefinition.Layers[1], rng);
        var atmosphere = BuildLayer(AshFieldsBackgroundDefinition.Layers[2], rng);
        var midground = BuildLayer(AshFieldsBackgroundDefinition.Layers[3], rng);
        var foreground = BuildLayer(AshFieldsBackgroundDefinition.Layers[4], rng);

        _composition = new BackgroundComposition(far, distant, atmosphere, midground, foreground);
        _atmosphereDrift = Vector2.Zero;

        // Drift speed is 0.5 to 3.0 texture pixels per second, in a random direction.
        var speed = 0.5f + (float)rng.NextDouble() * 2.5f;
        // Speed is never zero here, so Update's zero check only skips drift before the first
        // composition.
        _driftSpeed = rng.Next(2) == 0 ? -speed : speed;
    }

    private BackgroundLayer BuildLayer(BackgroundLayerConfig cfg, Random rng)
    {
        // Every asset this picks must already be loaded by LoadTextures, or the dictionary lookup
        // throws.
        var assetPath = cfg.Assets[rng.Next(cfg.Assets.Length)];
        var texture = _textures[assetPath];

        return new BackgroundLayer
        {
            Name = cfg.Name,
            AssetName = assetPath[(assetPath.LastIndexOf('/') + 1)..],
            Texture = texture,
            ParallaxFactor = cfg.Parallax,
            BaseOffset = new Vector2(
                (float)(rng.NextDouble() * 2d - 1d) * cfg.OffsetXMax,
                (float)(rng.NextDouble() * 2d - 1d) * cfg.OffsetYMax),
            Opacity = (float)(cfg.OpacityMin + rng.NextDouble() * (cfg.OpacityMax - cfg.OpacityMin)),
            Brightness = (float)(cfg.BrightnessMin + rng.NextDouble() * (cfg.BrightnessMax - cfg.BrightnessMin)),
            Scale = 1f,
            Visible = true,
            RepeatX = cfg.RepeatX,
            RepeatY = cfg.RepeatY,
            Frame = cfg.Frame,
            MirrorAlternate = cfg.MirrorAlternate,
            BaseMirror = cfg.RandomMirrorBase && rng.Next(2) == 0,
        };
    }

    public void Update(float dt)
    {
        if (_composition is null || _driftSpeed == 0f) return;

        var tex = _composition.Atmosphere.Texture;
        if (tex is null) return;

        _atmosphereDrift.X += _driftSpeed * dt;
        // A floor of 1 keeps the modulo from dividing by zero when the texture width or scale is
        // zero.
        var w = System.Math.Max(1f, tex.Width * _composition.Atmosphere.Scale);
        // Double modulo wraps a negative drift into [0, w) as well as a positive one: with w =
        // 512, -10 becomes ((-10 % 512) + 512) % 512 = 502, so the drift stays bounded however
        // long the room runs.
        _atmosphereDrift.X = ((_atmosphereDrift.X % w) + w) % w;
    }

    public void DrawBack(SpriteBatch sb, Camera2D camera)
    {
        if (_composition is null) return;

        // Only the first four layers are drawn here: far, distant, atmosphere and midground. The
        // foreground at index 4 is left out, as DrawFront says.
        for (int i = 0; i < 4; i++)
        {
            DrawLayer(sb, _composition.Layers[i], camera);
        }
    }

    public void DrawFront(SpriteBatch sb, Camera2D camera)
    {
        // Low-contrast foreground occlusion is intentionally disabled;
        // mist stays in the background stack.
    }

    private void DrawLayer(SpriteBatch sb, BackgroundLayer layer, Camera2D cam)
    {
        if (!layer.Visible || layer.Texture is null) return;

        float fx = layer.ParallaxFactor;
        float fy = fx * 0.5f;
        var pos = cam.Position;
        float halfW = cam.ViewportWidth / (2f * cam.Zoom);
        float halfH = cam.ViewportHeight / (2f * cam.Zoom);
        Vector2 shake = cam.ShakeOffset;

        // Camera pan and shake are both scaled by the layer's parallax factor, so a layer with
        // factor 0.2 moves a fifth as far as the world and shakes a fifth as hard; vertical motion
        // uses half the horizontal factor.
        var transform =
            Matrix.CreateTranslation(-pos.X * fx, -pos.Y * fy, 0) *
            Matrix.CreateScale(cam.Zoom) *
            Matrix.CreateTranslation(cam.ViewportWidth / 2f + shake.X * fx, cam.ViewportHeight / 2f + shake.Y * fy, 0);

        float left = pos.X * fx - halfW - CoverageMargin;
        float right = pos.X * fx + halfW + CoverageMargin;
        float top = pos.Y * fy - halfH - CoverageMargin;
        float bottom = pos.Y * fy + halfH + CoverageMargin;

        float brightness = System.Math.Clamp(layer.Brightness, 0f, 1f);
        float alpha = System.Math.Clamp(layer.Opacity, 0f, 1f);
        // Colour channels are pre-multiplied by alpha to match the One / InverseSourceAlpha blend;
        // brightness 0.8 at opacity 0.5 gives rgb 0.4 with alpha 0.5.
        float c = brightness * alpha;
        var color = new Color(c, c, c, alpha);

        var baseEffects = layer.BaseMirror ? SpriteEffects.FlipHorizontally : SpriteEffects.None;
        // Each layer opens its own batch because the transform differs per parallax factor, so
        // layers draw back to front in call order.
        sb.Begin(SpriteSortMode.Deferred, PremultipliedAlpha, LinearClamp, null, null, null, transform);

        if (layer.Frame)
        {
            // One subtly biased wall/frame around the current room.
            DrawFrameLayer(sb, layer, cam, pos, fx, fy, halfW, halfH, color, baseEffects);
        }
        else if (!layer.RepeatX && !layer.RepeatY)
        {
            // Far silhouettes and central subjects are COVER-scaled to the room
            // bounds + coverage margin (never a flat screen-relative band) so
            // biased offsets and background motion cannot expose the viewport
            // edge or a blank plane.
            DrawRoomCoverLayer(sb, layer, fx, fy, halfW, halfH, color, baseEffects);
        }
        else
        {
            // Seamless spiral/arc horizon layers tile, so the source art stays
            // native resolution and is never stretched to one matte tone.
            DrawRepeatedLayer(sb, layer, cam, fx, fy, left, right, top, bottom, color, baseEffects);
        }

        sb.End();
    }

    // Single piece covering the room area with a coverage margin: source art
    // scaled to fit the room box (cover), centered at the biased room point.
    private void DrawRoomCoverLayer(SpriteBatch sb, BackgroundLayer layer, float fx, float fy, float halfW, float halfH, Color color, SpriteEffects effects)
    {
        // The box spans the whole room plus half a view and the margin on each side, so the cover
        // image stays under the view wherever the camera sits in the room.
        float left = _roomBounds.Left * fx - halfW - CoverageMargin;
        float right = _roomBounds.Right * fx + halfW + CoverageMargin;
        float top = _roomBounds.Top * fy - halfH - CoverageMargin;
        float bottom = _roomBounds.Bottom * fy + halfH + CoverageMargin;

        float spanW = System.Math.Max(1f, right - left);
        float spanH = System.Math.Max(1f, bottom - top);
        // Cover fit takes the larger of the two ratios so both spans are filled; the other axis
        // overflows instead of leaving a gap.
        float fit = System.Math.Max(spanW / layer.Texture.Width, spanH / layer.Texture.Height) * layer.Scale;

        float texW = layer.Texture.Width * fit;
        float texH = layer.Texture.Height * fit;
        float centerX = ((left + right) * 0.5f) + layer.BaseOffset.X;
        float centerY = ((top + bottom) * 0.5f) + layer.BaseOffset.Y;

        sb.Draw(layer.Texture, new Vector2(centerX - texW * 0.5f, centerY - texH * 0.5f), null, color, 0f, Vector2.Zero, fit, effects, 0f);
    }

    // One fallen-empire wall around the current room. Tight
    // camera-relative parallax plus a strict motion clamp keep the room readable;
    // the frame is sized to cover the viewport plus its small bias travel.
    private void DrawFrameLayer(SpriteBatch sb, BackgroundLayer layer, Camera2D cam, Vector2 p, float fx, float fy, float halfW, float halfH, Color color, SpriteEffects effects)
    {
        // These hold the full view size in world units, not half of it, since halfW is already
        // half the view.
        float halfRoomW = halfW * 2f;
        float halfRoomH = halfH * 2f;

        var relativeMove = new Vector2(
            -(p.X - _frameAnchor.X) * fx,
            -(p.Y - _frameAnchor.Y) * fy);
        relativeMove.X = System.Math.Clamp(relativeMove.X, -FrameMaxOffset, FrameMaxOffset);
        // Vertical travel is held to a fixed 28 units, half of FrameMaxOffset.
        relativeMove.Y = System.Math.Clamp(relativeMove.Y, -28f, 28f);

        float coverageMarginW = 304f; // 2 * (144 + 8) display coverage.

        // The height term adds a 96-unit margin on each side plus the largest horizontal travel,
        // so the clamped movement cannot uncover an edge.
        float frameFit = System.Math.Max(
            (halfRoomW + coverageMarginW) / layer.Texture.Width,
            (halfRoomH + 2f * 96f + FrameMaxOffset) / layer.Texture.Height)
            * layer.Scale;

        float texW = layer.Texture.Width * frameFit;
        float texH = layer.Texture.Height * frameFit;

        // Centring on the parallaxed camera point keeps the frame on screen; relativeMove only
        // adds the bounded lag since the room began.
        var center = new Vector2(p.X * fx + relativeMove.X, p.Y * fy + relativeMove.Y);
        sb.Draw(layer.Texture, new Vector2(center.X - texW * 0.5f, center.Y - texH * 0.5f), null, color, 0f, Vector2.Zero, frameFit, effects, 0f);
    }

    // Seamless horizon/detail layers: native-resolution art repeats and mirrors
    // to fill the moving box instead of being stretched up to one matte color.
    private void DrawRepeatedLayer(SpriteBatch sb, BackgroundLayer layer, Camera2D cam, float fx, float fy, float left, float right, float top, float bottom, Color color, SpriteEffects baseEffects)
    {
        // Tiles are scaled so one texture is exactly one view tall at the current zoom; the zoom
        // floor of 0.001 keeps a zero zoom from dividing by zero.
        float screenWorldPerPixel = cam.ViewportHeight / System.Math.Max(0.001f, cam.Zoom) / System.Math.Max(1f, layer.Texture.Height);
        float scale = System.Math.Max(0.001f, screenWorldPerPixel * layer.Scale);
        float tileW = System.Math.Max(1f, layer.Texture.Width * scale);
        float tileH = System.Math.Max(1f, layer.Texture.Height * scale);
        // Only a layer named exactly "Atmosphere" receives the drift, which is stored in texture
        // pixels and converted to world units here.
        float driftX = layer.Name == "Atmosphere" ? _atmosphereDrift.X * scale : 0f;
        // Tiles line up on the room's opening camera anchor rather than the live camera, so the
        // grid stays fixed in parallax space while the camera pans over it.
        float originX = _frameAnchor.X * fx - (tileW * 0.5f) + layer.BaseOffset.X + driftX;
        float originY = _frameAnchor.Y * fy - (tileH * 0.5f) + layer.BaseOffset.Y;

        // A non-repeating axis collapses to the single tile index 0; floor and ceiling add a tile
        // at each end so partly visible tiles still draw.
        int minTileX = layer.RepeatX ? (int)System.MathF.Floor((left - originX) / tileW) : 0;
        int maxTileX = layer.RepeatX ? (int)System.MathF.Ceiling((right - originX) / tileW) : 0;
        int minTileY = layer.RepeatY ? (int)System.MathF.Floor((top - originY) / tileH) : 0;
        int maxTileY = layer.RepeatY ? (int)System.MathF.Ceiling((bottom - originY) / tileH) : 0;

        for (int tx = minTileX; tx <= maxTileX; tx++)
        {
            var effects = baseEffects;
            // Odd tile columns flip against the base mirror, so neighbouring copies meet at
            // mirrored edges; negative odd indices count too because the test uses the low bit.
            if (layer.MirrorAlternate && (tx & 1) != 0)
            {
                effects ^= SpriteEffects.FlipHorizontally;
            }

            for (int ty = minTileY; ty <= maxTileY; ty++)
            {
                sb.Draw(layer.Texture, new Vector2(originX + tx * tileW, originY + ty * tileH), null, color, 0f, Vector2.Zero, scale, effects, 0f);
            }
        }
    }

    public bool LayerVisible(int index)
    {
        // Before a composition exists every layer reports visible, so the debug toggles read "on"
        // by default.
        if (_composition is null || index < 0 || index >= _composition.Layers.Length) return true;
        return _composition.Layers[index].Visible;
    }

    public void SetLayerVisible(int index, bool visible)
    {
        if (_composition is null || index < 0 || index >= _composition.Layers.Length) return;
        _composition.Layers[index].Visible = visible;
    }

    public void DrawDebug(SpriteBatch sb, SpriteFont font)
    {
        if (_composition is null) return;

        sb.Begin();

        var p = new Vector2(16f, 16f);
        var header = new Color(200, 170, 255);
        var layerColor = new Color(140, 220, 255);
        var offColor = new Color(110, 118, 138);

        sb.DrawString(font, "ASH FIELDS BACKGROUND", p, header);
        p.Y += font.LineSpacing + 4f;

        foreach (var l in _composition.Layers)
        {
            var line = $"{l.Name.ToUpper()}: {l.AssetName}  [{(l.Visible ? "on" : "off")}]";
            sb.DrawString(font, line, p, l.Visible ? layerColor : offColor);
            p.Y += font.LineSpacing;
        }

        p.Y += 4f;
        sb.DrawString(font, "[F8] overlay   [D1-D5] toggle layers", p, new Color(150, 150, 170));

        sb.End();
    }

    public void Dispose()
    {
        // Textures belong to the ContentManager, so they are only dropped here, not disposed.
        _composition = null;
        _textures.Clear();
        PremultipliedAlpha.Dispose();
        LinearClamp.Dispose();
    }
}
