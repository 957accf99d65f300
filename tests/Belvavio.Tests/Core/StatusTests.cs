/*
 * Checks StatusSet: each kind holds one timed effect, and the multipliers of different kinds are
 * multiplied together. Effects end at their end time, and Prune and Remove report whether anything
 * was dropped.
 */
using Belvavio.Core.Combat;
using Xunit;
using static Belvavio.Core.Combat.TamerSupportRules;

namespace Belvavio.Tests.Core;

public class StatusTests
{
    [Fact]
    public void Apply_SameKindReplaces_OtherKindsMultiply()
    {
        var s = new StatusSet();
        s.Apply(Cheer, 0);
        s.Apply(Cheer, 5); // refresh, not stack
        s.Apply(For(StatusKind.Hex), 5);
        // The Cheer applied at 5 lasts 12 s, so 11 s remain at time 6.
        Assert.Equal((2, 11.0), (s.Count, s.Remaining(StatusKind.Cheer, 6)));
        // Cheer's 1.30 and Hex's 0.75 multiply.
        Assert.Equal(1.30 * 0.75, s.AttackMultiplier(6), 9);
        Assert.Equal(1.15 * 0.6, s.SpeedMultiplier(6), 9);
        Assert.Equal((true, false), (IsDebuff(StatusKind.Hex), IsDebuff(StatusKind.Guard)));
    }

    [Fact]
    public void Effects_ExpireAtEnd_PruneDropsOnlyExpired()
    {
        var s = new StatusSet();
        s.Apply(For(StatusKind.Guard), 0); // 10 s
        s.Apply(Cheer, 0); // 12 s
        // Guard from 0 lasts 10 s and is already gone at exactly 10, so damage taken goes back to
        // 1.
        Assert.Equal((0.6, false, 1.0), (s.DamageTakenMultiplier(9.9), s.Has(StatusKind.Guard, 10), s.DamageTakenMultiplier(10)));
        // Prune returns true only when it drops something; the second call finds nothing left to
        // drop.
        Assert.Equal((true, 1, false), (s.Prune(10), s.Count, s.Prune(10)));
        Assert.Equal((true, false), (s.Remove(StatusKind.Cheer), s.Remove(StatusKind.Cheer)));
    }
}
