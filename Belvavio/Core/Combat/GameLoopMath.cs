using System;

namespace Belvavio.Core.Combat
{
    /// <summary>Damage math. Factors multiply into one raw value; the roll is injected
    /// so tests stay deterministic.</summary>
    public static class DamageMath
    {
        public const double VarianceLow = 0.95;
        public const double VarianceHigh = 1.05;

        /// <param name="roll">0..1 spread inside the ±5% variance band.</param>
        public static int Compute(int attack, int defense, double power, double multiplier, double roll)
        {
            // A non-positive attack, power or multiplier returns 0 here, which skips the minimum
            // of 1 applied at the end.
            if (attack <= 0 || power <= 0 || multiplier <= 0) return 0;
            // An out-of-range roll is clamped, so the variance always stays between 0.95 and 1.05.
            roll = Math.Min(1.0, Math.Max(0.0, roll));
            // Negative defense counts as 0 and cannot raise damage. Defense 100 gives 100 / 200 =
            // 0.5.
            var reduction = 100.0 / (100.0 + Math.Max(0, defense));
            var variance = VarianceLow + (VarianceHigh - VarianceLow) * roll;
            var raw = attack * power * reduction * multiplier * variance;
            // Example: attack 50, power 1.2, defense 100, multiplier 1 and roll 0.5 give 50 × 1.2
            // × 0.5 × 1 × 1.0 = 30.
            return Math.Max(1, (int)Math.Round(raw, MidpointRounding.AwayFromZero));
        }
    }

    /// <summary>SP meter: regenerates over time; spends are atomic.</summary>
    public sealed class SpMeter
    {
        public int Max { get; private set; }
        public double RegenPerSecond { get; }
        public double Current { get; private set; }
        public double Normalized => Max <= 0 ? 0 : Current / Max;

        public SpMeter(int max, double regenPerSecond)
        {
            Max = Math.Max(0, max);
            RegenPerSecond = Math.Max(0, regenPerSecond);
            Current = Max;
        }

        public void Tick(double seconds)
        {
            if (seconds > 0) Current = Math.Min(Max, Current + seconds * RegenPerSecond);
        }

        /// <summary>
        /// The 1e-9 slack stops floating drift from regen from refusing a spend that should just
        /// fit.
        /// </summary>
        public bool Has(double amount) => amount <= 0 || Current + 1e-9 >= amount;

        /// <summary>Atomic spend; false (and no change) when SP is short.</summary>
        public bool TrySpend(double amount)
        {
            if (amount <= 0) return true;
            if (!Has(amount)) return false;
            // Clamped because the slack in Has lets an amount slightly above Current pass.
            Current = Math.Max(0, Current - amount);
            return true;
        }

        public void Refill() => Current = Max;
    }
}
