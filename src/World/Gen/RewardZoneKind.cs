/*
 * The kinds of reward, guidance and recovery zones that room generation can mark.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Melreren.World.Gen;

public enum RewardZoneKind
{
    MainPathReward,
    OptionalBranchReward,
    SecretReward,
    HighRiskReward,
    PostCombatReward,
    TraversalGuidance,
    RecoveryZone,
}
