/*
 * Checks the CareerRules formulas: exp per career level, the level cap that follows the Tamer
 * level, learn costs, and perk values at given career levels, using constants from CareerCatalog.
 */
using Belvavio.Core.Careers;
using Xunit;
using static Belvavio.Core.Careers.CareerRules;

namespace Belvavio.Tests.Core;

public class CareerRulesTests
{
    [Fact]
    public void Levels_CostAndCapByTamerLevel()
    {
        // +1 cap every 4 Tamer levels up to MaxLevel; first career free
        Assert.Equal((65, 1, 2, CareerCatalog.MaxLevel), (ExpToNext(0), LevelCap(3), LevelCap(4), LevelCap(300)));
        // Career 0 costs nothing; careers 1 and 2 each cost NextCareerCost.
        Assert.Equal((0, CareerCatalog.NextCareerCost, CareerCatalog.NextCareerCost), (LearnCost(0), LearnCost(1), LearnCost(2)));
    }

    [Fact]
    public void Perks_StepAtTheirLevels()
    {
        // Each perk is sampled at levels on either side of a change, for example warmth goes 0.5,
        // then 0.55 at 6, then 0.65 at 7.
        Assert.Equal((0.5, 0.55, 0.65), (WarmthFraction(0), WarmthFraction(6), WarmthFraction(7)));
        Assert.Equal((1.0, 0.95, 0.9), (HatchTimeFactor(2), HatchTimeFactor(4), HatchTimeFactor(5)));
        Assert.Equal((0.0, 0.03, 0.06), (CaptureBonus(2), CaptureBonus(6), CaptureBonus(7)));
        // The capture SP factor drops to 0.8 at level 5, while the cheer energy factor rises to
        // 1.1 from level 1.
        Assert.Equal((1.0, 0.8, 1.0, 1.1), (CaptureSpFactor(4), CaptureSpFactor(5), CheerEnergyFactor(0), CheerEnergyFactor(1)));
        Assert.Equal((1.0, 0.9, 0.8), (SupportCooldownFactor(4), SupportCooldownFactor(7), SupportCooldownFactor(8)));
    }
}
