/*
 * Checks wild spawns and kill rewards. Tests count the combatants under the Field's spawner, wait
 * for the wilds to deal damage and die, and then read gold, items, exp and bond from the save
 * data. The dress callback can change the spawner's template before the scene runs, which is how
 * the level-gap test sets the wild's level.
 */
using System.Linq;
using Belvavio.Core.Save;
using Belvavio.Gameplay.Combat;
using UnityEngine;
using Xunit;

namespace Belvavio.Tests.Combat
{
    public class WildTests
    {
        [Fact]
        public void SpawnedWildsChaseTheTamerAndAKillPaysGoldLootAndExpThenRespawns()
        {
            using var f = new Field(wildAt: 4f, wildHp: 30, wilds: 2);
            // wilds: 2 puts two Combatant children under the spawner.
            Assert.Equal(2, f.Spawner.GetComponentsInChildren<Combatant>().Length);
            // The wilds must reach and hurt either the tamer or the partner within 10 s.
            Assert.True(Play.Until(() => f.TamerBody.Hp < f.TamerBody.MaxHp || f.Partner.Hp < f.Partner.MaxHp, 10f));
            Assert.True(Play.Until(() => f.Save.purse.gold > 0, 30f));
            int gold = f.Save.purse.gold;
            // One kill pays 8 to 16 coins with a matching "+N coins" message, leaves 2 bond tonics
            // in the bag, and gives 20 exp to both the tamer and Embit.
            Assert.InRange(gold, 8, 16);
            Assert.Contains("+" + gold + " coins", f.Messages);
            Assert.Equal(2, f.Save.items.Single(i => i.id == "bond_tonic").count);
            Assert.Equal(20, f.Save.tamer.exp);
            Assert.Equal(20, f.Save.GetOrCreate("embit").exp);
            // The gold label uses N0 formatting, so large sums are shown with group separators.
            Assert.True(Play.Until(() => f.Text("GoldText") == gold.ToString("N0"), 2f));

            // Inactive children are included so the dead wild stays findable. It hides within 1 s
            // and returns at full HP within 16 s.
            var dead = f.Spawner.GetComponentsInChildren<Combatant>(true).First(c => c.IsDead);
            Assert.True(Play.Until(() => !dead.gameObject.activeSelf, 1f));
            Assert.True(Play.Until(() => dead.gameObject.activeSelf && dead.Hp == dead.MaxHp, 16f));
            Assert.True(Play.Errors.Count == 0, string.Join("\n", Play.Errors));
        }

        [Fact]
        public void AWildMoreThanFifteenLevelsAboveTheTamerPaysNoExp()
        {
            using var f = new Field(wildAt: 4f, wildHp: 30,
                dress: d => ((GameObject)d.Spawner.Get("template")).GetComponent<WildReward>().Set("level", 17));
            Assert.True(Play.Until(() => f.Save.purse.gold > 0, 30f));
            Assert.Equal((0, 0), (f.Save.tamer.exp, f.Save.GetOrCreate("embit").exp));
        }

        [Fact]
        public void AKillSharesExpLeadFullOthersLessWithinTheLevelCapAndRaisesBond()
        {
            using var f = new Field(save: d =>
            {
                d.ownedMembers.Add("aquapup");
                // Embit starts at level 5 with 50 exp and 28 bond exp.
                d.monsters.Add(new MonsterProgress { memberId = "embit", level = 5, exp = 50, bondExp = 28 });
            }, wildAt: 4f);
            Assert.True(Play.Until(() => f.Save.tamer.exp > 0, 30f));
            var lead = f.Save.GetOrCreate("embit");
            Assert.Equal(20, f.Save.tamer.exp);
            // The kill's 20 exp lifts Embit to level 6 with 0 exp left and bond level 1, while
            // Aquapup, not leading, gets 6. The MAX label below shows level 6 is the cap here.
            Assert.Equal((6, 0, 1), (lead.level, lead.exp, lead.bondLevel));
            Assert.Equal(6, f.Save.GetOrCreate("aquapup").exp);
            Assert.Contains("Embit reached Lv 6!", f.Messages);
            Assert.Contains("Bond with Embit rose to 1", f.Messages);
            EngineHost.Step();
            Assert.Equal("Lv 6  ·  Bond 1", f.Text("PartnerLevel"));
            Assert.Equal("MAX", f.Text("PartnerExp"));
            Assert.True(Play.Errors.Count == 0, string.Join("\n", Play.Errors));
        }
    }
}
