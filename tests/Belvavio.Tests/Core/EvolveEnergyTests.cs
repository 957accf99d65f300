/*
 * Tests EvolveEnergy: energy capped at Max, stages unlocked up to a highest one, evolving that
 * spends energy, a drain that ends in a revert, and cooldowns after a revert. Time is passed into
 * each call, so tests control the clock exactly.
 */
using Belvavio.Core.Forms;
using Xunit;

namespace Belvavio.Tests.Core;

public class EvolveEnergyTests
{
    [Fact]
    public void Evolve_NeedsUnlockCostAndHigherStage()
    {
        var e = new EvolveEnergy(FormStage.Apex);
        e.Gain(500);
        // Gaining 500 stops at Max.
        Assert.Equal(EvolveEnergy.Max, e.Value);
        Assert.False(e.TryEvolve(FormStage.Resonance, 0)); // not unlocked
        // Evolving to the unlocked Apex at time 0 succeeds and leaves 60 energy.
        Assert.Equal((true, 60.0), (e.TryEvolve(FormStage.Apex, 0), e.Value));
        Assert.False(e.TryEvolve(FormStage.Bloom, 0)); // not higher
        e.Unlock(FormStage.Resonance);
        e.Unlock(FormStage.Bloom); // never lowers
        Assert.True(e.TryEvolve(FormStage.Resonance, 0));
        Assert.False(new EvolveEnergy(FormStage.Ascended).TryEvolve(FormStage.Apex, 0)); // no energy
    }

    [Fact]
    public void Drain_AutoRevertsToBloomWithFullCooldown()
    {
        var e = new EvolveEnergy(FormStage.Apex);
        e.Gain(43);
        e.TryEvolve(FormStage.Apex, 0);
        // While evolved, energy drains: it falls to 1.5 after one unit of time and runs out during
        // the next two. The stage then falls to Bloom at time 3 with 0 energy and 7 units of
        // cooldown left.
        Assert.Equal((false, 1.5), (e.Tick(1, 1), e.Value));
        Assert.Equal((true, FormStage.Bloom, 0.0, 7.0), (e.Tick(2, 3), e.Stage, e.Value, e.CooldownRemaining(3)));
        // Bloom costs nothing to hold, so energy comes back by 2 over two units.
        Assert.Equal((false, 2.0), (e.Tick(2, 5), e.Value)); // Bloom is free: regen
    }

    [Fact]
    public void VoluntaryRevert_ShortensCooldown()
    {
        var e = new EvolveEnergy(FormStage.Ascended);
        e.Gain(100);
        e.TryEvolve(FormStage.Ascended, 0);
        e.DropTo(FormStage.Ascended, 1, true); // not lower: ignored
        Assert.Equal(0, e.CooldownRemaining(1));
        // A voluntary revert at time 10 drops to Sprout and leaves 12 × 0.7 = 8.4 units of
        // cooldown. So Bloom is refused at 18 and allowed at 18.4.
        e.Revert(10, voluntary: true);
        Assert.Equal(FormStage.Sprout, e.Stage);
        Assert.Equal(12 * 0.7, e.CooldownRemaining(10), 9);
        Assert.Equal((false, true), (e.CanEvolve(FormStage.Bloom, 18), e.CanEvolve(FormStage.Bloom, 18.4)));
    }
}
