using Belvavio.Gameplay.Save;
using Belvavio.UI.HUD;
using Belvavio.UI.Menus;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Belvavio.Tests.Story
{
    public class HudMenuTests
    {
        /// <summary>
        /// Builds one HUD square. HudMenuButton is added last, after the Image, Button and "Label"
        /// child already exist on the object.
        /// </summary>
        static GameObject Square(Transform bar, string name, float x)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Button));
            go.transform.SetParent(bar, false);
            ((RectTransform)go.transform).anchoredPosition = new Vector2(x, 0f);
            new GameObject("Label", typeof(RectTransform), typeof(Text)).transform.SetParent(go.transform, false);
            go.AddComponent<HudMenuButton>();
            return go;
        }

        [Fact]
        public void SquaresOpenTheirScreensTheBagAddsTheCharacterTwinAndOthersAreComingSoon()
        {
            InventoryPanel bag = null;
            GameObject bagSquare = null, gacha = null, shop = null;
            Text toast = null;
            Play.Boot("Belvavio_Capital", () =>
            {
                new GameObject("SaveSession").AddComponent<SaveSession>();
                var hud = new GameObject("HUD_Canvas", typeof(RectTransform)).AddComponent<Canvas>().transform;
                toast = new GameObject("Toast", typeof(RectTransform), typeof(Text)).GetComponent<Text>();
                toast.gameObject.AddComponent<ToastView>().Set("label", toast);
                bag = new GameObject("Inventory").AddComponent<InventoryPanel>();
                var window = new GameObject("Window");
                window.SetActive(false);
                bag.Set("window", window);
                bagSquare = Square(hud, "Menu_กระเป๋า", 0f);
                bagSquare.GetComponent<HudMenuButton>().Set("inventory", bag);
                gacha = Square(hud, "Menu_กาชา", -100f);
                Square(hud, "Menu_ภารกิจ", 100f);
                Square(hud, "Menu_เมนู", 200f);
                shop = Square(hud, "Menu_ร้าน", 300f);
                // The shop square gets a screen name and no panel, so its click can only post a
                // toast.
                shop.GetComponent<HudMenuButton>().Set("screenName", "ร้านคู่หู");
            });
            // One frame is enough for the HUD to add the character twin beside the bag square.
            EngineHost.Step(1);

            var twin = bagSquare.transform.parent.Find("Menu_ตัวละคร");
            // The twin takes x = -100, where gacha stood, and gacha moves one slot left, from -100
            // to -200. The bag stays at 0.
            Assert.Equal(-100f, ((RectTransform)twin).anchoredPosition.x);
            Assert.Equal(-200f, ((RectTransform)gacha.transform).anchoredPosition.x);
            // The twin's label is its name without the "Menu_" prefix.
            Assert.Equal("ตัวละคร", twin.GetComponentInChildren<Text>().text);

            // Each click opens its own panel, and none closes another, so all five are open
            // together.
            foreach (var name in new[] { "Menu_ตัวละคร", "Menu_เมนู", "Menu_ภารกิจ", "Menu_กาชา", "Menu_กระเป๋า" })
                GameObject.Find(name).GetComponent<Button>().onClick.Invoke();
            Assert.True(CharacterPanel.IsOpen && GameMenuPanel.IsOpen && QuestPanel.IsOpen && GachaPanel.IsOpen && bag.IsOpen);

            // The toast is checked in English; finally puts Thai back so later tests still see
            // Thai strings.
            Loc.Set(Language.English);
            try
            {
                shop.GetComponent<Button>().onClick.Invoke();
                EngineHost.Step(1);
                Assert.Equal("Partner Shop — coming soon", toast.text);
            }
            finally { Loc.Set(Language.Thai); }
            Assert.Empty(Play.Errors);
        }
    }
}
