/*
 * Covers the egg rules and the Hatchery that holds eggs in numbered nest slots. HatchRules sets
 * the fee, the hatch length by form stage, the god flag and bond, and the minimum level for each
 * stage. Hatchery puts each egg in the lowest free slot and queues the rest at nestIndex -1. A
 * queued egg's clock starts only when a slot frees for it. All times are built from one fixed base
 * instant, so tick values can be compared exactly.
 */
using System;
using Belvavio.Core.Eggs;
using Belvavio.Core.Forms;
using Xunit;
using static Belvavio.Core.Eggs.HatchRules;

namespace Belvavio.Tests.Core;

public class HatcheryTests
{
    /// <summary>
    /// Every test measures from the same base instant, so expected ticks such as AtMinute(40).Ticks
    /// match exactly.
    /// </summary>
    static DateTime AtMinute(double m) => new DateTime(2026, 1, 1).AddMinutes(m);
    const FormStage S = FormStage.Sprout;

    [Fact]
    public void HatchRules_FeeDurationAndStageLevels()
    {
        Assert.Equal((120, 200), (HatchFee(0), HatchFee(5)));
        // god at bond 0: the long 24 h; Apex at half bond: midway; bond clamped to 0..10
        Assert.Equal((1440.0, 180.0), (HatchDuration(S, true, 0).TotalMinutes, HatchDuration(FormStage.Apex, false, 5).TotalMinutes));
        // Bond 99 and -2 are expected to be clamped into 0..10, giving Ascended its shortest time
        // of 480 minutes and Sprout its longest non-god time of 30.
        Assert.Equal((480.0, 30.0), (HatchDuration(FormStage.Ascended, false, 99).TotalMinutes, HatchDuration(S, false, -2).TotalMinutes));
        // The five stages in enum order get 1, 15, 30, 45 and 60; each is one above the matching
        // LevelCap in ProgressionTests.
        Assert.Equal(new[] { 1, 15, 30, 45, 60 }, Array.ConvertAll((FormStage[])Enum.GetValues(typeof(FormStage)), MinLevelForStage));
    }

    [Fact]
    public void Eggs_WaitForASlotAndStartTheirClockThere()
    {
        var h = new Hatchery(2);
        var a = h.LayEgg("a", S, false, 0, AtMinute(0)); // 30 min
        var b = h.LayEgg("b", S, false, 10, AtMinute(0)); // 10 min
        var c = h.LayCapturedEgg("c", AtMinute(0), 0);
        // With two slots, a takes 0 and b takes 1, so c waits at -1; its level argument of 0 comes
        // back as 1.
        Assert.Equal((0, 1, -1, 1), (a.nestIndex, b.nestIndex, c.nestIndex, c.level));
        // A queued egg has not started its clock, so it still reports its full 30 minutes however
        // late it is asked.
        Assert.Equal(TimeSpan.FromMinutes(30), h.Remaining(c, AtMinute(300))); // holding area is free
        // At minute 15, a has used 15 of its 30 minutes, giving 0.5.
        Assert.Equal(0.5, h.Progress(a, AtMinute(15)), 9);
        Assert.Equal(new[] { b }, h.CollectReady(AtMinute(10)));
        // Collecting b at minute 10 frees slot 1; c moves in and starts its 30 minutes there, so
        // it is due at minute 40.
        Assert.Equal((1, AtMinute(40).Ticks), (c.nestIndex, c.hatchUtcTicks));
        Assert.Equal(new[] { a }, h.CollectReady(AtMinute(40), includeCaptured: false));
        // An id that is already used makes LayCapturedEgg return null, LayEgg throw
        // InvalidOperationException, and an empty id throw ArgumentException.
        Assert.Null(h.LayCapturedEgg("c", AtMinute(40)));
        Assert.Throws<InvalidOperationException>(() => h.LayEgg("c", S, false, 0, AtMinute(40)));
        Assert.Throws<ArgumentException>(() => h.LayEgg("", S, false, 0, AtMinute(40)));
    }

    [Fact]
    public void WarmthAndCatalyst_OnlyWorkOnNestedUnreadyEggs()
    {
        var h = new Hatchery(0); // at least one slot
        var a = h.LayEgg("a", S, false, 0, AtMinute(0));
        var w = h.LayEgg("w", S, false, 0, AtMinute(0));
        // w is still queued with no slot, so both warmth and the catalyst refuse it.
        Assert.Equal((false, false), (h.ApplyWarmth(w, 0.5, AtMinute(0)), h.InstantHatch(w, AtMinute(0))));
        Assert.True(h.ApplyWarmth(a, 0.5, AtMinute(10))); // 20 min left → 10
        Assert.Equal(TimeSpan.FromMinutes(10), h.Remaining(a, AtMinute(10)));
        Assert.Equal((true, AtMinute(10).Ticks), (h.ApplyWarmth(a, 7, AtMinute(10)), a.hatchUtcTicks)); // fraction clamped to 1
        Assert.False(h.ApplyWarmth(a, 0.5, AtMinute(10))); // already ready
        h.AddNestSlot(AtMinute(11));
        // The added slot goes to the queued egg w at index 1, and the catalyst then makes it
        // ready.
        Assert.Equal((1, true), (w.nestIndex, h.InstantHatch(w, AtMinute(12))));
        Assert.True(h.IsReady(w, AtMinute(12)));
    }

    [Fact]
    public void Restore_KeepsNestedEggsAndPlacesWaitingOnes()
    {
        var h = new Hatchery(3);
        var kept = new EggRecord { nestIndex = 0, hatchUtcTicks = 42 };
        var waiting = new EggRecord { durationTicks = 7 };
        // The saved slot count of 2 replaces the 3 given to the constructor. The nested record
        // keeps slot 0 and its ticks even though it is listed second. The queued one takes slot 1
        // and is due at restore time plus its 7 duration ticks.
        h.Restore(new[] { waiting, kept }, 2, AtMinute(0));
        Assert.Equal((2, 0, 42L, 1, AtMinute(0).Ticks + 7), (h.NestSlots, kept.nestIndex, kept.hatchUtcTicks, waiting.nestIndex, waiting.hatchUtcTicks));
    }
}
