using System;
using System.Collections.Generic;
using Belvavio.Core.Forms;

namespace Belvavio.Core.Eggs
{
    // Offline egg/hatchery timer math. Each egg stores its duration; the wall-clock
    // finish (hatchUtcTicks) is set once the egg takes a nest slot.

    public static class HatchRules
    {
        /// <summary>
        /// LevelRules has its own MaxBondLevel with the same value. The timer scaling here uses
        /// this one.
        /// </summary>
        public const int MaxBondLevel = 10;
        public const int CaptureHatchMinutes = 30;

        /// <summary>Gold fee to force-hatch an egg: 100 + 20 × level (level at least 1).</summary>
        public const int HatchFeeBase = 100;
        public const int HatchFeePerLevel = 20;
        /// <summary>
        /// Level 5 costs 100 + 20 × 5 = 200. Level 0 or below is charged as level 1, which is 120.
        /// </summary>
        public static int HatchFee(int wildLevel) =>
            HatchFeeBase + HatchFeePerLevel * Math.Max(1, wildLevel);

        /// <summary>Duration for a faint that happens at a given bond level: bond 0 → the
        /// long timer; MaxBondLevel → the short one. Gods 12-24h; otherwise by highest
        /// form: Apex 2-4h, Resonance 6-8h, Ascended 8-12h, any other form 10-30m.</summary>
        public static TimeSpan HatchDuration(FormStage highestUnlocked, bool isGod, int bondLevelAtFaint)
        {
            double shortM, longM;
            // isGod overrides the stage, so a god uses the 12–24 hour range whatever form it
            // reached.
            if (isGod) { shortM = 720; longM = 1440; }
            else
            {
                switch (highestUnlocked)
                {
                    case FormStage.Apex: shortM = 120; longM = 240; break;
                    case FormStage.Resonance: shortM = 360; longM = 480; break;
                    case FormStage.Ascended: shortM = 480; longM = 720; break;
                    // Sprout, Bloom and any unlisted stage fall here.
                    default: shortM = 10; longM = 30; break;
                }
            }

            // Bond is clamped to 0..1 of MaxBondLevel. For Apex at bond 5: 240 − (240 − 120) × 0.5
            // = 180 minutes. A negative bond gives the long timer, and a bond over 10 gives the
            // short one.
            var f = Math.Max(0.0, Math.Min(1.0, bondLevelAtFaint / (double)MaxBondLevel));
            return TimeSpan.FromMinutes(longM - (longM - shortM) * f);
        }

        /// <summary>Planning aid: the minimum monster level that should reach a
        /// given stage. It does not enforce anything, only shows players the route.</summary>
        public static int MinLevelForStage(FormStage stage)
        {
            switch (stage)
            {
                // LevelRules.LevelCap is derived from these values, so changing one also moves a
                // level cap.
                case FormStage.Bloom: return 15;
                case FormStage.Apex: return 30;
                case FormStage.Resonance: return 45;
                case FormStage.Ascended: return 60;
                default: return 1;
            }
        }
    }

    [Serializable]
    public class EggRecord
    {
        public string memberId;
        public FormStage highestStage;
        public bool isGod;
        /// <summary>Captured (solo-mode) egg. Older saves simply load as non-captured.</summary>
        public bool captured;
        /// <summary>
        /// Fixed when the egg is laid. It turns into hatchUtcTicks only when the egg gets a nest
        /// slot.
        /// </summary>
        public long durationTicks;
        /// <summary>Wall-clock hatch time, set when the egg takes a nest slot.</summary>
        public long hatchUtcTicks;
        /// <summary>True while the egg occupies one of the limited nest slots.</summary>
        public bool InNest => nestIndex >= 0;
        /// <summary>-1 = waiting in the holding area.</summary>
        public int nestIndex = -1;
        /// <summary>Starts at 1.</summary>
        public int level = 1;
    }

    /// <summary>
    /// Nested eggs hold unique indices in 0..NestSlots−1, kept that way by PlaceWaiting. Waiting
    /// eggs take slots in list order.
    /// </summary>
    public sealed class Hatchery
    {
        public const int DefaultNestSlots = 2;

        public int NestSlots { get; private set; }
        public IReadOnlyList<EggRecord> Eggs => eggs;
        private readonly List<EggRecord> eggs = new List<EggRecord>();

        /// <summary>
        /// At least one slot, so waiting eggs can always move forward eventually.
        /// </summary>
        public Hatchery(int nestSlots = DefaultNestSlots) => NestSlots = Math.Max(1, nestSlots);

        /// <returns>The held egg for a partner, or null.</returns>
        public EggRecord Find(string memberId) => eggs.Find(e => e.memberId == memberId);

        /// <summary>A Farm partner faints: record an egg timer. When a nest slot is free it goes
        /// straight there; otherwise it waits in the holding area and fills a nest later.
        /// A second egg for the same partner is rejected.</summary>
        public EggRecord LayEgg(string memberId, FormStage highestStage, bool isGod,
                                int bondLevelAtFaint, DateTime now)
        {
            if (string.IsNullOrEmpty(memberId)) throw new ArgumentException("memberId required", "memberId");
            // A duplicate throws here, while LayCapturedEgg returns null for the same case.
            if (Find(memberId) != null) throw new InvalidOperationException(memberId + " is already an egg");
            var egg = new EggRecord
            {
                memberId = memberId,
                highestStage = highestStage,
                isGod = isGod,
                durationTicks = HatchRules.HatchDuration(highestStage, isGod, bondLevelAtFaint).Ticks
            };
            eggs.Add(egg);
            // Placed right after Add so that a free slot starts this egg's timer at once.
            PlaceWaiting(now);
            return egg;
        }

        /// <summary>Book a captured egg with a fixed CaptureHatchMinutes timer.
        /// Returns null when the member already has an egg.</summary>
        public EggRecord LayCapturedEgg(string memberId, DateTime now, int level = 1)
        {
            if (string.IsNullOrEmpty(memberId)) throw new ArgumentException("memberId required", "memberId");
            if (Find(memberId) != null) return null;
            var egg = new EggRecord
            {
                memberId = memberId,
                highestStage = FormStage.Sprout,
                durationTicks = TimeSpan.FromMinutes(HatchRules.CaptureHatchMinutes).Ticks,
                captured = true,
                level = Math.Max(1, level)
            };
            eggs.Add(egg);
            PlaceWaiting(now);
            return egg;
        }

        /// <summary>
        /// A waiting egg is never ready, because its hatchUtcTicks has not been set yet.
        /// </summary>
        public bool IsReady(EggRecord egg, DateTime now) => egg != null && egg.InNest && now.Ticks >= egg.hatchUtcTicks;

        public TimeSpan Remaining(EggRecord egg, DateTime now)
        {
            if (egg == null) return TimeSpan.Zero;
            // The clock has not started, so the full duration is still left.
            if (!egg.InNest) return TimeSpan.FromTicks(egg.durationTicks);
            var left = egg.hatchUtcTicks - now.Ticks;
            return left > 0 ? TimeSpan.FromTicks(left) : TimeSpan.Zero;
        }

        public double Progress(EggRecord egg, DateTime now)
        {
            if (egg == null || !egg.InNest || egg.durationTicks <= 0) return 0;
            var left = egg.hatchUtcTicks - now.Ticks;
            // With a 30-minute duration and 10 minutes left: 1 − 10/30 ≈ 0.67.
            return left <= 0 ? 1 : 1 - left / (double)egg.durationTicks;
        }

        /// <summary>Remove and return every egg whose timer ran out, then start the next
        /// waiting eggs in the freed nest slots.</summary>
        public List<EggRecord> CollectReady(DateTime now, bool includeCaptured = true)
        {
            // With includeCaptured false, ready captured eggs stay and keep holding their nest
            // slots.
            var ready = eggs.FindAll(e => IsReady(e, now) && (includeCaptured || !e.captured));
            foreach (var egg in ready) eggs.Remove(egg);
            // Waiting eggs are placed only when a slot was actually freed.
            if (ready.Count > 0) PlaceWaiting(now);
            return ready;
        }

        /// <summary>Remove a held egg entirely. Starts each remaining waiting egg's fixed
        /// timer, exactly like a ready egg leaving its nest.</summary>
        public bool Remove(EggRecord egg, DateTime now)
        {
            if (egg == null || !eggs.Remove(egg)) return false;
            PlaceWaiting(now);
            return true;
        }

        /// <summary>Warming shortens a nested egg's remaining time.</summary>
        public bool ApplyWarmth(EggRecord egg, double fraction, DateTime now)
        {
            if (egg == null || !egg.InNest || IsReady(egg, now)) return false;
            // Cuts the remaining time, not the full duration. With 20 minutes left, 0.5 leaves 10,
            // and a second 0.5 leaves 5.
            fraction = Math.Max(0, Math.Min(1, fraction));
            var left = egg.hatchUtcTicks - now.Ticks;
            egg.hatchUtcTicks -= (long)(left * fraction);
            return true;
        }

        /// <summary>Hatch Catalyst: force-hatch now.</summary>
        public bool InstantHatch(EggRecord egg, DateTime now)
        {
            if (egg == null || !egg.InNest) return false;
            // Min keeps an earlier hatch time unchanged if it is already earlier than now.
            egg.hatchUtcTicks = Math.Min(egg.hatchUtcTicks, now.Ticks);
            return true;
        }

        /// <summary>
        /// No upper bound. A waiting egg takes the new slot at once.
        /// </summary>
        public void AddNestSlot(DateTime now) { NestSlots++; PlaceWaiting(now); }

        /// <summary>Rehydrate a loaded farm: persisted eggs, the unlocked slot count, and
        /// placement of any waiting eggs into free slots.</summary>
        public void Restore(IEnumerable<EggRecord> saved, int nestSlots, DateTime now)
        {
            eggs.Clear();
            NestSlots = Math.Max(1, nestSlots);
            // Saved nested eggs keep their index and hatch time. Only waiting eggs get a fresh
            // timer from now.
            if (saved != null) eggs.AddRange(saved);
            PlaceWaiting(now);
        }

        /// <summary>Redistribute: occupied slots (nestIndex > -1) stay put; every egg in the
        /// holding area takes the lowest free slot, with its timer starting now — waiting in
        /// the holding area is free, only a nest slot runs the clock.</summary>
        private void PlaceWaiting(DateTime now)
        {
            var occupied = new HashSet<int>();
            // Taken slots are gathered first so that no waiting egg lands on an occupied index.
            foreach (var egg in eggs) if (egg.InNest) occupied.Add(egg.nestIndex);
            foreach (var egg in eggs)
            {
                if (egg.InNest) continue;
                var slot = -1;
                for (var i = 0; i < NestSlots; i++) if (!occupied.Contains(i)) { slot = i; break; }
                // Once no slot is free, every later waiting egg keeps waiting.
                if (slot < 0) break;
                egg.nestIndex = slot;
                // The clock starts at placement, so time spent waiting does not count.
                egg.hatchUtcTicks = now.Ticks + egg.durationTicks;
                occupied.Add(slot);
            }
        }
    }
}
