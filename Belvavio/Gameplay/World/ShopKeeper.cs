/*
 * Shopkeepers that sell partners and items, together with the prompt that opens them. Each enabled
 * ShopKeeper registers in a static list. Once per scene, a ShopPrompt scans that list every frame
 * for the nearest shop and opens it on R or a tap through OpenNow. RequestOpen waits instead until
 * the tamer walks within range. Opening only raises the static Opened event, and a listener
 * elsewhere shows the panel and calls Buy. Buy checks stock and funds, takes payment, reports to
 * ServerSync, adds the partner or item, and saves.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Belvavio.Core.Items;
using Belvavio.Gameplay.Account;
using Belvavio.Gameplay.Localization;
using Belvavio.Gameplay.Party;
using Belvavio.Gameplay.Save;

namespace Belvavio.Gameplay.World
{
    /// <summary>
    /// A shopkeeper who sells partners and items, paid from the purse in the save.
    /// ร้านค้าขายคู่หูและไอเท็ม จ่ายด้วยเงินในกระเป๋าของเซฟ
    /// </summary>
    public class ShopKeeper : MonoBehaviour
    {
        public enum OfferKind { Partner, Item }

        /// <summary>
        /// Serializable so offers can be edited in the inspector. The id is read by kind: partner
        /// ids go to Party.Owns, SlotOfSpecies and AddMember, and item ids go to the inventory.
        /// </summary>
        [Serializable]
        public class Offer
        {
            public OfferKind kind;
            [Tooltip("Partner member id or item id")] public string id;
            public string label;
            [TextArea] public string description;
            public int price;
        }

        [SerializeField] string shopName = "ร้านคู่หู";
        [SerializeField] Offer[] offers = new Offer[0];
        /// <summary>
        /// Horizontal range for a pending RequestOpen. It is smaller than the prompt's 5.5, so the
        /// prompt can appear before a walk-up request would open the shop.
        /// </summary>
        [SerializeField] float openDistance = 3.4f;

        // ShopPrompt lists these every frame to decide whether the tamer is standing
        // beside one. A static list — FindObjectsByType every frame would walk the whole
        // scene 60 times a second.
        public static readonly List<ShopKeeper> All = new List<ShopKeeper>();

        /// <summary>
        /// The Contains check keeps the list free of duplicates if OnEnable runs again without
        /// OnDisable.
        /// </summary>
        void OnEnable() { if (!All.Contains(this)) All.Add(this); }
        void OnDisable() => All.Remove(this);

        /// <summary>Opens the shop right away, whatever the tamer's distance.</summary>
        public void OpenNow()
        {
            // Dropping any pending walk-up request stops Update from raising Opened a second time.
            walker = null;
            Opened?.Invoke(this);
        }

        public string ShopName => SceneTextLocalizer.Translate(shopName);
        /// <summary>
        /// One flag shared by all shops. ShopPrompt hides itself and ignores input while it is
        /// true; the shown code only reads it.
        /// </summary>
        public static bool PanelOpen { get; set; }
        public Offer[] Offers => offers;

        PartyFieldController party;

        /// <summary>
        /// Caches the first controller found. A null result means the search repeats on the next
        /// access.
        /// </summary>
        PartyFieldController Party => party != null ? party : party = FindAnyObjectByType<PartyFieldController>();
        /// <summary>
        /// Null without a save session, which makes CanBuy false and Buy reply that there are not
        /// enough coins.
        /// </summary>
        static Purse Wallet => SaveSession.Instance != null ? SaveSession.Instance.Data.purse : null;

        /// <summary>
        /// Static, so subscribers hear every shop's openings and receive the shop that opened.
        /// </summary>
        public static event Action<ShopKeeper> Opened;

        // the tamer who asked to open the shop, until they are close enough
        Transform walker;
        /// <summary>
        /// Time.time deadline for a walk-up request. After it passes, Update stops trying, but
        /// walker is not cleared.
        /// </summary>
        float pendingUntil;

        /// <summary>The tamer asks to open the shop. If they're still walking up,
        /// the shop opens the moment they arrive (see Update).</summary>
        public void RequestOpen(Transform tamer)
        {
            walker = tamer;
            // For example, a request at t = 12 keeps checking until t = 22.
            pendingUntil = Time.time + 10f;
            TryOpen();
        }

        void Update()
        {
            // This guard keeps TryOpen from ever reading a null walker.
            if (walker == null || Time.time >= pendingUntil) return;
            TryOpen();
        }

        void TryOpen()
        {
            // Height is ignored. With the tamer at (3, 2, 0) and the shop at the origin, d = (3,
            // 0, 0), and 3 ≤ 3.4 opens the shop.
            var d = walker.position - transform.position; d.y = 0f;
            if (d.magnitude > openDistance) return;
            walker = null;
            Opened?.Invoke(this);
        }

        /// <summary>
        /// Only an owned partner counts as sold out; items never sell out, and a missing party
        /// counts as not owned.
        /// </summary>
        public bool IsSoldOut(Offer o)
            => o.kind == OfferKind.Partner && Party != null && Party.Owns(o.id);

        /// <summary>
        /// Buy repeats these checks itself, so this only serves to show whether an offer is
        /// buyable.
        /// </summary>
        public bool CanBuy(Offer o) => o != null && !IsSoldOut(o) && Wallet != null && Wallet.CanAfford(o.price);

        /// <summary>Returns the message to show in the shop panel, or null without an offer.</summary>
        public string Buy(Offer o)
        {
            if (o == null) return null;
            if (IsSoldOut(o)) return Loc.T(o.label + " อยู่ในทีมแล้ว", SceneTextLocalizer.Translate(o.label) + " is already on your team");
            if (Wallet == null || !Wallet.CanAfford(o.price)) return Loc.T(Purse.CurrencyName + "ไม่พอ", "Not enough coins");

            if (o.kind == OfferKind.Partner)
            {
                // Checked before payment, so a partner without a slot costs nothing.
                if (Party == null || Party.SlotOfSpecies(o.id) < 0) return Loc.T("ยังซื้อคู่หูตัวนี้ไม่ได้", "You can't buy this partner yet");
                Wallet.TryPay(o.price);
                ServerSync.Simple("buy", "offer", o.id);
                // SuppressJoin is held true only for the AddMember call and reset right after it.
                ServerSync.SuppressJoin = true;
                Party.AddMember(o.id);
                ServerSync.SuppressJoin = false;
                // SaveSession.Instance is non-null here because Wallet came from it. Persisting
                // after payment writes the new purse and the new member together.
                SaveSession.Instance.Persist();
                return Loc.T(o.label + " เข้าร่วมทีมแล้ว!", SceneTextLocalizer.Translate(o.label) + " joined your team!");
            }
            Wallet.TryPay(o.price);
            ServerSync.Simple("buy", "offer", o.id);
            // Each purchase adds one unit, with no slot check.
            SaveSession.Instance.Inventory.Add(o.id, 1);
            SaveSession.Instance.Persist();
            return Loc.T("ซื้อ " + o.label + " แล้ว", "Bought " + SceneTextLocalizer.Translate(o.label));
        }
    }

    /// <summary>
    /// Creates the shop prompt in every scene that has a shopkeeper.
    /// สร้างตัวบอกเข้าร้านค้าหนึ่งอันในทุกฉากที่มีร้านค้า
    /// </summary>
    internal static class ShopPromptBootstrap
    {
        /// <summary>
        /// Runs once after the first scene loads. Removing the handler before adding it keeps a
        /// single subscription. The direct OnLoaded call covers the scene that was already loaded
        /// before the subscription.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Init()
        {
            // One prompt per scene, created on every scene load.
            SceneManager.sceneLoaded -= OnLoaded;
            SceneManager.sceneLoaded += OnLoaded;
            OnLoaded(SceneManager.GetActiveScene(), LoadSceneMode.Single);
        }

        static void OnLoaded(Scene scene, LoadSceneMode mode)
        {
            // Scenes without a shopkeeper get no prompt, and an existing prompt blocks a second
            // one.
            if (UnityEngine.Object.FindAnyObjectByType<ShopKeeper>() == null) return;
            if (UnityEngine.Object.FindAnyObjectByType<ShopPrompt>() != null) return;
            // Not marked DontDestroyOnLoad, so the prompt belongs to the active scene and is
            // recreated on the next load.
            new GameObject("~ShopPrompt").AddComponent<ShopPrompt>();
        }
    }

    /// <summary>The gold bar reading "press R to enter the shop" once the tamer stands
    /// beside a shopkeeper. One instance per scene, created on load.</summary>
    internal sealed class ShopPrompt : MonoBehaviour
    {
        /// <summary>
        /// Squared in Update to compare against sqrMagnitude: 5.5 becomes 30.25.
        /// </summary>
        const float ShowDistance = 5.5f;

        GameObject root;
        Text label;
        Transform tamer;
        ShopKeeper target;

        /// <summary>
        /// Builds the whole UI in code: an overlay canvas scaled to 1920×1080 that matches width
        /// and height equally, with the bar starting hidden.
        /// </summary>
        void Start()
        {
            var c = new GameObject("Canvas");
            c.transform.SetParent(transform, false);
            var canvas = c.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 300;
            var scaler = c.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 0.5f;
            c.AddComponent<GraphicRaycaster>();

            root = new GameObject("Prompt", typeof(RectTransform), typeof(Image), typeof(Button));
            root.transform.SetParent(c.transform, false);
            var rt = (RectTransform)root.transform;
            // Anchored at the bottom centre with its pivot at the bottom, so the 860×104 bar sits
            // 250 reference pixels above the screen edge.
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0f);
            rt.pivot = new Vector2(0.5f, 0f);
            rt.anchoredPosition = new Vector2(0f, 250f);
            rt.sizeDelta = new Vector2(860f, 104f);
            var image = root.GetComponent<Image>();
            image.color = new Color(0.07f, 0.10f, 0.20f, 0.94f);
            var outline = root.AddComponent<Outline>();
            outline.effectColor = new Color(1f, 0.85f, 0.25f, 0.9f);
            outline.effectDistance = new Vector2(3f, -3f);
            root.GetComponent<Button>().targetGraphic = image;
            // Touch devices: tapping the bar opens the shop — the same as pressing R.
            root.GetComponent<Button>().onClick.AddListener(Enter);

            var labelObject = new GameObject("Label", typeof(RectTransform), typeof(Text));
            labelObject.transform.SetParent(root.transform, false);
            label = labelObject.GetComponent<Text>();
            label.font = FindFont();
            label.fontSize = 42;
            label.alignment = TextAnchor.MiddleCenter;
            label.color = new Color(1f, 0.92f, 0.55f, 1f);
            // Clicks pass through the label to the Button image behind it.
            label.raycastTarget = false;
            // Long shop names overflow sideways instead of wrapping in the 104-high bar.
            label.horizontalOverflow = HorizontalWrapMode.Overflow;
            var lt = (RectTransform)labelObject.transform;
            lt.anchorMin = Vector2.zero;
            lt.anchorMax = Vector2.one;
            lt.offsetMin = lt.offsetMax = Vector2.zero;

            root.SetActive(false);
        }

        static Font FindFont()
        {
            // Takes the first font on any Text that is not a built-in one, so the prompt matches
            // the game's UI; otherwise it falls back to LegacyRuntime.
            foreach (var t in FindObjectsByType<Text>(FindObjectsInactive.Include))
                if (t.font != null && t.font.name != "LegacyRuntime" && t.font.name != "Arial") return t.font;
            return Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        }

        // A mobile player has no R key — the prompt labels the trigger they have.
        static bool Touch => Application.isMobilePlatform
                             || (Touchscreen.current != null && Keyboard.current == null);

        void Enter()
        {
            // Does nothing when no shop is in range or a panel is already open.
            if (target != null && !ShopKeeper.PanelOpen) target.OpenNow();
        }

        void Update()
        {
            if (root == null) return;
            // Looked up lazily and retried every frame until the motor exists.
            if (tamer == null)
            {
                var motor = FindAnyObjectByType<Belvavio.Gameplay.Movement.TamerMotor>();
                if (motor != null) tamer = motor.transform;
                if (tamer == null) return;
            }

            // The nearest shop wins. Because the comparison is strict, a tie keeps the earlier
            // entry; shops at 3 and 4 units pick the one at 3.
            target = null;
            float best = ShowDistance * ShowDistance;
            foreach (var s in ShopKeeper.All)
            {
                if (s == null) continue;
                var d = tamer.position - s.transform.position; d.y = 0f;
                if (d.sqrMagnitude < best) { best = d.sqrMagnitude; target = s; }
            }

            var save = SaveSession.Instance;
            // Hidden during travel, before the prologue is done, or without a save.
            bool show = target != null && !ShopKeeper.PanelOpen && !SceneTravel.Busy && save != null && save.Data.prologueDone;
            if (root.activeSelf != show) root.SetActive(show);
            if (!show) return;

            // Rebuilt every frame while shown, so a language or input change shows up at once.
            label.text = (Touch ? Loc.T("แตะเพื่อเข้าร้านค้า  ·  ", "Tap to enter the shop  ·  ")
                                : Loc.T("กด R หรือคลิกเพื่อเข้าร้านค้า  ·  ", "Press R or click to enter the shop  ·  "))
                         + target.ShopName;

            // Keyboard: R opens the shop.
            if (Keyboard.current != null && Keyboard.current.rKey.wasPressedThisFrame)
                Enter();
        }
    }
}
