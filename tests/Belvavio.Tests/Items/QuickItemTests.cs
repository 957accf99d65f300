using System.Linq;
using Belvavio.Core.Eggs;
using Belvavio.Core.Items;
using Belvavio.Core.Save;
using Belvavio.Gameplay.Save;
using Belvavio.UI.HUD;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static Belvavio.Tests.Items.ItemScene;

namespace Belvavio.Tests.Items
{
    public class QuickItemTests : InEnglish
    {
        static QuickItemBar.Slot[] slots;
        static Transform canvas;

        static void OpenWithBar(System.Action<SaveData> save) => Open(save, () =>
        {
            canvas = Ui<Canvas>("HUD").transform;
            slots = Enumerable.Range(1, 5).Select(i => new QuickItemBar.Slot
            {
                button = new GameObject("Item" + i, typeof(RectTransform)).AddComponent<Button>(),
                countText = Ui<Text>("Count" + i),
            }).ToArray();
            var bar = new GameObject("QuickItemBar", typeof(RectTransform));
            bar.transform.SetParent(canvas, false);
            On<QuickItemBar>(bar, "slots", slots, "items", Service);
        });

        [Fact]
        public void ThePickerFillsAnEmptySlotAndTheSlotUsesOneItem()
        {
            OpenWithBar(d => d.items.Add(new ItemStack { id = "nest_slot", count = 2 }));
            Assert.Equal("+", slots[4].countText.text);

            slots[4].button.onClick.Invoke();
            canvas.Find("PickerPanel/Row3").GetComponent<Button>().onClick.Invoke();
            EngineHost.Step(1);
            Assert.Null(canvas.Find("PickerPanel"));
            Assert.Equal("2", slots[4].countText.text);
            Assert.Equal("nest_slot", SaveStore.Load().quickItems[4]);

            slots[4].button.onClick.Invoke();
            EngineHost.Step(1);
            Assert.Equal("1", slots[4].countText.text);
            Assert.Contains("The Hatchery now has 6 nests", Said);
            Assert.Equal(6, SaveStore.Load().nestSlots);
            Assert.Empty(Play.Errors);
        }

        [Fact]
        public void ShortOfTheHatchFeeTheCatalystSaysSoOncePerUseNotEveryFrame()
        {
            OpenWithBar(d =>
            {
                d.items.Add(new ItemStack { id = "hatch_catalyst", count = 1 });
                d.eggs.Add(new EggRecord { memberId = "mossling", captured = true, durationTicks = System.TimeSpan.TicksPerHour });
            });
            EngineHost.Step(30);
            Assert.Empty(Said);

            slots[2].button.onClick.Invoke();
            EngineHost.Step(30);
            Assert.Equal(new[] { "Not enough coins for the hatching fee" }, Said);
            Assert.Equal("1", slots[2].countText.text);
            Assert.Empty(Play.Errors);
        }
    }
}
