/*
 * Checks SaveData.Upgrade, which brings a save to CurrentVersion by filling null lists and zero
 * values with defaults and by cleaning the member lists, and NewCharacter, which seeds a fresh
 * save.
 */
using System.Collections.Generic;
using Belvavio.Core.Progression;
using Belvavio.Core.Save;
using Xunit;

namespace Belvavio.Tests.Core;

public class SaveDataTests
{
    [Fact]
    public void Upgrade_OldSaveFillsGapsAndMarksIntroDone()
    {
        var d = new SaveData
        {
            saveVersion = 4, eggs = null, purse = null, ownedMembers = null, quickItems = null, gender = null,
            tamer = new TamerProgress { level = 0 }, nestSlots = 0, bagCapacity = 0,
            storedMembers = new List<string> { "embit", "ghost", "" }
        };
        d.Upgrade();
        // The null eggs and purse come back as new objects.
        Assert.Equal((SaveData.CurrentVersion, true, true), (d.saveVersion, d.eggs != null, d.purse != null));
        // Level 0, zero slots and zero capacity become 1, 2 and 100.
        Assert.Equal((1, 2, 100), (d.tamer.level, d.nestSlots, d.bagCapacity));
        // The old version-4 save is treated as already past character creation, the prologue and
        // the tutorial, and its null gender becomes female.
        Assert.Equal((true, true, true, "female"), (d.characterCreated, d.prologueDone, d.tutorialDone, d.gender));
        Assert.Equal(new[] { "embit" }, d.ownedMembers);
        Assert.Equal(new[] { "embit" }, d.storedMembers); // unowned and empty dropped
        // The null quick bar gets the default four items plus one empty entry.
        Assert.Equal(new[] { "bond_tonic", "incubator_warmth", "hatch_catalyst", "nest_slot", "" }, d.quickItems);
    }

    [Fact]
    public void NewCharacter_KeepsNoMembersUntilPrologueDone()
    {
        var d = SaveData.NewCharacter("x");
        // An unknown gender such as "x" gives female.
        Assert.Equal(("male", "female"), (SaveData.NewCharacter("male").gender, d.gender));
        d.quickItems = new List<string> { "a" };
        d.Upgrade();
        // Before the prologue is done, Upgrade grants no members and leaves the flags unset.
        Assert.Equal((0, false, false), (d.ownedMembers.Count, d.prologueDone, d.tutorialDone));
        Assert.Equal(new[] { "a", "", "", "", "" }, d.quickItems); // padded to 5
        d.prologueDone = true;
        d.Upgrade();
        // Once prologueDone is set, the next Upgrade grants embit.
        Assert.Equal(new[] { "embit" }, d.ownedMembers);
    }
}
