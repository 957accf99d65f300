using System.Linq;
using Belvavio.Gameplay.World;
using Belvavio.UI.HUD;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static Belvavio.Tests.Items.ItemScene;

namespace Belvavio.Tests.Items
{
    public class ShopTests : InEnglish
    {
        static ShopPanel.Row Row(int i) => new ShopPanel.Row
        {
            root = new GameObject("Row" + i), buy = Ui<Button>("Buy" + i), buyLabel = Ui<Text>("BuyLabel" + i),
        };

        [Fact]
        public void AtTheShopkeeperCoinsBuyAnItemAndAPartnerASoldOutPartnerAndAShortPurseAreRefused()
        {
            GameObject window = null;
            Text title = null;
            ShopPanel.Row[] rows = null;
            Open(d => d.purse.gold = 330, () =>
            {
                var keeper = Make<ShopKeeper>("Keeper", "offers", new[]
                {
                    new ShopKeeper.Offer { kind = ShopKeeper.OfferKind.Partner, id = "mossling", label = "Mossling", price = 250 },
                    new ShopKeeper.Offer { kind = ShopKeeper.OfferKind.Item, id = "bond_tonic", label = "Bond Tonic", price = 50 },
                });
                keeper.transform.position = new Vector3(2f, 0f, 0f);
                Make<ShopPanel>("ShopPanel", "window", window = new GameObject("Window"), "title", title = Ui<Text>("Title"), "rows", rows = new[] { Row(0), Row(1) }, "party", Party);
            });
            var prompt = GameObject.Find("~ShopPrompt").GetComponentInChildren<Button>();
            Assert.Equal("Press R or click to enter the shop  ·  Partner Shop", prompt.GetComponentInChildren<Text>().text);

            prompt.onClick.Invoke();
            Assert.True(window.activeSelf);
            Assert.Equal("Partner Shop", title.text);
            rows[1].buy.onClick.Invoke();
            rows[0].buy.onClick.Invoke();
            Assert.Equal(30, Session.Data.purse.gold);
            Assert.Equal(1, Session.Inventory.Count("bond_tonic"));
            Assert.True(Party.IndexOf("mossling") >= 0);
            Assert.Equal(new[] { "Bought Bond Tonic", "Mossling joined your team!" }, Said.ToArray());
            Assert.Equal(("In team", "Not enough coins"), (rows[0].buyLabel.text, rows[1].buyLabel.text));

            rows[0].buy.onClick.Invoke();
            rows[1].buy.onClick.Invoke();
            Assert.Equal(new[] { "Mossling is already on your team", "Not enough coins" }, Said.Skip(2));
            Assert.Equal(30, Session.Data.purse.gold);
            Assert.Empty(Play.Errors);
        }
    }
}
