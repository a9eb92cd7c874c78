/*
 * Records the enemies and structure cells already hit during the current strike, so frames whose
 * hurtboxes overlap damage each target only once. BeginStrike with a new strike index empties both
 * sets; repeating the same index keeps them.
 */
using System.Collections.Generic;
using Melreren.Enemies;
using Melreren.Structures;

namespace Melreren.Combat;

/// <summary>One hurtbox can overlap several animation frames in one strike; deduplicate hits per strike.</summary>
public sealed class AttackHitTracker
{
    public void Clear()
    {
        _strike = -1;
        _enemies.Clear();
        _cells.Clear();
    }

    public void BeginStrike(int strike)
    {
        if (_strike == strike)
            return;
        Clear();
        _strike = strike;
    }

    /// <summary>
    /// Returns true only the first time an enemy is added within the current strike.
    /// </summary>
    public bool TryHit(IEnemy enemy) => _enemies.Add(enemy);

    public bool HasHit(IEnemy enemy) => _enemies.Contains(enemy);

    public bool TryHit(ParticleStructure structure, int column, int row) =>
        _cells.Add((structure, column, row));

    private readonly HashSet<IEnemy> _enemies = new();
    private readonly HashSet<(ParticleStructure, int, int)> _cells = new();
    /// <summary>
    /// -1 means no strike has begun, so after Clear any strike index from 0 upward resets the sets.
    /// </summary>
    private int _strike = -1;
}
