/*
 * Maps each material to fixed visual values (integrity, base, edge and spark colours, emissive
 * strength and a blended glow colour) and to what touching or being hit by it does. Every member
 * is a pure switch with a fallback for unlisted values, so no state is shared and calls can happen
 * in any order. The Try methods return true and fill their outs only when the material has an
 * effect in that context. On false they still assign placeholder values (Burn or Stone, zero
 * duration), so callers must check the result before using the outs.
 */
using Microsoft.Xna.Framework;
using Melreren.Combat;

namespace Melreren.Structures;

/// <summary>
/// Lookup tables keyed by Material. The combat tables give the same material different numbers
/// depending on whether it touches the player, touches an enemy or arrives as a boss bolt.
/// </summary>
public static class Materials
{
    /// <summary>
    /// Unlisted materials fall back to 100, the same value as Stone. Celestial, at 120, is the only
    /// entry above that.
    /// </summary>
    public static float Integrity(Material m) => m switch {
        Material.Stone    => 100f, Material.Ember  => 80f,
        Material.Frost    => 90f,  Material.Toxic  => 70f,
        Material.Voltaic  => 85f,  Material.Void   => 60f,
        Material.Spirit   => 65f,  Material.Death  => 95f,
        Material.Celestial=> 120f, _ => 100f };

    /// <summary>
    /// Base tint per material. Unlisted materials fall back to plain gray.
    /// </summary>
    public static Color BaseColor(Material m) => m switch {
        Material.Stone    => new Color(146,148,160),
        Material.Ember    => new Color(226, 96, 52),
        Material.Frost    => new Color(130,196,235),
        Material.Toxic    => new Color(108,198, 84),
        Material.Voltaic  => new Color(232,208, 74),
        Material.Void     => new Color(142, 72,202),
        Material.Spirit   => new Color(235,240,250),
        Material.Death    => new Color( 52, 46, 60),
        Material.Celestial=> new Color(240,214,120),
        _ => Color.Gray };

    /// <summary>
    /// Lighter rim tint. In each listed entry every channel is at least the matching BaseColor
    /// channel.
    /// </summary>
    public static Color EdgeColor(Material m) => m switch {
        Material.Stone    => new Color(205,210,230),
        Material.Ember    => new Color(255,170, 90),
        Material.Frost    => new Color(190,240,255),
        Material.Toxic    => new Color(170,240,120),
        Material.Voltaic  => new Color(255,235,120),
        Material.Void     => new Color(200,140,255),
        Material.Spirit   => new Color(255,255,255),
        Material.Death    => new Color(120,110,140),
        Material.Celestial=> new Color(255,235,150),
        _ => new Color(220,220,235) };

    /// <summary>
    /// Near-white highlight per material, for sparks. Unlisted materials fall back to white.
    /// </summary>
    public static Color SparkColor(Material m) => m switch {
        Material.Stone    => new Color(235,240,255),
        Material.Ember    => new Color(255,230,170),
        Material.Frost    => new Color(235,255,255),
        Material.Toxic    => new Color(220,255,190),
        Material.Voltaic  => new Color(255,250,200),
        Material.Void     => new Color(235,200,255),
        Material.Spirit   => new Color(255,255,255),
        Material.Death    => new Color(170,160,200),
        Material.Celestial=> new Color(255,250,210),
        _ => Color.White };

    /// <summary>Emissive materials glow; drives the bake's extra additive bloom pass.</summary>
    public static float Emissive(Material m) => m switch {
        Material.Stone    => 0.25f,
        Material.Ember    => 0.70f, Material.Frost    => 0.6f,
        Material.Toxic    => 0.45f, Material.Voltaic  => 0.8f,
        Material.Void     => 0.75f, Material.Spirit   => 0.65f,
        Material.Death    => 0.15f, Material.Celestial=> 0.9f,
        _ => 0.3f };

    /// <summary>
    /// Glow is a fixed blend of 45% base and 55% edge colour, computed on every call.
    /// </summary>
    public static Color GlowColor(Material m)
    {
        var b = BaseColor(m); var e = EdgeColor(m);
        // The two weights sum to 1, so each channel stays within 0..255 and the byte cast only
        // truncates the fraction. For Stone, R is 146*0.45 + 205*0.55 = 178.45, giving 178, and
        // the full result is (178, 182, 198).
        return new Color((int)(byte)(b.R * 0.45f + e.R * 0.55f),
                         (int)(byte)(b.G * 0.45f + e.G * 0.55f),
                         (int)(byte)(b.B * 0.45f + e.B * 0.55f));
    }

    /// <summary>
    /// Player contact effects. Voltaic gives Surge here, while the enemy and bolt tables give
    /// Shock. Void and other materials return false.
    /// </summary>
    public static bool TryGetPlayerTouch(Material m, out StatusEffect effect, out float duration, out float damagePerTick)
    {
        switch (m)
        {
            // damagePerTick is a float, so these integer literals are converted implicitly.
            case Material.Ember:   effect = StatusEffect.Burn;   duration = 3f;   damagePerTick = 5;  return true;
            case Material.Toxic:   effect = StatusEffect.Poison; duration = 4f;   damagePerTick = 3;  return true;
            case Material.Frost:   effect = StatusEffect.Frozen; duration = 2.2f; damagePerTick = 0;  return true;
            case Material.Voltaic: effect = StatusEffect.Surge;  duration = 2.5f; damagePerTick = 0;  return true;
            default: effect = StatusEffect.Burn; duration = 0; damagePerTick = 0; return false;
        }
    }

    /// <summary>
    /// Same materials as the player table. Ember and Toxic tick one point harder here, Frost lasts
    /// 2.5 s instead of 2.2 s, and Voltaic deals 3 per tick as Shock.
    /// </summary>
    public static bool TryGetEnemyTouch(Material m, out StatusEffect effect, out float duration, out float damagePerTick)
    {
        switch (m)
        {
            case Material.Ember:   effect = StatusEffect.Burn;   duration = 3f;   damagePerTick = 6f;  return true;
            case Material.Toxic:   effect = StatusEffect.Poison; duration = 4f;   damagePerTick = 4f;  return true;
            case Material.Frost:   effect = StatusEffect.Frozen; duration = 2.5f; damagePerTick = 0;   return true;
            case Material.Voltaic: effect = StatusEffect.Shock;  duration = 1.8f; damagePerTick = 3f;  return true;
            default: effect = StatusEffect.Burn; duration = 0; damagePerTick = 0; return false;
        }
    }

    /// <summary>Boss projectile impacts apply slightly stronger effect versions</summary>
    public static bool TryGetBoltEffect(Material m, out StatusEffect effect, out float duration, out float damagePerTick)
    {
        // Matches TryGetEnemyTouch value for value and adds Void, which applies Corrupt for 2 s at
        // 3 per tick.
        switch (m)
        {
            case Material.Ember:   effect = StatusEffect.Burn;    duration = 3f;   damagePerTick = 6f;  return true;
            case Material.Toxic:   effect = StatusEffect.Poison;  duration = 4f;   damagePerTick = 4f;  return true;
            case Material.Frost:   effect = StatusEffect.Frozen;  duration = 2.5f; damagePerTick = 0f;  return true;
            case Material.Voltaic: effect = StatusEffect.Shock;   duration = 1.8f; damagePerTick = 3f;  return true;
            case Material.Void:    effect = StatusEffect.Corrupt; duration = 2f;   damagePerTick = 3f;  return true;
            default: effect = StatusEffect.Burn; duration = 0; damagePerTick = 0; return false;
        }
    }

    /// <summary>
    /// Void counts as damaging here even though TryGetPlayerTouch returns false for it. Its damage
    /// flag and its status effect are therefore separate questions.
    /// </summary>
    public static bool DamagesPlayer(Material m) => m is Material.Ember or Material.Toxic or Material.Void;

    /// <summary>
    /// Returns the material itself as the instant-effect kind, so callers branch on Spirit, Void or
    /// Celestial. On false the kind is Stone, which is only a placeholder.
    /// </summary>
    public static bool TryGetInstantTouch(Material m, out Material kind)
    {
        switch (m)
        {
            case Material.Spirit:    kind = Material.Spirit;    return true;   // heal
            case Material.Void:      kind = Material.Void;      return true;   // blink
            case Material.Celestial: kind = Material.Celestial; return true;   // heal
            default: kind = Material.Stone; return false;
        }
    }
}
