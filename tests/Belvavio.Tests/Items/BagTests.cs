/*
 * Drives the inventory panel through the item test scene. The panel's widgets are built by hand
 * and the panel is opened over a save holding the named items. The tests then click tabs, type a
 * search and press equip, lock, sell and use. Results are read from the listed slot views, the
 * panel's labels, the saved file through SaveStore.Load and the live combatants. The panel and
 * widgets sit in static fields, so OpenBag must run before Listed or Pick in each test.
 */
using System.Linq;
using Belvavio.Core.Items;
using Belvavio.Core.Save;
using Belvavio.Gameplay.Combat;
using Belvavio.Gameplay.Items;
using Belvavio.Gameplay.Save;
using Belvavio.UI.Menus;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static Belvavio.Tests.Items.ItemScene;

namespace Belvavio.Tests.Items
{
    public class BagTests : InEnglish
    {
        static InventoryPanel bag;
        static GridLayoutGroup grid;
        static InputField search;
        static Button equip, lockButton, use, sell;
        static Text equipLabel, sellLabel, gold;
        static InventoryPanel.CategoryTab[] tabs;

        /// <summary>
        /// Each button gets a RectTransform so it sits in the UI like the scene's own buttons.
        /// </summary>
        static Button NewButton(string name) => new GameObject(name, typeof(RectTransform)).AddComponent<Button>();

        static void OpenBag(params string[] items)
        {
            // Each id goes into the save as a stack of one before the scene boots.
            Open(d => d.items.AddRange(items.Select(id => new ItemStack { id = id, count = 1 })), () =>
            {
                var slot = new GameObject("Slot", typeof(RectTransform));
                // The slot template's Button is wired as its "button", which is the one Pick later
                // clicks.
                var template = On<InventorySlotView>(slot, "button", slot.AddComponent<Button>());
                grid = Ui<GridLayoutGroup>("Grid");
                search = Ui<InputField>("Search");
                // The tab order is All, Equipment, Consumable, so tabs[0] and tabs[2] in the tests
                // mean All and Consumable.
                tabs = new[] { ItemCategory.All, ItemCategory.Equipment, ItemCategory.Consumable }
                    .Select(c => new InventoryPanel.CategoryTab { category = c, button = NewButton(c + "Tab") }).ToArray();
                bag = Make<InventoryPanel>("Bag", "window", new GameObject("Window"), "catalog", Resources.Load<ItemCatalog>("ItemCatalog"),
                    "slotTemplate", template, "grid", grid, "searchInput", search, "tabs", tabs, "goldText", gold = Ui<Text>("Gold"),
                    "equipButton", equip = NewButton("Equip"), "equipLabel", equipLabel = Ui<Text>("EquipLabel"), "lockButton", lockButton = NewButton("Lock"),
                    "useButton", use = NewButton("Use"), "sellButton", sell = NewButton("Sell"), "sellLabel", sellLabel = Ui<Text>("SellLabel"));
            });
            // The panel starts closed; Toggle opens it so the grid is filled.
            bag.Toggle();
        }

        /// <summary>
        /// Slot views with no Definition are empty cells and are skipped.
        /// </summary>
        static string[] Listed() => grid.GetComponentsInChildren<InventorySlotView>().Where(s => s.Definition != null).Select(s => s.Definition.Id).ToArray();

        /// <summary>
        /// Selects an item by clicking its slot. First throws if the id is not listed.
        /// </summary>
        static void Pick(string id) => grid.GetComponentsInChildren<InventorySlotView>().First(s => s.Definition?.Id == id).GetComponent<Button>().onClick.Invoke();

        [Fact]
        public void TheBagFiltersAndEquipsOnePiecePerSlotAndWornGearChangesTheTamerAndPartner()
        {
            OpenBag("acc_sakura_bag", "acc_moon_bag", "charm_storm_feather", "bond_tonic");
            Assert.Equal(4, Listed().Length);
            // The Consumable tab leaves only bond_tonic.
            tabs[2].button.onClick.Invoke();
            Assert.Equal(new[] { "bond_tonic" }, Listed());
            tabs[0].button.onClick.Invoke();
            search.text = "bag";
            // Search "bag" matches both bags. The panel's order is not asserted, so the result is
            // sorted first.
            Assert.Equal(new[] { "acc_moon_bag", "acc_sakura_bag" }, Listed().OrderBy(x => x));
            // Clearing the search lists every item again before the equip steps.
            search.text = "";

            Pick("acc_sakura_bag");
            equip.onClick.Invoke();
            // Once the piece is worn, the same button offers to take it off.
            Assert.Equal("Unequip", equipLabel.text);
            Pick("acc_moon_bag");
            equip.onClick.Invoke();
            Pick("charm_storm_feather");
            equip.onClick.Invoke();
            // The moon bag has pushed out the sakura bag, and the charm sits beside it. Reading
            // the file shows the change was saved at once.
            Assert.Equal(new[] { "acc_moon_bag", "charm_storm_feather" }, SaveStore.Load().equippedItems.OrderBy(x => x));

            // Half a second of engine time lets the worn gear reach the combatants: Tamer max HP
            // 120 and the partner's speed ×1.1.
            EngineHost.Run(0.5f);
            Assert.Equal(120, Tamer.GetComponent<Combatant>().MaxHp);
            Assert.Equal(1.1f, Party.ActiveBody.GetComponent<Combatant>().GearSpeedMultiplier, 3);
            Assert.Empty(Play.Errors);
        }

        [Fact]
        public void ALockedItemStaysUnsoldASoldOnePaysItsPriceGearAboveTheTamerLevelStaysOffAndUseConsumes()
        {
            OpenBag("acc_sakura_bag", "helm_indigo_steel", "bond_tonic");
            Pick("acc_sakura_bag");
            lockButton.onClick.Invoke();
            // Both clicks are refused while the item is locked, so gold stays 0.
            sell.onClick.Invoke(); sell.onClick.Invoke();
            Assert.Equal(0, Session.Data.purse.gold);
            lockButton.onClick.Invoke();
            sell.onClick.Invoke();
            Assert.Equal("Confirm sell?", sellLabel.text);
            // The first click only asks for confirmation; the second sells.
            sell.onClick.Invoke();
            EngineHost.Step(1);
            // After one step the gold label shows the 500 the sale paid.
            Assert.Equal("500", gold.text);
            Assert.DoesNotContain("acc_sakura_bag", Listed());

            Pick("helm_indigo_steel");
            // The helm needs Tamer level 10, so the label says so and equipping it is refused.
            Assert.Equal("Needs Lv 10", equipLabel.text);
            equip.onClick.Invoke();
            Assert.Empty(Session.Data.equippedItems);

            var partner = Party.ActiveBody.GetComponent<Combatant>();
            partner.ApplyDamage(null, 50);
            Pick("bond_tonic");
            use.onClick.Invoke();
            // 50 damage and then the tonic leave the partner at 90 HP.
            Assert.Equal(90, partner.Hp);
            Assert.Contains("Embit recovered with a Bond Tonic", Said);
            // The only tonic is used, so its stack is gone from the save.
            Assert.Empty(SaveStore.Load().items.Where(s => s.id == "bond_tonic"));
            Assert.Empty(Play.Errors);
        }
    }
}
