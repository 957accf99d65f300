/*
 * Draws a shop window for whichever ShopKeeper raises Opened. It keeps that keeper until Close and
 * sets the static PanelOpen flag while the window is up. Refresh fills the authored rows from the
 * keeper's Offers and asks the keeper whether each one is sold out or affordable. A buy button
 * passes its row's offer to keeper.Buy, posts the returned text through GameMessages, then redraws
 * so labels and buttons reflect the new state. Update rewrites the gold figure every frame while a
 * keeper is held.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using Belvavio.Core.Items;
using Belvavio.Gameplay.Localization;
using Belvavio.Gameplay.Save;
using Belvavio.Gameplay.World;

namespace Belvavio.UI.HUD
{
    /// <summary>The keeper's counter. One panel while shopping, filled by whichever
    /// keeper asked. The panel knows nothing about what is sold; it draws what the
    /// keeper lays out and reports the rest back through Message. Rows are authored, so
    /// a keeper can carry any number of wares up to the rows there are.</summary>
    public class ShopPanel : MonoBehaviour
    {
        /// <summary>
        /// One authored slot on the counter. Any field may be left unassigned, because every draw
        /// step checks for null first, and root is what hides the row when it has no offer.
        /// </summary>
        [Serializable] public class Row
        {
            public GameObject root;
            public Image      icon;
            public Text       name;
            public Text       description;
            public Text       price;
            public Button     buy;
            public Text       buyLabel;
        }

        // One icon for one stocked item.
        [Serializable] public class ItemIcon
        {
            /// <summary>
            /// Compared to Offer.id by exact string equality in IconFor, and the first matching
            /// entry wins.
            /// </summary>
            public string itemId;
            public Sprite sprite;
        }

        [SerializeField] GameObject      window;
        [SerializeField] Text            title;
        [SerializeField] Text            goldText;
        [SerializeField] Button          closeButton;
        /// <summary>
        /// The number of rows caps how many offers can appear. Offers past rows.Length are never
        /// drawn or buyable.
        /// </summary>
        [SerializeField] Row[]           rows = Array.Empty<Row>();
        [SerializeField] ElementIconSet  orbs = new ElementIconSet();
        [SerializeField] ItemIcon[]      itemIcons = Array.Empty<ItemIcon>();
        /// <summary>
        /// Consulted only for Partner offers, to find the recruit's body in the party and read its
        /// element.
        /// </summary>
        [SerializeField] Belvavio.Gameplay.Party.PartyFieldController party;     // for an offer's element

        /// <summary>
        /// Null while the window is closed. Buy, Update and Refresh all return early on null, so
        /// nothing acts on a stale keeper.
        /// </summary>
        ShopKeeper keeper;

        void Awake()
        {
            if (closeButton != null) closeButton.onClick.AddListener(Close);
            for (int i = 0; i < rows.Length; i++)
            {
                // A per-iteration copy is needed because a C# for loop shares one variable, so
                // every lambda capturing i would see rows.Length.
                int index = i;
                if (rows[i].buy != null) rows[i].buy.onClick.AddListener(() => Buy(index));
            }
            if (window != null) window.SetActive(false);
            // Subscribed from Awake until OnDestroy, so hiding the window does not unhook the
            // panel from future openings.
            ShopKeeper.Opened += Open;
        }

        void OnDestroy()
        {
            ShopKeeper.Opened    -= Open;
            // Clears the static flag so it cannot stay set if the panel is destroyed while a shop
            // is open.
            ShopKeeper.PanelOpen  = false;
        }

        public void Open(ShopKeeper k)
        {
            // The keeper is stored before Refresh runs, because Refresh draws nothing while keeper
            // is null.
            keeper = k;
            ShopKeeper.PanelOpen = true;
            if (window != null) window.SetActive(true);
            if (title  != null) title.text = k.ShopName;
            Refresh();
        }

        public void Close()
        {
            keeper = null;
            ShopKeeper.PanelOpen = false;
            if (window != null) window.SetActive(false);
        }

        void Buy(int index)
        {
            // Guards against a click after Close, and against a row index beyond the keeper's
            // current offers.
            if (keeper == null || index >= keeper.Offers.Length) return;
            GameMessages.Post(keeper.Buy(keeper.Offers[index]));
            // Redraws so that a purchase immediately flips that row's button and label, for
            // example to sold out.
            Refresh();
        }

        void Update()
        {
            if (keeper == null) return;
            // Read every frame rather than on purchase, so gold changes from any source show here.
            // "N0" adds group separators, e.g. 12500 becomes "12,500" in an English culture.
            if (goldText != null && SaveSession.Instance != null)
                goldText.text = SaveSession.Instance.Data.purse.gold.ToString("N0");
        }

        void Refresh()
        {
            if (keeper == null) return;

            var offers = keeper.Offers;

            for (int i = 0; i < rows.Length; i++)
            {
                var r = rows[i];
                // For example, with five rows and three offers, rows 3 and 4 are hidden. A null
                // entry inside Offers also hides its row.
                bool shown = i < offers.Length && offers[i] != null;
                if (r.root != null) r.root.SetActive(shown);
                if (!shown) continue;

                var o = offers[i];
                if (r.name        != null) r.name.text        = SceneTextLocalizer.Translate(o.label);
                if (r.description != null) r.description.text = SceneTextLocalizer.Translate(o.description);
                if (r.price       != null) r.price.text       = o.price.ToString("N0");
                if (r.icon        != null) r.icon.sprite      = IconFor(o);

                // Sold out takes precedence in the label. Any other offer that cannot be bought is
                // labelled as short of currency, while the button follows CanBuy alone.
                bool soldOut = keeper.IsSoldOut(o);
                bool canBuy  = keeper.CanBuy(o);
                if (r.buy      != null) r.buy.interactable = canBuy;
                if (r.buyLabel != null) r.buyLabel.text = soldOut ? Loc.T("ในทีมแล้ว", "In team")
                                                        : canBuy  ? Loc.T("ซื้อ", "Buy")
                                                                  : Loc.T(Purse.CurrencyName + "ไม่พอ", "Not enough " + Purse.CurrencyName);
            }
        }

        // A recruit shows the orb of the element her body carries; other wares use the
        // icon authored for their item id.
        Sprite IconFor(ShopKeeper.Offer o)
        {
            if (o.kind == ShopKeeper.OfferKind.Partner && party != null)
            {
                // SlotOfSpecies gives -1 when the species is not in the party. The body is then
                // null and the orb falls back to Element.None.
                int  slot = party.SlotOfSpecies(o.id);
                var  body = slot >= 0 ? party.GetBody(slot) : null;
                var  c    = body != null ? body.GetComponent<Belvavio.Gameplay.Combat.Combatant>() : null;
                return orbs.For(c != null ? c.Element : Belvavio.Core.Combat.Element.None);
            }

            // Non-partner offers, and partners when no party is assigned, look up the authored
            // icon. An id with no entry leaves the row's image with a null sprite.
            foreach (var it in itemIcons)
                if (it != null && it.itemId == o.id) return it.sprite;

            return null;
        }
    }
}
