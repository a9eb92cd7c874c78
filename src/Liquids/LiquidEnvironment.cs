using Microsoft.Xna.Framework;

namespace Melreren.Liquids;

/// <summary>
/// What the player feels this frame, folded into one effective result. A struct, not an
/// object, so the movement hot path allocates nothing.
/// </summary>
public struct LiquidEnvironment
{
    public bool InLiquid;
    /// <summary>(byte)LiquidKind of the liquid the body is in.</summary>
    public byte Kind;
    private float _moveMultiplier;
    private float _jumpMultiplier;
    private float _dashMultiplier;
    private Vector2 _currentForce;
    private float _damagePerSecond;

    /// <summary>
    /// Explicit constructor because a plain default struct would carry zero multipliers; None and
    /// new() both start neutral at 1x with no current or damage.
    /// </summary>
    public LiquidEnvironment()
    {
        InLiquid = false;
        Kind = 0;
        _currentForce = Vector2.Zero;
        _damagePerSecond = 0f;
        _moveMultiplier = 1f;
        _jumpMultiplier = 1f;
        _dashMultiplier = 1f;
    }

    /// <summary>
    /// Getters are readonly so reading them through a readonly copy, such as None, makes no
    /// defensive copy.
    /// </summary>
    public float MoveMultiplier { readonly get => _moveMultiplier; set => _moveMultiplier = value; }
    public float JumpMultiplier { readonly get => _jumpMultiplier; set => _jumpMultiplier = value; }
    public float DashMultiplier { readonly get => _dashMultiplier; set => _dashMultiplier = value; }
    public Vector2 CurrentForce { readonly get => _currentForce; set => _currentForce = value; }
    public float DamagePerSecond { readonly get => _damagePerSecond; set => _damagePerSecond = value; }

    /// <summary>
    /// Neutral value for when the body touches no liquid; a static readonly field, so callers get a
    /// copy and can't mutate it.
    /// </summary>
    public static readonly LiquidEnvironment None = new();
}
