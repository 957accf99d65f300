/*
 * Tests GachaRules.Pull on the Dreamy banner with a fixed-roll Random, so every outcome is
 * deterministic. The tests cover the ten-pull guarantee, duplicate accessories turning into gold,
 * pity forcing an unowned costume, and gems once every costume is owned. The Pull helper passes
 * pity by ref, so a test can chain pulls and watch the counter carry over.
 */
using System;
using Belvavio.Core.Gacha;
using Xunit;
using static Belvavio.Core.Gacha.GachaRules;

namespace Belvavio.Tests.Core;

public class GachaRulesTests
{
    /// Every roll lands at the given point of the table (×1000); every pick takes the first choice.
    sealed class FixedRng(double roll) : Random
    {
        public override double NextDouble() => roll;
        public override int Next(int maxValue) => 0;
    }

    /// <summary>
    /// Only the results are returned; the pity count comes back through the ref.
    /// </summary>
    static GachaReward[] Pull(int count, ref int pity, double roll, string[] owned = null, Func<string, bool> has = null) =>
        GachaRules.Pull(Dreamy, count, owned, has, ref pity, new FixedRng(roll)).results;

    [Fact]
    public void TenPull_GuaranteesAnExclusiveOnTheLastPull()
    {
        int pity = 0;
        // A roll of 0.9 pays coins for nine pulls. The tenth is the exclusive sakura bag, and pity
        // reaches 10.
        var r = Pull(10, ref pity, 0.9);
        for (int i = 0; i < 9; i++) Assert.Equal(("gold", CoinsPrize), (r[i].kind, r[i].count));
        Assert.Equal(("item", "acc_sakura_bag", 10), (r[9].kind, r[9].id, pity));
    }

    [Fact]
    public void Accessory_DuplicateBecomesGold_IncludingEarlierInSamePull()
    {
        int pity = 0;
        // A roll of 0.1 draws an accessory. The second would repeat the first, so it pays
        // DuplicateAccessoryGold. With has returning true, even a lone pull is a duplicate.
        var r = Pull(2, ref pity, 0.1);
        Assert.Equal(("item", "gold", DuplicateAccessoryGold), (r[0].kind, r[1].kind, r[1].count));
        Assert.Equal("gold", Pull(1, ref pity, 0.1, has: id => true)[0].kind);
    }

    [Fact]
    public void Pity_ForcesAnUnownedCostumeAndResets()
    {
        // Pity one short of Dreamy.pity, with fairy_sakura owned, forces witch_star and resets
        // pity to 0.
        int pity = Dreamy.pity - 1;
        var r = Pull(1, ref pity, 0.9, new[] { "fairy_sakura" });
        Assert.Equal(("costume", "witch_star", 0), (r[0].kind, r[0].id, pity));
        // Two costume rolls with nothing owned take fairy_sakura first, then witch_star, because
        // the first pick is excluded.
        r = Pull(2, ref pity, 0.0);
        Assert.Equal(("fairy_sakura", "witch_star"), (r[0].id, r[1].id)); // no repeat within a pull
    }

    [Fact]
    public void AllCostumesOwned_CostumeRollPaysGemsAndPityKeepsCounting()
    {
        int pity = 60;
        // With every costume owned, the costume roll pays AllOwnedGems, and pity still goes from
        // 60 to 61.
        var r = Pull(1, ref pity, 0.0, Dreamy.costumes);
        Assert.Equal(("gems", AllOwnedGems, 61), (r[0].kind, r[0].count, pity));
    }
}
