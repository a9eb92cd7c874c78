using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Melreren.Player;
using Melreren.Structures;
using Melreren.World.Gen;

namespace Melreren.Roguelike;

public enum PickupCategory
{
    CommonResource = 0,
    Recovery,
    TemporaryBuff,
    Exploration,
    RareReward,
    Access,
    Material,
    Lore,
}

public enum PickupRarity { Common = 0, Uncommon, Rare, VeryRare }

public enum PickupType
{
    // Common — soul-shard economy, the established loot language.
    SoulMote = 0,       // Tiny Soul Shard — dim drift
    SoulShard = 1,      // Soul Shard — brewing ember
    EssenceWisp = 2,    // Essence Shard — bright violet

    // Recovery
    LifeFragment = 3,

    // Rare
    DeathMark = 4,

    // Very rare
    SoulCore = 5,       // Exceptional Soul Shard
    ReaperSigil = 6,    // Reaper glyph — a brief surge of its own

    // Material (fragment kinds live on the pickup)
    MaterialFragment = 7,

    // Lore
    MemoryFragment = 8,

    // Temporary buffs (buff kind lives on the pickup)
    SoulSurge = 9,
    SoulMagnet = 10,
    DeathWard = 11,
    SpiritShield = 12,
    ReaperHaste = 13,

    // Reaper
    ScytheCharge = 14,
}

public enum PickupVisual { Mote, Crystal, Wisp, Heart, Core, Rune, Buff }

/// <summary>
/// Numbers differ from PickupType: SoulSurge is 0 here but 9 there, so convert by name and not by
/// value.
/// </summary>
public enum BuffType
{
    SoulSurge = 0,
    SoulMagnet,
    DeathWard,
    SpiritShield,
    ReaperHaste,
    ScytheCharge,
    EssenceOverflow,
    DeathsEye,
}

/// <summary>
/// Numbers differ from Material: Ember is 0 here but 1 in Material.
/// </summary>
public enum MaterialFragmentKind
{
    Ember = 0,
    Frost,
    Toxic,
    Electric,
    Spirit,
    Void,
}

/// <summary>
/// One pooled pickup in the room: it falls and settles on structures, is pulled toward the player
/// inside its magnet radius, is collected on reaching the player and may expire.
/// </summary>
public sealed class Pickup
{
    private const float Gravity = 620f;
    private const float MaxFallSpeed = 520f;
    private const float CollectRadius = 26f;
    private const float MaxPullSpeed = 620f;

    public PickupType Type { get; private set; }
    public Vector2 Position { get; private set; }
    public int Value { get; private set; }
    public RewardZoneKind Zone { get; private set; }
    public MaterialFragmentKind Material { get; private set; }
    public bool Collected { get; private set; }
    public bool Expired { get; private set; }
    public PickupDefinition Definition { get; private set; }
    public PickupRarity Rarity => Definition.Rarity;
    public Color Tint => Definition.Tint;

    private Vector2 _velocity;
    private float _lifetime;
    private float _time;
    private bool _settled;

    public Pickup(PickupType type, Vector2 position, Vector2 velocity, int value)
    {
        Definition = PickupDefinitions.Get(type);
        Reset(type, position, velocity, value, RewardZoneKind.MainPathReward, -1f, MaterialFragmentKind.Spirit);
    }

    /// <summary>Overwrites every field, so a pooled pickup keeps nothing from its last use. A
    /// lifetime of -1 never expires; a value of 0 takes the definition's.</summary>
    public void Reset(PickupType type, Vector2 position, Vector2 velocity, int value,
        RewardZoneKind zone, float lifetime, MaterialFragmentKind material)
    {
        Type = type;
        Definition = PickupDefinitions.Get(type);
        Position = position;
        _velocity = velocity;
        Value = value > 0 ? value : Definition.Value;
        Zone = zone;
        _lifetime = lifetime;
        Material = material;
        Collected = Expired = _settled = false;
        _time = 0f;
    }

    public void Update(float dt, Vector2 playerCenter, float magnetScale, List<ParticleStructure> structures, Rectangle room)
    {
        if (Collected || Expired) return;
        _time += dt;
        if (_lifetime >= 0f && (_lifetime -= dt) <= 0f) { Expired = true; return; }

        Vector2 toPlayer = playerCenter - Position;
        float dist = toPlayer.Length();
        float magnet = Definition.MagnetRadius * magnetScale;
        if (magnet > 0f && dist < magnet)
        {
            // Pulled: speed grows as the pickup closes in, and the step never overshoots.
            _settled = false;
            float speed = MathHelper.Lerp(MaxPullSpeed, 140f, dist / magnet);
            Position = dist <= speed * dt ? playerCenter : Position + toPlayer / Math.Max(dist, 0.001f) * speed * dt;
        }
        else if (!_settled)
        {
            _velocity.Y = Math.Min(MaxFallSpeed, _velocity.Y + Gravity * dt);
            _velocity.X *= MathF.Exp(-2f * dt);
            var next = Position + _velocity * dt;
            float r = Definition.Radius;
            var foot = new Rectangle((int)(next.X - r), (int)(next.Y - r), (int)(r * 2) + 1, (int)(r * 2) + 1);
            bool blocked = next.Y + r >= room.Bottom;
            foreach (var s in structures)
                if (s.IntersectsSolid(foot)) { blocked = true; break; }
            if (blocked && _velocity.Y >= 0f)
            {
                // Lands where it was; the fall ends until a pull moves it again.
                _settled = true;
                _velocity = Vector2.Zero;
                next = new Vector2(next.X, Math.Min(Position.Y, room.Bottom - r));
            }
            Position = new Vector2(Math.Clamp(next.X, room.Left + r, room.Right - r), next.Y);
        }

        if (Vector2.DistanceSquared(Position, playerCenter) <= CollectRadius * CollectRadius)
            Collected = true;
    }

    /// <summary>Gives the pickup's effect to the player or the run's resources.</summary>
    public void Apply(Reaper player, RunResources res)
    {
        switch (Definition.Category)
        {
            case PickupCategory.CommonResource:
            case PickupCategory.RareReward:
                player.Essence += Value;
                break;
            case PickupCategory.Recovery:
                if (Type == PickupType.LifeFragment) player.Heal(Value);
                else player.Essence += Value;
                break;
            case PickupCategory.TemporaryBuff:
                // BuffType numbers differ from PickupType, so the buff is found by name.
                player.Buffs.Apply(Enum.Parse<BuffType>(Type.ToString()), Definition.Duration, Value);
                break;
            default:
                res.Add(Type, Value, Material);
                break;
        }
    }

    /// <summary>Drawn in the additive pass: a soft glow under a core shaped by the visual.</summary>
    public void Draw(SpriteBatch sb, Texture2D white, Texture2D glow)
    {
        float r = Definition.Radius;
        float bob = _settled ? MathF.Sin(_time * 3f) * 2f : 0f;
        var at = Position + new Vector2(0f, bob);
        float pulse = 0.8f + 0.2f * MathF.Sin(_time * 5f);
        float glowScale = r * 6f / glow.Width;
        sb.Draw(glow, at, null, Tint * (0.45f * pulse), 0f, new Vector2(glow.Width / 2f, glow.Height / 2f), glowScale, SpriteEffects.None, 0f);
        float rotation = Definition.Visual is PickupVisual.Crystal or PickupVisual.Rune or PickupVisual.Core ? MathHelper.PiOver4 + _time * 0.8f : 0f;
        float size = Definition.Visual == PickupVisual.Mote ? r * 1.4f : r * 2f;
        sb.Draw(white, at, null, Tint, rotation, new Vector2(white.Width / 2f, white.Height / 2f), size / white.Width, SpriteEffects.None, 0f);
        if (Definition.Visual is PickupVisual.Buff or PickupVisual.Heart)
            sb.Draw(white, at, null, Color.White * 0.7f, rotation, new Vector2(white.Width / 2f, white.Height / 2f), size * 0.4f / white.Width, SpriteEffects.None, 0f);
    }
}
