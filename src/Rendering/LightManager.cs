using Microsoft.Xna.Framework;

namespace Melreren.Rendering
{
    /// <summary>
    /// A per-frame light buffer (max 48), cleared and refilled by its owner each frame.
    ///
    /// AddLight returns false once the buffer is full or for a non-positive radius. Cull
    /// compacts the array in place, keeping only lights whose radius reaches the visible rect,
    /// before LightingRenderer draws.
    /// </summary>
    public class LightManager
    {
        public const int MaxLights = 48;
        private readonly LightSource[] _lights = new LightSource[MaxLights];
        private int _count;

        public int Count => _count;
        /// <summary>
        /// The array is exposed whole; only the first Count entries are valid and later slots hold
        /// stale lights.
        /// </summary>
        public LightSource[] Lights => _lights;

        public void Clear() => _count = 0;

        public bool AddLight(Vector2 position, float radius, Color color, float intensity)
        {
            // When full, further lights are dropped rather than replacing earlier ones, so add the
            // most important first.
            if (_count >= MaxLights || radius <= 0f) return false;
            _lights[_count++] = new LightSource { Position = position, Radius = radius, Color = color, Intensity = intensity };
            return true;
        }

        /// <summary>Removes lights that don't reach the view without constructing a LINQ pipeline.</summary>
        public void Cull(Rectangle view)
        {
            // Survivors are copied down in their original order, so draw order is kept without
            // allocating.
            var write = 0;
            for (var i = 0; i < _count; i++)
            {
                var light = _lights[i];
                var r = light.Radius;   // circle vs the visible rect: AABB test in each axis
                // Testing the light's bounding square against the rect can keep a light near a
                // corner whose circle misses the view; it never drops one that reaches it.
                if (light.Position.X + r < view.Left || light.Position.X - r > view.Right
                    || light.Position.Y + r < view.Top || light.Position.Y - r > view.Bottom)
                    continue;
                _lights[write++] = light;
            }
            _count = write;
        }
    }
}
