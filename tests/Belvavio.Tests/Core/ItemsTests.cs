/*
 * Checks three item-state types: BagState over a shared equipped list, Purse with gold and gems
 * that saturate, and Inventory stacks keyed by id. Their Changed events are counted to show they
 * fire only when the state really changes.
 */
using System.Collections.Generic;
using Belvavio.Core.Items;
using Xunit;

namespace Belvavio.Tests.Core;

public class ItemsTests
{
    [Fact]
    public void Bag_EquipReplacesSameSlot_EventsOnlyOnChange()
    {
        var equipped = new List<string> { "helm_a", "ring" };
        var bag = new BagState(equipped, null);
        int changes = 0;
        bag.Changed += () => changes++;
        bag.Equip("helm_b", new[] { "helm_a", "helm_b" });
        // Equipping helm_b removes helm_a and appends helm_b, so ring moves to the front.
        Assert.Equal(new[] { "ring", "helm_b" }, equipped); // writes through to the save list
        bag.Equip("", null);
        bag.Unequip("nothing");
        bag.SetLocked("ring", true);
        bag.SetLocked("ring", true);
        // Only the equip and the first lock count as changes; the empty equip, the unequip of an
        // unworn id and the repeated lock fire nothing.
        Assert.Equal((true, 2), (bag.IsLocked("ring"), changes));
    }

    [Fact]
    public void Purse_ClampsAndRefusesBadSpends()
    {
        var p = new Purse { gold = int.MaxValue - 5, gems = int.MaxValue - 1 };
        p.Add(100);
        p.AddGems(9);
        // Adds that would overflow stop at int.MaxValue.
        Assert.Equal((int.MaxValue, int.MaxValue), (p.gold, p.gems));
        p = new Purse { gold = 50, gems = 5 };
        p.Add(-10);
        // Add(-10) leaves gold at 50, so exactly 50 can be paid; negative amounts and amounts
        // above the balance are refused.
        Assert.Equal((false, false, true, false), (p.TryPay(-1), p.TryPay(51), p.TryPay(50), p.TryPayGems(6)));
    }

    [Fact]
    public void Inventory_StacksAndDropsEmptyStacks()
    {
        var inv = new Inventory(null);
        var seen = new List<(string, int)>();
        inv.Changed += (id, n) => seen.Add((id, n));
        inv.Add("x", 2);
        inv.Add("x");
        inv.Add("y", 0);
        Assert.Equal((1, 3), (inv.UsedSlots, inv.Count("x")));
        // Asking for more than is held, or for zero, is refused; taking all 3 removes the stack
        // and frees its slot.
        Assert.Equal((false, false, true, 0), (inv.TryConsume("x", 4), inv.TryConsume("x", 0), inv.TryConsume("x", 3), inv.UsedSlots));
        // Each event carries the new count. Adding zero "y" fired nothing, and the failed consumes
        // fired nothing.
        Assert.Equal(new[] { ("x", 2), ("x", 3), ("x", 0) }, seen);
    }
}
