namespace Belvavio.Core.Forms
{
    /// <summary>Evolve Energy: a mana-like 0..100 meter that powers an
    /// active transformation, braked by a revert cooldown.</summary>
    public sealed class EvolveEnergy
    {
        public const double Max = 100;

        // The player may stop the drain early and revert for a 30% shorter cooldown.
        public const double VoluntaryCooldownFactor = 0.7;

        // At a free (no-drain) stage the meter recharges at this rate, up to Max.
        public const double RegenPerSecondAtRest = 1.0;

        public double Value { get; private set; }
        public double Normalized => Value / Max;
        public FormStage Stage { get; private set; }
        public FormStage UnlockedStage { get; private set; }

        /// <summary>
        /// Negative infinity means no cooldown is running at first, so the cooldown check passes
        /// for any now.
        /// </summary>
        private double cooldownUntil = double.NegativeInfinity;

        public EvolveEnergy(FormStage unlockedStage) => UnlockedStage = unlockedStage;

        public static double EnterCost(FormStage stage)
        {
            switch (stage)
            {
                case FormStage.Apex: return 40;
                case FormStage.Resonance: return 60;
                case FormStage.Ascended: return 80;
                default: return 0;
            }
        }

        public static double DrainPerSecond(FormStage stage)
        {
            switch (stage)
            {
                case FormStage.Apex: return 1.5;
                case FormStage.Resonance: return 2.5;
                case FormStage.Ascended: return 3.5;
                default: return 0;
            }
        }

        /// <summary>No-drain stages: entry is free and cannot end.</summary>
        public static bool IsFree(FormStage stage) => DrainPerSecond(stage) <= 0 && EnterCost(stage) <= 0;

        /// <summary>
        /// Only free stages recharge. Draining stages get no regen at all.
        /// </summary>
        public static double RegenPerSecond(FormStage stage) => IsFree(stage) ? RegenPerSecondAtRest : 0;

        public static double RevertCooldown(FormStage fromStage)
        {
            switch (fromStage)
            {
                case FormStage.Bloom: return 5;
                case FormStage.Apex: return 7;
                case FormStage.Resonance: return 10;
                case FormStage.Ascended: return 12;
                default: return 0;
            }
        }

        public void Unlock(FormStage stage)
        {
            // Unlock only raises the unlocked stage. A lower stage is ignored.
            if (stage > UnlockedStage) UnlockedStage = stage;
        }

        /// <summary>Fill, cap at Max.</summary>
        public void Gain(double amount)
        {
            if (amount <= 0) return;
            Value = System.Math.Min(Max, Value + amount);
        }

        public double CooldownRemaining(double now) => System.Math.Max(0, cooldownUntil - now);

        /// <summary>
        /// Stages may be skipped. Only the target's own enter cost is checked and paid, not the
        /// costs of the stages between.
        /// </summary>
        public bool CanEvolve(FormStage to, double now) =>
            to > Stage && to <= UnlockedStage && now >= cooldownUntil && Value >= EnterCost(to);

        /// <summary>Pay the enter cost and switch to the stage when allowed.</summary>
        public bool TryEvolve(FormStage to, double now)
        {
            if (!CanEvolve(to, now)) return false;
            Value -= EnterCost(to);
            Stage = to;
            return true;
        }

        /// <summary>Advance the meter. Returns true when the drain auto-revert fired.</summary>
        public bool Tick(double deltaSeconds, double now)
        {
            if (deltaSeconds <= 0) return false;
            if (IsFree(Stage))
            {
                Gain(RegenPerSecond(Stage) * deltaSeconds);
                return false;
            }
            // The value can dip below zero for one tick before it is reset to 0 below.
            Value -= DrainPerSecond(Stage) * deltaSeconds;
            if (Value > 0) return false;
            Value = 0;
            // The fallback is Bloom when it is unlocked, otherwise Sprout. Both have zero cost and
            // zero drain, so they count as free stages.
            var safe = UnlockedStage >= FormStage.Bloom ? FormStage.Bloom : FormStage.Sprout;
            DropTo(safe, now, false);
            return true;
        }

        public void Revert(double now, bool voluntary) => DropTo(FormStage.Sprout, now, voluntary);

        public void DropTo(FormStage to, double now, bool voluntary)
        {
            // A target that is not below the current stage does nothing and starts no cooldown.
            if (to >= Stage) return;
            // This must run before Stage changes, because the cooldown comes from the stage being
            // left. A voluntary revert from Resonance gives 10 × 0.7 = 7 seconds.
            cooldownUntil = now + RevertCooldown(Stage) * (voluntary ? VoluntaryCooldownFactor : 1);
            Stage = to;
        }
    }
}
