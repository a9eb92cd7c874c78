using Melreren.Combat;
using Melreren.Core;
using Melreren.Liquids;
using Melreren.Particles;
using Melreren.World;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Melreren.Enemies
{
    public interface IEnemy
    {
        Vector2 Position { get; }
        float Radius { get; }
        Rectangle Hitbox { get; }  // legacy footprint — prefer BodyCollider for all new code
        bool OnGround { get; }
        bool Dead { get; }

        // Typed status effects. Burn/Slow/Corrupt are meaningful on every actor.
        StatusEffects Effects { get; }

        // Difficulty contract (enemies.md §11).
        int EssenceValue { get; }

        // Per-enemy glow — a faint emissive core so a dim world still reads which
        // body is which.
        Color GlowColor { get; }
        float GlowIntensity { get; }
        Vector2 GlowPosition { get; }

        void Update(float dt, GameWorld world);
        void TakeDamage(float amount, Vector2 knockback, ParticleManager pm);
        void Draw(SpriteBatch sb, Texture2D tex);

        // BodyCollider is what the player stands on / bumps into / touches. Default = Hitbox.
        Rectangle BodyCollider => Hitbox;

        // Hurt regions. Default: a single region built from Hitbox.
        int HurtRegionCount => 1;
        /// <summary>
        /// The index is ignored by the default; with HurtRegionCount at 1 only index 0 is expected.
        /// </summary>
        CombatShape HurtRegion(int index) => new CombatShape(Hitbox);

        // Attack/contact regions. Default none.
        CombatShape AttackRegion => default;
        /// <summary>
        /// Default shape means no active region; implementers return it whenever nothing should
        /// hit.
        /// </summary>
        CombatShape ContactRegion => default;

        // Liquid interaction. Defaults: grounded enemies follow currents at full scale;
        // no extra force is applied.
        bool AffectedByLiquidCurrents() => OnGround;
        float LiquidCurrentScale(LiquidKind kind) => 1f;
        void ApplyLiquidForce(Vector2 force, float dt) { }
    }
}
