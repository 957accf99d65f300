/*
 * Covers capture odds and the PartyRoster, which tracks members, the active slot, fainting and a
 * swap cooldown. Chance rises as the HP fraction falls and drops when the second level exceeds the
 * third, but it never goes below Min. The roster refuses a swap to the active slot, an empty slot
 * or a fainted slot, and any swap while the cooldown runs.
 */
using System;
using Belvavio.Core.Party;
using Xunit;
using static Belvavio.Core.Party.CaptureRules;

namespace Belvavio.Tests.Core;

public class PartyTests
{
    [Fact]
    public void Capture_GrowsAsHpFallsAndShrinksPerLevelAbove()
    {
        // At full HP with equal levels the chance is 0.15.
        Assert.Equal(0.15f, Chance(1f, 5, 5), 4);
        Assert.Equal(0.90f, Chance(-3f, 5, 5), 4); // hp clamped
        Assert.Equal(0.15f, Chance(1f, 1, 50), 4); // no bonus for lower level
        // Two levels above at zero HP gives 0.90 - 2 × 0.05 = 0.80.
        Assert.Equal(0.80f, Chance(0f, 7, 5), 4);  // -5% per level above
        Assert.Equal(Min, Chance(1f, 9, 5));
        // A roll succeeds only when the rolled value is below the 0.15 chance.
        Assert.Equal((true, false), (Roll(1f, 5, 5, 0.149), Roll(1f, 5, 5, 0.151)));
    }

    static PartyRoster Roster(params string[] ids)
    {
        var r = new PartyRoster(2);
        for (int i = 0; i < ids.Length; i++) r.SetMember(i, ids[i]);
        return r;
    }

    [Fact]
    public void Roster_SwapRefusesSameEmptyFaintedAndDuringCooldown()
    {
        var r = Roster(null, "a", "b", "c");
        r.MarkFainted(3);
        // Slot 0 is empty, so the first member that can be summoned is in slot 1.
        Assert.Equal((true, 1), (r.SummonFirstAvailable(), r.ActiveIndex));
        // The three refusals are, in order: slot 1 is already active, slot 0 is empty, and slot 3
        // has fainted.
        Assert.Equal((false, false, false), (r.TrySwap(1, 0), r.TrySwap(0, 0), r.TrySwap(3, 0)));
        // A swap at time 10 starts a 2 s cooldown, so 1.5 s remain at 10.5.
        Assert.Equal((true, 1.5), (r.TrySwap(2, 10), r.CooldownRemaining(10.5)));
        // The cooldown ends exactly at 12, so 11.9 is refused and 12 is allowed.
        Assert.Equal((false, true), (r.TrySwap(1, 11.9), r.TrySwap(1, 12)));
        Assert.False(new PartyRoster().SummonFirstAvailable());
        Assert.Throws<ArgumentOutOfRangeException>(() => new PartyRoster(-1));
    }

    [Fact]
    public void Roster_FaintActiveWrapsToNextThenEmpties()
    {
        var r = Roster("a", "b");
        r.TrySwap(1, 0);
        (int, int) last = default;
        r.Swapped += (p, n) => last = (p, n);
        // wraps from slot 1 to 0; the auto-switch adds no cooldown
        Assert.Equal((true, 0, 2.0), (r.FaintActive(), r.ActiveIndex, r.CooldownRemaining(0)));
        // With no one left, FaintActive returns false and Swapped reports the move from 0 to -1.
        Assert.Equal((false, (0, -1)), (r.FaintActive(), last));
        Assert.False(r.TrySwap(1, 100)); // fainted cannot come back
        r.Revive(1);
        Assert.True(r.TrySwap(1, 100));
        r.MarkFainted(1); // no auto-switch here
        Assert.Equal(-1, r.ActiveIndex);
        r.Revive(1);
        r.SummonFirstAvailable();
        r.SetMember(1, null); // emptying the active slot
        Assert.Equal(-1, r.ActiveIndex);
    }
}
