/*
 * Public counters and a death cause for one run, written directly by callers and all cleared by
 * Reset.
 */
namespace Melreren.Roguelike;

public class RunStats
{
    public float TimeSurvived;
    public int RoomsVisited, EnemiesKilled, OrbsCollected, UpgradesTaken, MaxDepth;
    public float DamageDealt;
    public int ParticlesDestroyed;
    public float DistanceTraveled;
    public float DamageTaken;
    public int PlatformsDestroyed;
    public int EliteEnemiesKilled;
    public int BossesKilled;
    public int SecretsFound;
    public string DeathCause = "";

    public void Reset()
    {
        TimeSurvived = 0; RoomsVisited = 0; EnemiesKilled = 0; OrbsCollected = 0;
        UpgradesTaken = 0; MaxDepth = 0; DamageDealt = 0; ParticlesDestroyed = 0;
        DistanceTraveled = 0; DamageTaken = 0; PlatformsDestroyed = 0; EliteEnemiesKilled = 0;
        BossesKilled = 0; SecretsFound = 0; DeathCause = "";
    }
    /// <summary>
    /// Drops fractional seconds and prints minutes:seconds with minutes uncapped: 125.7 gives
    /// "02:05", 6000 gives "100:00".
    /// </summary>
    public string FormatTime() { int t = (int)TimeSurvived; return $"{t / 60:00}:{t % 60:00}"; }
}
