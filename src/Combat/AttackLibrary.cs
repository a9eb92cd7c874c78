/*
 * Holds the fixed attack definitions. Each passes the AttackDefinition constructor arguments in
 * order: name, animation, frame count, speed, damage, knockback, hit stop, movement modifier,
 * cancel frame and blade frames.
 */
using Microsoft.Xna.Framework;

namespace Melreren.Combat;

public static class AttackLibrary
{
    public static readonly AttackDefinition GroundLight = new(
        "Ground Light", "Slash", 10, 2.50f, 30f, 260f, 0.04f, 0.2f, 7,
        [Arc(5, 0)]);

    public static readonly AttackDefinition Air = new(
        "Air Slash", "Slash", 10, 2.50f, 28f, 240f, 0.035f, 0.65f, 7,
        [Arc(5, 0)]);

    /// <summary>
    /// The two blade frames carry strike 0 and strike 1, so a tracker keyed by strike lets one
    /// target be hit once per strike.
    /// </summary>
    public static readonly AttackDefinition Heavy = new(
        "Double Slash", "Double Slash", 13, 2.50f, 30f, 320f, 0.065f, 0.1f, 11,
        [Low(3, 0), Arc(9, 1)]);

    /// <summary>
    /// With start 12 the animation plays frames 12 to 22, which takes 11 × 0.1 / 1 = 1.1 s. The
    /// only blade frame is 14.
    /// </summary>
    public static readonly AttackDefinition Downward = new(
        "Downward Reap", "Surprise Attack", 23, 1f, 40f, 380f, 0.07f, 0.2f, 18,
        [new BladeFrame(14, 0,
            new Rectangle(47, 53, 13, 22),
            new Rectangle(57, 72, 29, 9),
            new Rectangle(84, 52, 10, 24))], start: 12);

    /// <summary>
    /// Its single blade frame has empty rectangles and comes with an area radius of 130 instead.
    /// </summary>
    public static readonly AttackDefinition Special = new(
        "Special Blast", "Special Skill", 29, 1.5f, 45f, 460f, 0.07f, 0.1f, 24,
        [new BladeFrame(14, 0, default, default, default)], areaRadius: 130f);

    public static readonly AttackDefinition Dash = new(
        "Dash Slash", "Slash", 10, 4.00f, 26f, 300f, 0.04f, 1f, 7,
        [Arc(5, 0)]);

    /// <summary>
    /// Arc and Low are shared box sets, and both give strike 0 unless told otherwise.
    /// </summary>
    private static BladeFrame Arc(int frame, int strike = 0)
        => new(frame, strike, new Rectangle(65, 53, 29, 9), new Rectangle(90, 60, 15, 17), new Rectangle(66, 75, 34, 5));

    private static BladeFrame Low(int frame, int strike = 0)
        => new(frame, strike, new Rectangle(51, 67, 17, 10), new Rectangle(66, 72, 25, 8), new Rectangle(90, 72, 15, 8));
}
