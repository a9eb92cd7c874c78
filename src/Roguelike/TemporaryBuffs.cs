using Melreren.Saves;

namespace Melreren.Roguelike
{
    /// <summary>
    /// Immutable snapshot of an active timed buff, as rendered in the HUD buff bar: which buff, how much of it is left, and its current magnitude.
    /// </summary>
    public readonly record struct ActiveBuff(BuffType Type, float RemainingDuration, float Magnitude);

    /// <summary>
    /// Short, temporary power-up timers, with an accumulated shield pool that absorbs damage.
    /// </summary>
    public sealed class TemporaryBuffs
    {
        /// <summary>
        /// Indexed by the BuffType value, so every enum member must cast to an int below 8 or Has,
        /// Apply and Remaining throw.
        /// </summary>
        private readonly float[] _remaining = new float[8];

        public float Shield { get; private set; }

        public bool Has(BuffType type) => _remaining[(int)type] > 0f;
        public float Remaining(BuffType type) => _remaining[(int)type];

        /// <summary>One buff's slot in the HUD buff bar; Magnitude reflects its scaling while the buff is active (0 otherwise).</summary>
        public ActiveBuff State(BuffType type) => new(type, Remaining(type), Has(type) ? type switch
        {
            BuffType.SpiritShield => Shield,
            BuffType.SoulSurge => 1.3f,
            BuffType.SoulMagnet => 2.4f,
            BuffType.ReaperHaste => 0.75f,
            BuffType.ScytheCharge => 1.8f,
            _ => 1f,
        } : 0f);

        public float DamageScale => Has(BuffType.SoulSurge) ? 1.3f : 1f;
        public float MagnetScale => Has(BuffType.SoulMagnet) ? 2.4f : 1f;
        /// <summary>Multiplier applied to dash cooldowns (smaller = faster).</summary>
        public float DashCooldownScale => Has(BuffType.ReaperHaste) ? 0.75f : 1f;

        /// <summary>Refreshes a buff's duration (taking the longer of old/new) and, for Spirit Shield, tops up the shield pool.</summary>
        public void Apply(BuffType type, float duration, float magnitude = 25f)
        {
            // Taking the max means a shorter re-pickup never cuts an active buff short; a 10s buff
            // hit by a 4s pickup keeps 10s.
            _remaining[(int)type] = Math.Max(_remaining[(int)type], duration);
            if (type == BuffType.SpiritShield)
                Shield = Math.Min(40f, Math.Max(Shield, magnitude));
        }

        public void Update(float dt)
        {
            // Negative dt is treated as zero so timers never run backwards and extend a buff.
            for (var i = 0; i < _remaining.Length; i++)
                _remaining[i] = Math.Max(0f, _remaining[i] - Math.Max(0f, dt));

            // The pool is tied to the SpiritShield timer: when it expires any leftover shield is
            // lost.
            if (!Has(BuffType.SpiritShield)) Shield = 0f;
        }

        /// <summary>Clears the buff if active and returns whether it was. (DeathWard's one-hit consumption uses this.)</summary>
        public bool Consume(BuffType type)
        {
            if (!Has(type)) return false;
            _remaining[(int)type] = 0f;
            return true;
        }

        /// <summary>Spirit Shield / Death Ward mitigation: a Death Ward consumes itself on a direct hit for zero damage, otherwise the shield pool soaks the hit.</summary>
        public float Absorb(float damage, bool directHit, out bool wardConsumed)
        {
            // Short-circuit order matters: the ward is only spent on a positive direct hit, so
            // zero damage or indirect hits leave it intact.
            wardConsumed = damage > 0f && directHit && Consume(BuffType.DeathWard);
            if (wardConsumed) return 0f;

            // Example: damage 30 against shield 20 absorbs 20, empties the pool and returns 10.
            var absorbed = Math.Min(Math.Max(0f, damage), Shield);
            Shield -= absorbed;
            // An emptied pool also ends the SpiritShield timer so Has reports it inactive.
            if (Shield <= 0f) _remaining[(int)BuffType.SpiritShield] = 0f;
            return Math.Max(0f, damage - absorbed);
        }

        public void Clear()
        {
            Array.Clear(_remaining);
            Shield = 0f;
        }

        public List<BuffSaveData> Capture()
        {
            var buffs = new List<BuffSaveData>();
            for (var i = 0; i < _remaining.Length; i++)
            {
                // Only active slots are written; the slot index is stored as the type byte, which
                // Restore reads back as the index.
                if (_remaining[i] > 0f) buffs.Add(new BuffSaveData { Type = (byte)i, Remaining = _remaining[i] });
            }
            return buffs;
        }

        public void Restore(float shield, IEnumerable<BuffSaveData> buffs)
        {
            Array.Clear(_remaining);
            // Shield is restored even if no SpiritShield entry follows; the next Update zeroes it
            // in that case.
            Shield = Math.Max(0f, shield);
            if (buffs is null) return;
            foreach (var buff in buffs)
            {
                // Out-of-range types and expired entries are skipped so a save with unknown buff
                // types still loads.
                if ((uint)buff.Type >= _remaining.Length || buff.Remaining <= 0f) continue;
                _remaining[buff.Type] = buff.Remaining;
            }
        }
    }
}
