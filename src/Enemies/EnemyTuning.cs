namespace Melreren.Enemies
{
    /// <summary>
    /// Per-archetype difficulty multipliers (enemies.md §11). Immutable and cheap to copy.
    /// Use Vanilla (or leave the optional argument off) to keep vanilla stats.
    /// </summary>
    public readonly record struct EnemyTuning(
        float HpScale = 1f,
        float SpeedScale = 1f,
        int? EssenceValue = null)
    {
        public static readonly EnemyTuning Vanilla = new EnemyTuning(1f, 1f, null);

        /// <summary>default(EnemyTuning) is all-zero scales — treat as vanilla.</summary>
        public static EnemyTuning OrVanilla(EnemyTuning tuning) =>
            tuning == default ? Vanilla : tuning;
    }
}
