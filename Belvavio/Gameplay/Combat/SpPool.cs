using UnityEngine;
using Belvavio.Core.Combat;

namespace Belvavio.Gameplay.Combat
{
    /// <summary>
    /// The monster's own SP, backed by a <see cref="SpMeter"/> that regenerates over time.
    /// <see cref="MonsterSkills"/> gates each skill on <c>skill.spCost</c>. Capacity/regen can
    /// grow via <see cref="SetBonus"/>.
    /// </summary>
    public class SpPool : MonoBehaviour
    {
        [SerializeField] private int max = 100;
        [SerializeField] private float regenPerSecond = 3f;

        private SpMeter meter;
        private double stamp;
        private int bonusMax;
        private float bonusRegen;

        private SpMeter Meter
        {
            get
            {
                double now = Time.timeAsDouble;
                if (meter == null)
                {
                    meter = new SpMeter(Max, regenPerSecond + bonusRegen);
                    stamp = now;
                }
                // Each read applies regen for the time since the last read, then moves the stamp,
                // so no interval counts twice.
                meter.Tick(now - stamp);
                stamp = now;
                return meter;
            }
        }

        public int Max => max + bonusMax;

        /// <summary>Raises the pool's capacity/regen by the given amounts on top of its own baseline.
        /// Idempotent — an unchanged value is a no-op.</summary>
        public void SetBonus(int extraMax, float extraRegen)
        {
            // Negative bonuses count as zero, so capacity and regen never drop below the
            // serialized baseline.
            extraMax = Mathf.Max(0, extraMax);
            extraRegen = Mathf.Max(0f, extraRegen);
            if (extraMax == bonusMax && Mathf.Abs(extraRegen - bonusRegen) < 0.0001f) return;

            // Read through Meter, not meter, so regen up to now is applied before the snapshot. -1
            // marks a pool never read yet.
            double was = meter != null ? Meter.Current : -1d;
            bonusMax = extraMax;
            bonusRegen = extraRegen;
            meter = new SpMeter(Max, regenPerSecond + bonusRegen);
            // Restart the clock so the new meter isn't credited with time that passed before it
            // existed. Example: 40 SP carried into a new Max of 150 spends 110, leaving 40.
            stamp = Time.timeAsDouble;
            // Keep the current SP: growing capacity doesn't refund a partially-spent bar — a fresh
            // pool (was == -1, nothing carried over) simply starts full at the new Max.
            if (was >= 0d)
                meter.TrySpend(System.Math.Max(0d, meter.Max - System.Math.Min(was, meter.Max)));
        }

        public float Current => (float)Meter.Current;
        public float Normalized => (float)Meter.Normalized;

        public bool Has(float amount) => Meter.Has(amount);
        public bool TrySpend(float amount) => Meter.TrySpend(amount);
        public void Refill() => Meter.Refill();
    }
}
