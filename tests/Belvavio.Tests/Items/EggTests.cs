/*
 * Plays the egg loop through the item test scene. A fainted partner becomes an egg in the lowest
 * free nest, warmth and a catalyst shorten or finish its hatch, and a captured egg is hatched at
 * the incubator for a fee. NestView objects show or hide an egg for their nest index, and a
 * PartySlotButton's status chip shows the time left. The save's eggs, items, purse and party are
 * checked afterwards.
 */
using System.Linq;
using Belvavio.Core.Eggs;
using Belvavio.Core.Items;
using Belvavio.Core.Save;
using Belvavio.Gameplay.Combat;
using Belvavio.Gameplay.Party;
using Belvavio.Gameplay.Save;
using Belvavio.UI.HUD;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static Belvavio.Tests.Items.ItemScene;

namespace Belvavio.Tests.Items
{
    public class EggTests : InEnglish
    {
        /// <summary>
        /// Builds a NestView for one nest index and returns its egg object, so a test can see
        /// whether that nest shows an egg.
        /// </summary>
        static GameObject Nest(int index)
        {
            var egg = new GameObject("Egg" + index).AddComponent<MeshRenderer>();
            Make<NestView>("Nest" + index, "nestIndex", index, "eggRenderer", egg, "party", Party);
            return egg.gameObject;
        }

        [Fact]
        public void AFaintedPartnerIncubatesInTheLowestFreeNestWarmthAndCatalystHatchItBackIntoTheParty()
        {
            GameObject egg0 = null, egg1 = null;
            Text chip = null;
            Open(d => d.items.AddRange(new[] { new ItemStack { id = "incubator_warmth", count = 1 }, new ItemStack { id = "hatch_catalyst", count = 1 } }), () =>
            {
                egg0 = Nest(0); egg1 = Nest(1);
                chip = Ui<Text>("Chip");
                On<PartySlotButton>(new GameObject("Slot0", typeof(RectTransform)), "party", Party, "statusChip", Ui<Image>("ChipBack"), "statusText", chip);
            });

            Party.GetBody(0).GetComponent<Combatant>().Kill();
            EngineHost.Step(1);
            Assert.True(Party.Roster.IsFainted(0));
            Assert.True(egg0.activeSelf);
            Assert.False(egg1.activeSelf);
            // The chip shows the 30 minutes left as mm:ss, and the pattern allows a tick of drift
            // below 30:00.
            Assert.Matches("^(29:5.|30:00)$", chip.text);
            // Only the start of the message is fixed, because it ends with the hatch time.
            Assert.Contains(Said, s => s.StartsWith("Embit turned into an egg in your bag (hatches in "));

            Service.Use("incubator_warmth");
            EngineHost.Step(1);
            // Warmth leaves about half, so the chip drops to around 15 minutes.
            Assert.Matches("^(14:5.|15:00)$", chip.text);

            Service.Use("hatch_catalyst");
            EngineHost.Step(1);
            Assert.Equal("Ready!", chip.text);
            // Play.Until waits up to 2 s for the ready egg to hatch and the member to stop being
            // fainted.
            Assert.True(Play.Until(() => !Party.Roster.IsFainted(0), 2f));
            Assert.False(egg0.activeSelf);
            Assert.Contains("Embit hatched and is back on your team!", Said);
            Assert.Empty(Session.Data.eggs);
            // Both items were used, so the bag is empty.
            Assert.Empty(Session.Data.items);
            Assert.Empty(Play.Errors);
        }

        [Fact]
        public void TheIncubatorNearTheHatcheryHatchesAReadyCapturedEggForItsFeeOnce()
        {
            Open(d =>
            {
                d.purse.gold = 100;
                // A due tick of 1 is long past, so this captured level-2 egg is already ready in
                // nest 0.
                d.eggs.Add(new EggRecord { memberId = "mossling", captured = true, level = 2, nestIndex = 0, hatchUtcTicks = 1 });
            });
            var panel = Object.FindAnyObjectByType<IncubatorUi>();
            Assert.False(IncubatorUi.IsOpen);

            // Moving the Tamer 3 units from the hatchery centre opens the incubator after one
            // step.
            Tamer.position = Center.position + Vector3.right * 3f;
            EngineHost.Step(1);
            Assert.True(IncubatorUi.IsOpen);
            // Hatching this level-2 Mossling costs 140 coins.
            Assert.Contains("Mossling – 140 coins", panel.GetComponentsInChildren<Text>().Select(t => t.text));
            var hatch = panel.GetComponentsInChildren<Button>().Single();
            hatch.onClick.Invoke();
            Assert.Contains("Not enough coins. Hatching costs 140 coins", Said);
            // With 100 coins the hatch is refused with a message, and no gold is taken.
            Assert.Equal(100, Session.Data.purse.gold);

            Session.Data.purse.Add(100);
            hatch.onClick.Invoke();
            // The second click does nothing, because the egg is already being hatched.
            hatch.onClick.Invoke();
            EngineHost.Step(1);
            // 200 coins minus one fee of 140 leaves 60.
            Assert.Equal(60, Session.Data.purse.gold);
            Assert.True(Party.IndexOf("mossling") >= 0);
            Assert.Contains("Mossling hatched and joined your team!", Said);
            Assert.Empty(SaveStore.Load().eggs);
            Assert.False(IncubatorUi.IsOpen);
            Assert.Empty(Play.Errors);
        }
    }
}
