/*
 * Tests DamageMath.Compute and SpMeter. Compute turns attack, defense, a multiplier, a fourth
 * factor and a roll into damage. SpMeter is an SP pool that refuses over-spends whole and
 * regenerates up to its maximum.
 */
using Belvavio.Core.Combat;
using Xunit;
using static Belvavio.Core.Combat.DamageMath;

namespace Belvavio.Tests.Core;

public class CombatMathTests
{
    [Fact]
    public void Damage_DefenseVarianceAndFloors()
    {
        // 100 defense halves; negative defense ignored; roll clamped to 0..1
        Assert.Equal((100, 50, 100), (Compute(100, 0, 1, 1, 0.5), Compute(100, 100, 1, 1, 0.5), Compute(100, -50, 1, 1, 0.5)));
        // Rolls of -3 and 7 clamp to 0 and 1, which give the 95 and 105 ends of the spread around
        // 100.
        Assert.Equal((95, 105), (Compute(100, 0, 1, 1, -3), Compute(100, 0, 1, 1, 7)));
        Assert.Equal(1, Compute(1, 500, 0.1, 1, 0)); // a hit does at least 1
        // Zero attack, or 0 as the fourth argument, gives 0 damage despite the floor of 1.
        Assert.Equal((0, 0), (Compute(0, 0, 1, 1, 0.5), Compute(100, 0, 1, 0, 0.5)));
    }

    [Fact]
    public void SpMeter_SpendIsAtomicAndRegenCaps()
    {
        // Maximum 10 and regen 2 per unit of time.
        var sp = new SpMeter(10, 2);
        // Spending 10.5 of 10 fails and leaves 10 untouched; spending 7 then leaves 3.
        Assert.Equal((false, 10.0, true), (sp.TrySpend(10.5), sp.Current, sp.TrySpend(7)));
        // The negative tick changes nothing. Tick(1) adds 2, so the meter holds 5 of 10, which is
        // 0.5.
        sp.Tick(-5);
        sp.Tick(1);
        Assert.Equal(0.5, sp.Normalized, 9);
        // A long tick stops at the maximum of 10.
        sp.Tick(100);
        Assert.Equal(10, sp.Current);
        Assert.Equal((true, 0.0), (sp.TrySpend(10 + 1e-10), sp.Current)); // float slack
        // A negative maximum gives Normalized 0.
        Assert.Equal(0, new SpMeter(-3, 1).Normalized);
    }
}
