using Microsoft.Xna.Framework;

namespace Melreren.Enemies;

public static partial class BossHelpers
{
    /// <summary>Once-per-second stillness sampler: counts whole seconds in which the tracked
    /// position moved less than a small distance.</summary>
    public sealed class Stillness
    {
        private Vector2 _prev;
        private bool _hasPrev;
        private float _disp;          // displacement accumulated in the current 1s window
        private float _windowT;       // current window's elapsed time
        private float _stillSeconds;  // consecutive still seconds, reset on any window with real movement

        /// <summary>Feed one tick. <paramref name="pos"/> is the current position;
        /// <paramref name="dt"/> the tick length.</summary>
        public void Update(float dt, Vector2 pos)
        {
            // The first call only records the position, so the first tick adds no movement.
            if (!_hasPrev) { _prev = pos; _hasPrev = true; return; }
            _disp += Vector2.Distance(pos, _prev);
            _prev = pos;
            _windowT += dt;
            if (_windowT >= 1f)
            {
                // A window adds its actual length (1 s or a little more), so the count follows
                // elapsed time. Moving 30 px or more in a window resets the count.
                if (_disp < 30f) _stillSeconds += _windowT;
                else _stillSeconds = 0f;
                _disp = 0f;
                _windowT = 0f;
            }
        }

        /// <summary>
        /// Only the still-time count is cleared; the open window and previous position are kept.
        /// </summary>
        public void Reset() => _stillSeconds = 0f;

        /// <summary>True once <paramref name="threshold"/> seconds of no real displacement have
        /// accumulated.</summary>
        public bool IsStalling(float threshold = 2.5f) => _stillSeconds >= threshold;
    }
}
