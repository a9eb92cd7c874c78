using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Melreren.Combat
{
    // Fixed pool: entries are recycled by swapping the dead one with the last live slot, never allocated
    // or removed mid-frame.
    public sealed class ProjectileManager
    {
        /// <summary>
        /// Capacity is fixed at construction; Spawn refuses rather than grows once every slot is
        /// live.
        /// </summary>
        public const int MaxProjectiles = 128;

        private readonly Projectile[] _pool = new Projectile[MaxProjectiles];

        public int Count { get; private set; }

        public Projectile this[int index] => _pool[index];

        public ProjectileManager()
        {
            for (int i = 0; i < MaxProjectiles; i++) _pool[i] = new Projectile();
        }

        public bool Spawn(ProjectileDefinition def, Vector2 position, Vector2 velocity)
        {
            if (Count >= MaxProjectiles) return false; // oldest-wins: drop new spawns rather than evict
            // Slots at or above Count are dead, so the first free one is always at index Count.
            _pool[Count].Spawn(def, position, velocity);
            Count++;
            return true;
        }

        public void Update(float dt, IProjectileField field)
        {
            for (int i = 0; i < Count; i++)
            {
                _pool[i].Update(dt, field);
                if (!_pool[i].Active)
                {
                    // Swapping keeps live entries packed in 0..Count-1; order among them is not
                    // preserved.
                    Count--;
                    (_pool[i], _pool[Count]) = (_pool[Count], _pool[i]);
                    // The swapped-in entry has not been updated yet this frame, so the same index
                    // runs again.
                    i--; // re-test the swapped-in entry
                }
            }
        }

        public void Draw(SpriteBatch sb, Texture2D tex)
        {
            for (int i = 0; i < Count; i++) _pool[i].Draw(sb, tex);
        }

        /// <summary>
        /// Pooled objects stay allocated; only the live count resets, and Spawn reinitialises each
        /// slot.
        /// </summary>
        public void Clear() => Count = 0;
    }
}
