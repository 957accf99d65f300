/*
 * Checks the level formulas and the two progress records: TamerProgress, and MonsterProgress with
 * its level, EXP, bond, stage unlocks and soft death. AddExp and AddBond return the number of
 * levels gained and carry leftover EXP into the next level until a cap stops them.
 */
using System;
using Belvavio.Core.Forms;
using Belvavio.Core.Progression;
using Belvavio.Core.Save;
using Xunit;
using static Belvavio.Core.Progression.LevelRules;

namespace Belvavio.Tests.Core;

public class ProgressionTests
{
    [Fact]
    public void LevelRules_Formulas()
    {
        // level floored at 1; Tamer EXP steps every 10 levels
        Assert.Equal((28, 100, 252, 60), (ExpToNext(0), TamerExpToNext(10), TamerExpToNext(11), BondPointsToNext(2)));
        // A gap of 15 levels still earns EXP; a gap of 16 does not.
        Assert.Equal((true, false), (ExpAllowed(20, 35), ExpAllowed(20, 36)));
        Assert.Equal(1.6f, StatMultiplier(11), 4);
        // Each stage's cap is one below the next stage's minimum level from HatchRules.
        Assert.Equal(new[] { 14, 29, 44, 59, 75 }, Array.ConvertAll((FormStage[])Enum.GetValues(typeof(FormStage)), LevelCap));
    }

    [Fact]
    public void Tamer_AddExpCarriesOverAndStopsAtMax()
    {
        var t = new TamerProgress();
        // Negative EXP gains nothing. At 100 EXP per level below 10, 250 EXP buys two levels with
        // 50 left over.
        Assert.Equal((0, 2, 3, 50), (t.AddExp(-5), t.AddExp(250), t.level, t.exp));
        t = new TamerProgress { level = 299 };
        // A huge gain at 299 stops at the cap of 300, with EXP cleared.
        Assert.Equal((1, 300, 0), (t.AddExp(1000000), t.level, t.exp));
    }

    [Fact]
    public void Monster_ExpAndBondStopAtTheirCaps()
    {
        var m = new MonsterProgress();
        // The second argument is the level cap. ExpToNext gives 28 at level 1, so 30 EXP reaches
        // level 2 with 2 left.
        Assert.Equal((1, 2, 2), (m.AddExp(30, 14), m.level, m.exp));
        // Once at the cap of 3, EXP is cleared and further gains return 0.
        Assert.Equal((1, 3, 0, 0), (m.AddExp(10000, 3), m.level, m.exp, m.AddExp(10, 3)));
        Assert.Equal((1, 1, 10), (m.AddBond(40), m.bondLevel, m.bondExp));
        // Bond stops at level 10 with its EXP cleared.
        Assert.Equal((9, 10, 0), (m.AddBond(100000), m.bondLevel, m.bondExp));
    }

    [Fact]
    public void Monster_UnlockBloomOnceAndSoftDeath()
    {
        var m = new MonsterProgress { level = 15 };
        Assert.False(m.TryUnlockByLevel(FormStage.Sprout)); // not released
        Assert.False(new MonsterProgress { level = 14 }.TryUnlockByLevel(FormStage.Bloom));
        // Level 15 reaches Bloom once; Apex needs 45, so it is refused.
        Assert.Equal((true, false), (m.TryUnlockByLevel(FormStage.Bloom), m.TryUnlockByLevel(FormStage.Apex)));
        m = new MonsterProgress { level = 40, exp = 9, bondLevel = 4, bondExp = 3, highestUnlocked = FormStage.Apex };
        m.ApplySoftDeath();
        // Soft death drops level 40 to 30 and clears EXP and bond.
        Assert.Equal((30, 0, 0, 0), (m.level, m.exp, m.bondLevel, m.bondExp));
    }
}
