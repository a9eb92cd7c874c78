/*
 * Describes one melee attack: its timing, its damage numbers and the blade hitboxes for each
 * frame. Time and frames share one scale, with frames authored at 0.1 s each and then divided by
 * Speed. FrameAt turns elapsed time into an animation frame. TryBlade finds the boxes authored for
 * that frame, and Phase sorts the frame into windup, active or recovery.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Melreren.Enemies;
using Melreren.Particles;
using Melreren.Player;
using Melreren.Structures;

namespace Melreren.Combat;

public readonly record struct BladeFrame(
    int Frame,
    int Strike,
    Rectangle Blade1,
    Rectangle Blade2,
    Rectangle Blade3)
{
    /// <summary>
    /// Index 0 and 1 pick the first two boxes, and any other index, negative ones included, gives
    /// Blade3.
    /// </summary>
    public Rectangle Box(int index) => index switch
    {
        0 => Blade1,
        1 => Blade2,
        _ => Blade3,
    };
}

public sealed class AttackDefinition
{
    public const float AuthoredFrameSeconds = 0.100f;

    public AttackDefinition(string name, string animation, int count, float speed,
        float damage, float knockback, float hitStop, float movement, int cancel,
        BladeFrame[] blades, int start = 0, float areaRadius = 0f)
    {
        AreaRadius = areaRadius;
        Name = name;
        Animation = animation;
        FrameCount = count;
        Speed = speed;
        Damage = damage;
        Knockback = knockback;
        HitStop = hitStop;
        MovementModifier = movement;
        CancelFrame = cancel;
        Blades = Array.AsReadOnly(blades);
        StartFrame = start;
    }

    public string Name { get; }
    public string Animation { get; }
    public int FrameCount { get; }
    public int StartFrame { get; }
    public float Speed { get; }
    public float Damage { get; }
    public float Knockback { get; }
    public float HitStop { get; }
    public float MovementModifier { get; }
    public float AreaRadius { get; }
    public int CancelFrame { get; }
    /// <summary>
    /// For example, GroundLight has 10 frames, start 0 and speed 2.5, so its duration is 10 × 0.1 /
    /// 2.5 = 0.4 s.
    /// </summary>
    public float Duration => (FrameCount - StartFrame) * AuthoredFrameSeconds / Speed;
    public IReadOnlyList<BladeFrame> Blades { get; }

    /// <summary>
    /// The epsilon stops float rounding from losing a frame at an exact boundary. For Downward
    /// (start 12, speed 1), time 0.25 gives 12 + 2 = 14. The result is clamped to
    /// StartFrame..FrameCount-1.
    /// </summary>
    public int FrameAt(float time) =>
        Math.Clamp(StartFrame +
            (int)MathF.Floor((time + 0.000001f) * Speed / AuthoredFrameSeconds), StartFrame, FrameCount - 1);

    /// <summary>
    /// A linear scan returns the first entry whose Frame matches. Frames with no entry have no
    /// hitbox.
    /// </summary>
    public bool TryBlade(int frame, out BladeFrame blade)
    {
        for (int i = 0; i < Blades.Count; ++i)
        {
            if (Blades[i].Frame != frame)
                continue;
            blade = Blades[i];
            return true;
        }

        blade = default;
        return false;
    }

    /// <summary>
    /// Needs at least one blade, because Blades[0] is read. Frames between two blade frames, such
    /// as 4 to 8 of Heavy, count as Recovery.
    /// </summary>
    public AttackPhase Phase(int frame) =>
        TryBlade(frame, out _) ? AttackPhase.Active :
        frame < Blades[0].Frame ? AttackPhase.Windup : AttackPhase.Recovery;
}
