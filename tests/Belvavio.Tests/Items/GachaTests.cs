/*
 * Plays the gacha panel over a save with 1000 gems and the Dreamy banner at pity 49. It builds a
 * costume catalog so won costumes can be worn. A single pull and a ten-pull are checked against
 * the gems, the pity counter, the gold, the bag and the owned costumes, all read back from the
 * cards the panel shows. A last pull without enough gems must be refused.
 */
using System.Globalization;
using System.Linq;
using Belvavio.Core.Gacha;
using Belvavio.Gameplay.Appearance;
using Belvavio.Gameplay.Gacha;
using Belvavio.Gameplay.Save;
using Belvavio.UI.Menus;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static Belvavio.Tests.Items.ItemScene;

namespace Belvavio.Tests.Items
{
    public class GachaTests : InEnglish
    {
        /// <summary>
        /// Makes a female costume definition whose model is loaded from Costumes/ plus its id.
        /// </summary>
        static CostumeDef Costume(string id, bool owned = false)
        {
            var c = ScriptableObject.CreateInstance<CostumeDef>();
            c.id = id; c.gender = "female"; c.ownedByDefault = owned;
            c.modelPrefab = Resources.Load<GameObject>("Costumes/" + id);
            return c;
        }

        [Fact]
        public void PullsArePaidInGemsOnceApplyTheirResultsKeepThePityAndAWonCostumeIsWorn()
        {
            TamerAppearance look = null;
            Open(d =>
            {
                d.gender = "female";
                d.purse.gems = 1000;
                d.gachaPity.Add(new GachaCounter { banner = "dreamy", pity = 49, pulls = 49 });
            }, () =>
            {
                var catalog = ScriptableObject.CreateInstance<CostumeCatalog>();
                catalog.costumes.Add(Costume("adventure_vest", true));
                // Besides the default vest, the catalog holds every Dreamy costume, so any costume
                // won can be worn.
                catalog.costumes.AddRange(GachaRules.Dreamy.costumes.Select(id => Costume(id)));
                look = Make<TamerAppearance>("TamerLook", "catalog", catalog);
            });
            GachaPanel.Toggle();
            var panel = Object.FindAnyObjectByType<GachaPanel>();
            Button Find(string name) => panel.GetComponentsInChildren<Button>().First(b => b.name == name);
            // Reads the names on the result cards, skipping other Name labels outside a Card.
            string[] Cards() => panel.GetComponentsInChildren<Text>().Where(t => t.name == "Name" && t.transform.parent.name == "Card").Select(t => t.text).ToArray();
            var save = Session.Data;

            Find("Pull1").onClick.Invoke();
            EngineHost.Step(1);
            // The pull at pity 49 is expected to give a costume. The default vest is not listed,
            // so the won costume is the only one owned.
            string won = save.ownedCostumes.Single();
            Assert.Equal(new[] { GachaService.CostumeName(won) }, Cards());
            // One pull costs 100 gems. The pity count goes back to 0 and the pull count goes to
            // 50, and the file shows both were saved.
            Assert.Equal((900, 0, 50), (save.purse.gems, SaveStore.Load().gachaPity[0].pity, SaveStore.Load().gachaPity[0].pulls));

            // Outfit buttons are named by the costume's index in Dreamy.costumes.
            Find("Outfit" + System.Array.IndexOf(GachaRules.Dreamy.costumes, won)).onClick.Invoke();
            Assert.Equal(won, look.Current.id);
            Assert.Equal(won, SaveStore.Load().equippedCostume);

            Find("Pull10").onClick.Invoke();
            EngineHost.Step(1);
            var cards = Cards();
            Assert.Equal(10, cards.Length);
            // The ten-pull uses all 900 gems, so the gems left are only those won, 50 per gem
            // card. The pull count reaches 60.
            Assert.Equal((cards.Count(c => c.StartsWith("Gems ")) * 50, 60), (save.purse.gems, SaveStore.Load().gachaPity[0].pulls));
            // Gold starts at 0, so it must equal the sum of the coin cards, which may use
            // thousands separators.
            Assert.Equal(cards.Where(c => c.Contains(" coins")).Sum(c => int.Parse(c.Split(' ')[0], NumberStyles.AllowThousands, CultureInfo.InvariantCulture)), save.purse.gold);
            foreach (var id in GachaRules.Dreamy.accessories.Append("hatch_catalyst").Append("incubator_warmth"))
                Assert.Equal(cards.Sum(c => c == GachaService.ItemName(id) ? 1 : c == GachaService.ItemName(id) + " x2" ? 2 : 0), Session.Inventory.Count(id));
            // The costume cards plus the first win must match the number owned.
            Assert.Equal(cards.Count(c => GachaRules.Dreamy.costumes.Any(id => GachaService.CostumeName(id) == c)) + 1, save.ownedCostumes.Count);

            save.purse.gems = 99;
            Find("Pull1").onClick.Invoke();
            // With 99 gems the panel shows the 100-gem price and takes nothing.
            Assert.Contains("Not enough gems (need 100)", panel.GetComponentsInChildren<Text>().Select(t => t.text));
            Assert.Equal(99, save.purse.gems);
            Assert.Empty(Play.Errors);
        }
    }
}
