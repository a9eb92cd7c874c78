using System;
using System.Collections.Generic;
using Melreren.Saves;

namespace Melreren.Combat
{
    // An enemy's status effects - tiny per-instance timers (Timer drains and lapses, TickTimer counts the
    // interval). Read both by the enemy's own per-tick behaviour (burning damage, slow movement) and by
    // anything showing the effects from outside.
    //
    // Lifecycle is active-only: Apply starts an entry, Update ticks and expires it, Remove stops it, and
    // an entry only ever exists while it has time left on it.
    //
    // The tick interval is one fixed constant shared by every consumer.
    public class StatusEffects
    {
        // Every this many seconds an active effect ticks.
        public const float TickInterval = 0.8f;

        /// <summary>
        /// EffectInstance is a value type, so any change to an entry must be written back into the
        /// dictionary.
        /// </summary>
        private readonly Dictionary<StatusEffect, EffectInstance> _active = new();

        // Is this effect currently in force?
        public bool Has(StatusEffect type) => _active.ContainsKey(type);

        public void Apply(StatusEffect type, float duration, float damagePerTick)
        {
            // Refresh, never stack.
            if (_active.TryGetValue(type, out EffectInstance existing))
            {
                // A shorter reapplication never cuts an existing duration; the original damage per
                // tick is kept.
                existing.Timer = Math.Max(existing.Timer, duration);
                _active[type] = existing;
                return;
            }
            // A fresh entry starts a beat into its interval so the first tick lands sooner than a full
            // interval.
            _active[type] = new EffectInstance
            {
                Timer = duration,
                TickTimer = TickInterval * 0.6f,
                DamagePerTick = damagePerTick
            };
        }

        // Tick the effects down. Every time an active one completes an interval its consumer is called so
        // it can do its own per-tick action. Returns the total damage of the ticks that fired.
        public float Update(float dt, Action<StatusEffect> onTick)
        {
            float damage = 0f;
            List<StatusEffect> expired = null;

            foreach (KeyValuePair<StatusEffect, EffectInstance> pair in _active)
            {
                EffectInstance entry = pair.Value;
                // Timer drains before ticking, so an effect whose time runs out this step fires no
                // final tick.
                entry.Timer -= dt;

                if (entry.Timer <= 0f)
                {
                    (expired ??= new List<StatusEffect>()).Add(pair.Key);
                    continue;
                }

                // Through the loop rather than one subtraction, so a long hitch still lands every tick it
                // covers.
                entry.TickTimer -= dt;
                // With TickInterval 0.8 and a 2.0 s hitch, TickTimer 0.48 drops to -1.52 and the
                // loop fires twice before it is positive again.
                while (entry.TickTimer <= 0f && entry.Timer > 0f)
                {
                    entry.TickTimer += TickInterval;
                    damage += entry.DamagePerTick;
                    onTick(pair.Key);
                }
                // Writing a value to an existing key during enumeration does not change the key
                // set.
                _active[pair.Key] = entry; // struct copy - write back
            }

            if (expired != null)
                foreach (StatusEffect type in expired) _active.Remove(type);

            return damage;
        }

        // Combined movement multiplier: Frozen slows, and Burn pushes the other way.
        public float SpeedMultiplier()
        {
            float mult = 1f;
            // Frozen gives 0.72; adding Burn gives about 0.994.
            if (_active.ContainsKey(StatusEffect.Frozen)) mult *= 0.72f;
            if (_active.ContainsKey(StatusEffect.Burn)) mult *= 1.38f;
            return mult;
        }

        // Drops every effect outright.
        public void Clear() => _active.Clear();

        public void Remove(StatusEffect type) => _active.Remove(type);

        // The effects currently active and how long each has left, for saving.
        public List<StatusEffectSaveData> Capture()
        {
            // The type is saved as a byte, so the enum values must stay stable between saves.
            var snapshot = new List<StatusEffectSaveData>(_active.Count);
            foreach (KeyValuePair<StatusEffect, EffectInstance> pair in _active)
            {
                snapshot.Add(new StatusEffectSaveData
                {
                    Type = (byte)pair.Key, Timer = pair.Value.Timer,
                    TickTimer = pair.Value.TickTimer, DamagePerTick = pair.Value.DamagePerTick
                });
            }
            return snapshot;
        }

        // The inverse of Capture. An expired effect is dropped outright, not restored with a zero timer.
        public void Restore(IEnumerable<StatusEffectSaveData> snapshots)
        {
            _active.Clear();
            if (snapshots == null) return;
            foreach (StatusEffectSaveData s in snapshots)
            {
                // This keeps the rule that an entry only exists while it has time left.
                if (s.Timer <= 0f) continue;
                // A duplicate type in the snapshot overwrites the earlier one, so the last entry
                // wins.
                _active[(StatusEffect)s.Type] = new EffectInstance
                {
                    Timer = s.Timer, TickTimer = s.TickTimer, DamagePerTick = s.DamagePerTick
                };
            }
        }
    }
}
