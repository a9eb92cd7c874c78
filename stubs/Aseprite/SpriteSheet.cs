// Stand-in for MonoGame.Aseprite (not served by any registry here): a texture atlas of composed
// frames, and animated sprites that play a tag's frames by their durations.
using AsepriteDotNet.Aseprite;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace MonoGame.Aseprite;

public sealed class TextureRegion
{
    public Texture2D Texture { get; }
    public Rectangle Bounds { get; }

    public TextureRegion(Texture2D texture, Rectangle bounds) { Texture = texture; Bounds = bounds; }
}

/// <summary>One texture holding every frame of the file, a region per frame.</summary>
public sealed class TextureAtlas
{
    public Texture2D Texture { get; }
    public IReadOnlyList<TextureRegion> Regions { get; }

    public TextureAtlas(Texture2D texture, IReadOnlyList<TextureRegion> regions) { Texture = texture; Regions = regions; }
}

public sealed class AnimationFrame
{
    /// <summary>The frame's index in the whole sheet, not within its tag.</summary>
    public int FrameIndex { get; }
    public TextureRegion TextureRegion { get; }
    public TimeSpan Duration { get; }

    public AnimationFrame(int frameIndex, TextureRegion region, TimeSpan duration)
    {
        FrameIndex = frameIndex; TextureRegion = region; Duration = duration;
    }
}

public sealed class SpriteSheet
{
    private readonly IReadOnlyList<TimeSpan> _durations;
    private readonly Dictionary<string, (int From, int To)> _tags;

    public TextureAtlas TextureAtlas { get; }

    public SpriteSheet(TextureAtlas atlas, IReadOnlyList<TimeSpan> durations, Dictionary<string, (int From, int To)> tags)
    {
        TextureAtlas = atlas; _durations = durations; _tags = tags;
    }

    /// <summary>A sprite over the tag's frames, or null when the sheet has no such tag.</summary>
    public AnimatedSprite? CreateAnimatedSprite(string tag)
    {
        if (!_tags.TryGetValue(tag, out var range)) return null;
        var frames = new List<AnimationFrame>();
        for (int i = range.From; i <= range.To && i < _durations.Count; i++)
            frames.Add(new AnimationFrame(i, TextureAtlas.Regions[i], _durations[i]));
        return new AnimatedSprite(frames);
    }
}

/// <summary>Plays a list of frames by their durations, looping or a set number of times.</summary>
public sealed class AnimatedSprite
{
    private readonly IReadOnlyList<AnimationFrame> _frames;
    private int _index;
    private int _loopCount, _loopsDone;
    private double _elapsed;

    public AnimatedSprite(IReadOnlyList<AnimationFrame> frames) => _frames = frames;

    public AnimationFrame CurrentFrame => _frames[_index];
    public int FrameCount => _frames.Count;
    public bool IsAnimating { get; private set; }
    public float Speed { get; set; } = 1f;

    /// <summary>Shows a frame of the tag (0 is its first) without changing the play state.</summary>
    public void SetFrame(int index)
    {
        _index = Math.Clamp(index, 0, _frames.Count - 1);
        _elapsed = 0;
    }

    public void Play() => Play(0, 0);

    /// <summary>Starts at startFrame; a loopCount of 0 loops for ever, else the tag plays that many times.</summary>
    public void Play(int loopCount, int startFrame)
    {
        _loopCount = loopCount;
        _loopsDone = 0;
        SetFrame(startFrame);
        IsAnimating = _frames.Count > 0;
    }

    public void Update(float seconds)
    {
        if (!IsAnimating) return;
        _elapsed += seconds * Speed;
        while (IsAnimating)
        {
            // A zero duration would never let time run out; it counts as one frame of 100 ms.
            double duration = CurrentFrame.Duration.TotalSeconds > 0 ? CurrentFrame.Duration.TotalSeconds : 0.1;
            if (_elapsed < duration) break;
            _elapsed -= duration;
            if (_index + 1 < _frames.Count) { _index++; continue; }
            _loopsDone++;
            if (_loopCount != 0 && _loopsDone >= _loopCount) IsAnimating = false;
            else _index = 0;
        }
    }
}

public static class AsepriteFileExtensions
{
    /// <summary>
    /// Composes the named layers of each frame, bottom to top in the file's order, into one Color
    /// texture laid out as a grid of canvas-sized cells.
    /// </summary>
    public static SpriteSheet CreateSpriteSheet(this AsepriteFile file, GraphicsDevice device, string[] layers, bool premultiplyAlpha = true)
    {
        int w = file.CanvasWidth, h = file.CanvasHeight, n = Math.Max(1, file.Frames.Count);
        int cols = (int)Math.Ceiling(Math.Sqrt(n)), rows = (n + cols - 1) / cols;
        var pixels = new Color[cols * w * rows * h];
        int stride = cols * w;
        var included = new HashSet<int>();
        for (int i = 0; i < file.Layers.Count; i++)
            if (layers.Contains(file.Layers[i].Name)) included.Add(i);

        var bounds = new List<Rectangle>();
        for (int f = 0; f < file.Frames.Count; f++)
        {
            int ox = f % cols * w, oy = f / cols * h;
            bounds.Add(new Rectangle(ox, oy, w, h));
            foreach (var cel in file.Frames[f].Cels.OrderBy(c => c.LayerIndex))
            {
                if (!included.Contains(cel.LayerIndex)) continue;
                float opacity = cel.Opacity / 255f * (file.Layers[cel.LayerIndex].Opacity / 255f);
                for (int y = 0; y < cel.Height; y++)
                    for (int x = 0; x < cel.Width; x++)
                    {
                        int cx = cel.X + x, cy = cel.Y + y;
                        if (cx < 0 || cy < 0 || cx >= w || cy >= h) continue;
                        int p = (y * cel.Width + x) * 4;
                        float a = cel.Pixels[p + 3] / 255f * opacity;
                        if (a <= 0f) continue;
                        ref var dst = ref pixels[(oy + cy) * stride + ox + cx];
                        var src = new Vector4(cel.Pixels[p] / 255f, cel.Pixels[p + 1] / 255f, cel.Pixels[p + 2] / 255f, a);
                        dst = Over(src, dst.ToVector4());
                    }
            }
        }
        if (premultiplyAlpha)
            for (int i = 0; i < pixels.Length; i++)
            {
                var v = pixels[i].ToVector4();
                pixels[i] = new Color(v.X * v.W, v.Y * v.W, v.Z * v.W, v.W);
            }

        var texture = new Texture2D(device, cols * w, rows * h, false, SurfaceFormat.Color);
        texture.SetData(pixels);
        var regions = bounds.Select(b => new TextureRegion(texture, b)).ToList();
        var tags = new Dictionary<string, (int, int)>();
        foreach (var t in file.Tags) tags.TryAdd(t.Name, (t.From, t.To));
        return new SpriteSheet(new TextureAtlas(texture, regions), file.Frames.Select(fr => fr.Duration).ToList(), tags);
    }

    /// <summary>Straight-alpha "over": src laid on dst.</summary>
    private static Color Over(Vector4 src, Vector4 dst)
    {
        float a = src.W + dst.W * (1f - src.W);
        if (a <= 0f) return Color.Transparent;
        Vector3 rgb = (new Vector3(src.X, src.Y, src.Z) * src.W + new Vector3(dst.X, dst.Y, dst.Z) * dst.W * (1f - src.W)) / a;
        return new Color(rgb.X, rgb.Y, rgb.Z, a);
    }
}
