/*
 * Pins the gear rules: turning a label and a signed percent into a stat and an amount, the curves
 * that turn stat totals into combat effects, and how GearTotals sums gear and feeds DamageTaken.
 * Each assertion packs several results into one tuple, so one Equal checks them all together.
 */
using Belvavio.Core.Items;
using Xunit;
using static Belvavio.Core.Items.GearRules;

namespace Belvavio.Tests.Core;

public class GearRulesTests
{
    /// <summary>
    /// The rows cover a padded English label with a plus sign, a Thai label with a negative value,
    /// an unknown label, and a known label whose value is not a number; the last still reports
    /// Luck, with amount 0.
    /// </summary>
    [Theory]
    [InlineData(" Attack Speed ", "+12.5%", true, GearStat.AttackSpeed, 12.5)]
    [InlineData("พลังป้องกัน", "-8%", true, GearStat.Defense, -8)]
    [InlineData("charisma", "+5%", false, GearStat.Attack, 0)]
    [InlineData("luck", "lots", false, GearStat.Luck, 0)]
    public void TryParse_LabelsInEitherLanguage(string label, string value, bool ok, GearStat stat, double amount)
    {
        // Tuple elements are evaluated left to right, so s and a are read only after TryParse has
        // set them.
        Assert.Equal((ok, stat, amount), (GearRules.TryParse(label, value, out var s, out var a), s, a));
    }

    [Fact]
    public void Effects_ScaleAndCap()
    {
        Assert.Equal((2.0, 1.0, 2.0), (AttackMultiplier(1000), AttackMultiplier(-500), MaxHpMultiplier(3000)));
        Assert.Equal(0.5, DefenseDamageTaken(DefenseRatingPerHalf));
        Assert.Equal(0.6, ResistDamageTaken(30, 30), 9); // capped at 40%
        // A negative first argument is expected to give 1, not more than full damage.
        Assert.Equal(1, ResistDamageTaken(-30, 10));
        Assert.Equal(0.15, CritChance(10, 10), 9); // luck counts half
        Assert.Equal(0.5, CritChance(90, 0), 9);
        Assert.Equal((1.5, 1.3, 0.3), (AttackRate(80), MoveSpeed(99), EvadeChance(99)));
        Assert.Equal((true, false), (IsPartnerSlot("orb"), IsPartnerSlot("helm")));
    }

    [Fact]
    public void Totals_SumAndFeedDamageTaken()
    {
        // Defense 1000 is expected to halve damage and resist 20 to take 20% off, so together they
        // give 0.5 × 0.8 = 0.4.
        var t = new GearTotals();
        var other = new GearTotals();
        other.Add(GearStat.Defense, 1000);
        other.Add(GearStat.Resist, 20);
        Assert.Equal((true, 1.0), (t.IsEmpty, DamageTaken(null)));
        t.Add(other);
        // Adding null totals is expected to be ignored and not to throw.
        t.Add(null);
        Assert.False(t.IsEmpty);
        Assert.Equal(0.5 * 0.8, DamageTaken(t), 9);
    }
}
