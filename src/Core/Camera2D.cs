using Microsoft.Xna.Framework;

namespace Melreren.Core;

public class Camera2D
{
    public Vector2 Position { get; private set; }
    public float Zoom { get; private set; } = 1f;
    public int ViewportWidth { get; set; } = 1280;
    public int ViewportHeight { get; set; } = 720;

    /// <summary>Shared virtual height (logical pixels) that camera zoom treats as 1:1.</summary>
    private const int DesignHeight = 720;

    public void Resize(int width, int height)
    {
        // Sizes are floored at 320x240 so half-extents and zoom never come from a zero or tiny
        // viewport.
        ViewportWidth = System.Math.Max(320, width);
        ViewportHeight = System.Math.Max(240, height);
        // Zoom never drops below 1 from resizing; e.g. a 1080-pixel-high window gives 1080 / 720 =
        // 1.5, times ZoomScale, while a 600-high one stays at 1 * ZoomScale.
        Zoom = System.Math.Max(1f, ViewportHeight / (float)DesignHeight) * ZoomScale;
    }

    // hit-stop / slow-motion state
    private const float SlowmoScale = 0.35f;
    private const float FreezeDuration = 0.15f;
    private const float SlowmoDuration = 0.7f;
    private float _trauma;          // screen-shake trauma amount [0..1.5]
    private float _timeScale = 1f;
    private float _freezeTimer;     // seconds of frozen gameplay remaining
    private float _slowmoTimer;     // seconds of slow-motion remaining
    private float _shakeT;

    /// <summary>0..1 time multiplier applied to gameplay updates (mid slow-motion, 0 during hit-stop).</summary>
    public float TimeScale => _timeScale;

    /// <summary>True while gameplay delta must be zero (hit-pause).</summary>
    public bool IsFrozen => _freezeTimer > 0f;

    /// <summary>
    /// Trauma stacks but is capped at 1.5, so repeated hits cannot grow the shake without bound.
    /// </summary>
    public void AddTrauma(float amount) => _trauma = System.Math.Min(1.5f, _trauma + amount);

    public void TriggerSlowMo()
    {
        if (!HitPauseEnabled)
        {
            return;
        }

        // Each trigger restarts both windows from full length rather than extending them; the
        // freeze runs out first, then slow motion plays from its remaining time.
        _freezeTimer = FreezeDuration;
        _slowmoTimer = SlowmoDuration;
    }

    /// <summary>Freezes gameplay for at least the given number of seconds, unless hit pause is disabled.</summary>
    public void HitStop(float seconds)
    {
        if (!HitPauseEnabled || seconds <= 0f)
        {
            return;
        }

        // Max keeps a longer pause already running from being cut short by a shorter request.
        _freezeTimer = System.Math.Max(_freezeTimer, seconds);
    }

    /// <summary>Accessibility toggles.</summary>
    public bool HitPauseEnabled { get; set; } = true;
    public float ShakeScale { get; set; } = 1f;
    public float ZoomScale { get; set; } = 1f;

    /// <summary>Center the view on a position immediately.</summary>
    public void SnapTo(Vector2 position) => Position = position;

    /// <summary>Zoom out (never in) so the room fits the viewport, and center the camera on it.</summary>
    public void FitToRoom(Rectangle room)
    {
        // Takes the tighter of the two axis ratios; e.g. 720 / 900 = 0.8 against 1280 / 1000 =
        // 1.28 gives 0.8.
        float required = System.Math.Min((float)ViewportHeight / room.Height, (float)ViewportWidth / room.Width);
        Zoom = System.Math.Min(1f, required);
        Position = new Vector2(room.Center.X, room.Center.Y);
    }

    public void Follow(Vector2 target, float dt)
    {
        Vector2 goal = target;
        // The blend factor is clamped to 1 so a long frame (dt above 0.2 s) lands exactly on the
        // target instead of overshooting.
        Position = Vector2.Lerp(Position, goal, System.Math.Min(1f, dt * 5f));
    }

    /// <summary>Clamp the camera to the current room. When the view is larger than the room on an axis, the camera is
    /// pinned to the room's center on that axis; otherwise it is clamped with a 120-pixel margin past the room edges.</summary>
    public void ClampToRoom(Rectangle room)
    {
        float z = Zoom;
        float halfW = ViewportWidth / (2f * z);
        float halfH = ViewportHeight / (2f * z);
        Vector2 pos = Position;
        // Horizontal: view wider than room -> center on room.Center.X; otherwise clamp a little past the left/right walls.
        pos.X = halfW * 2f > room.Width ? room.Center.X : MathHelper.Clamp(pos.X, room.Left + halfW - 120f, room.Right - halfW + 120f);
        // Vertical: same pattern with the vertical half-extent and the top/bottom walls.
        pos.Y = halfH * 2f > room.Height ? room.Center.Y : MathHelper.Clamp(pos.Y, room.Top + halfH - 120f, room.Bottom - halfH + 120f);
        Position = pos;
    }

    public void Update(float realDt)
    {
        // Shake time and trauma decay use real time, so shake keeps moving and fading during
        // hit-stop and slow motion.
        _shakeT += realDt;
        // Decays at 1.7 per second; a full 1.5 trauma settles in about 0.9 s.
        _trauma = System.Math.Max(0f, _trauma - realDt * 1.7f);

        // Hit-pause: "freeze" = hold gameplay still while camera/UI keep updating.
        if (_freezeTimer > 0f)
        {
            // Freeze takes priority and returns early, so the slow-motion timer does not tick
            // until the freeze ends.
            _freezeTimer -= realDt;
            _timeScale = 0f;
            return;
        }

        if (_slowmoTimer > 0f)
        {
            _slowmoTimer -= realDt;
            // Hold the slow speed for the first 55% of the window, then ease back to full speed.
            float k = MathHelper.Clamp((1f - MathHelper.Clamp(_slowmoTimer / SlowmoDuration, 0f, 1f) - 0.55f) / 0.45f, 0f, 1f);
            // Smoothstep, so the return to full speed starts and ends with no sudden jump in rate.
            k = k * k * (3f - 2f * k);
            _timeScale = MathHelper.Lerp(SlowmoScale, 1f, k);
        }
        else
        {
            _timeScale = 1f;
        }
    }

    public Vector2 ShakeOffset
    {
        get
        {
            // Squaring makes small trauma barely visible and large trauma strong; e.g. 0.5 gives
            // 0.25, a 4-pixel peak per wave at ShakeScale 1.
            float s = _trauma * _trauma;
            if (s < 0.0005f)
            {
                return Vector2.Zero;
            }

            float mag = s * 16f * ShakeScale;
            // Mixed, unrelated frequencies keep the offset from repeating visibly; each axis peaks
            // at 1.5 * mag.
            return new Vector2(System.MathF.Sin(_shakeT * 61f) * mag + System.MathF.Sin(_shakeT * 23f) * mag * 0.5f,
                               System.MathF.Cos(_shakeT * 53f) * mag + System.MathF.Sin(_shakeT * 31f) * mag * 0.5f);
        }
    }

    public Matrix ViewTransform()
    {
        Vector2 shake = ShakeOffset;
        // Order matters: move the world so Position is at the origin, scale, then shift the origin
        // to the screen center plus shake.
        return Matrix.CreateTranslation(-Position.X, -Position.Y, 0f)
             * Matrix.CreateScale(Zoom)
             * Matrix.CreateTranslation(ViewportWidth / 2f + shake.X,
                                        ViewportHeight / 2f + shake.Y, 0f);
    }

    // Parallax: camera position and shake scaled by factor.
    public Matrix ParallaxTransform(float factor)
    {
        Vector2 shake = ShakeOffset;
        // A factor below 1 makes the layer move and shake less than the world, which reads as
        // distance; 1 matches ViewTransform.
        return Matrix.CreateTranslation(-Position.X * factor, -Position.Y * factor, 0f)
             * Matrix.CreateScale(Zoom)
             * Matrix.CreateTranslation(ViewportWidth / 2f + shake.X * factor,
                                        ViewportHeight / 2f + shake.Y * factor, 0f);
    }
}
