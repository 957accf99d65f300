/*
 * Builds and runs the gacha wardrobe screen entirely in code: a full-screen overlay canvas with a
 * costume page, a pull page, and two pop-over layers for pull results and drop rates. Toggle
 * lazily creates the single hidden instance, whose Awake builds every widget once and then hooks
 * Refresh to the gacha and language change events. Refresh rewrites all text, art, card layout,
 * ownership pills and the pity bar from GachaService and the banner picked for the hero's gender,
 * so the UI holds no copy of game state beyond widget references. Pulls go through
 * GachaService.Pull with a callback that either shows a notice or lays out result cards, which a
 * coroutine pops in one after another.
 */
using System.Collections;
using System.Collections.Generic;
using System.Text;
using Belvavio.Core.Gacha;
using Belvavio.Core.Items;
using Belvavio.Gameplay.Gacha;
using Belvavio.Gameplay.Save;
using Belvavio.UI.HUD;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Belvavio.UI.Menus
{
    /// <summary>
    /// The wardrobe. Runtime UGUI (no prefab wiring), sized against the wood-card
    /// pop-up kit the rest of the shop uses.
    /// </summary>
    public sealed class GachaPanel : MonoBehaviour
    {
        /// <summary>
        /// Open only when an instance exists, its UI tree has been built and the root is active;
        /// closing hides root rather than destroying it.
        /// </summary>
        public static bool IsOpen => instance != null && instance.root != null && instance.root.activeSelf;

        public static void Toggle()
        {
            // AddComponent runs Awake at once on this new active object, so the UI is built and
            // hidden before SetOpen touches root.
            if (instance == null) instance = new GameObject("~GachaPanel").AddComponent<GachaPanel>();
            // IsOpen is read before SetOpen changes anything, so the first call on a fresh
            // instance opens the panel.
            instance.SetOpen(!IsOpen);
        }

        /// <summary>
        /// The single live panel. OnDestroy clears it only when the destroyed component is this
        /// one.
        /// </summary>
        static GachaPanel instance;

        // The banner for the hero's current gender. Read live, so a switch flips
        // the wardrobe on the next refresh.
        static GachaBanner banner => GachaRules.ForGender(SaveSession.Instance != null ? SaveSession.Instance.Data.gender : "");
        /// <summary>
        /// Chooses between the two sets of wording for the title, the ten-pull note and the rates
        /// list.
        /// </summary>
        bool Hero => banner.id == GachaRules.Hero.id;

        // ------------------------------------------------------------------ build

        const float FrameW = 1720f;
        const float FrameH = 980f;

        /// <summary>
        /// Banner art image, kept so Refresh can swap the sprite when the gender banner changes.
        /// </summary>
        Image       bannerArt;
        /// <summary>
        /// These five lists are filled together in Build, one entry per costume slot, so the same
        /// index refers to the same card across all of them.
        /// </summary>
        readonly List<Image>   outfitFrames  = new List<Image>();
        readonly List<Image>   outfitIcons   = new List<Image>();
        readonly List<Image>   ownedTicks    = new List<Image>();
        readonly List<Text>    costumeNames  = new List<Text>();
        readonly List<Text>    ownedTickTexts = new List<Text>();

        // The wardrobe's own page kit, plus one reserved colour (the pity fill),
        // so the picked-out colour lives in one place instead of a loose literal.
        static readonly Color PityFillColor = new Color(0.98f, 0.76f, 0.25f, 1f);

        /// <summary>
        /// Read once in Awake and used by every Label, so it has to be set before Build runs.
        /// </summary>
        Font font;
        GameObject root;
        RectTransform frame;
        Text notice;
        /// <summary>
        /// Every one of these is rewritten by Refresh, apart from the notice, which only Say sets.
        /// </summary>
        Text title, gemsText, pityBig, pitySmall, pull1Label, pull10Label, pull10Note, rateLabel;
        Text bannerLine, ownedLine;
        /// <summary>
        /// Left-anchored child of the pity bar; Refresh sets only its width.
        /// </summary>
        RectTransform pityFill;
        Button pull1, pull10;
        /// <summary>
        /// The results and rates overlays are children of the frame and shown or hidden
        /// independently of root.
        /// </summary>
        GameObject results, rates;
        RectTransform resultGrid;
        Text resultsTitle, ratesText, ratesTitle, resultsOk, ratesOk;
        /// <summary>
        /// Running card-pop coroutine, held so a new set of results can stop the previous
        /// animation.
        /// </summary>
        Coroutine reveal;

        /// <summary>
        /// The font is resolved before Build because Label assigns it. The root starts hidden, and
        /// the event hooks keep an open panel in step with pulls and language changes.
        /// </summary>
        void Awake()
        {
            font = FindFont();
            Build();
            root.SetActive(false);
            GachaService.Changed += Refresh;
            Loc.Changed += Refresh;
        }

        /// <summary>
        /// Both events are static, so without unhooking they would keep calling Refresh on a
        /// destroyed component.
        /// </summary>
        void OnDestroy()
        {
            GachaService.Changed -= Refresh;
            Loc.Changed -= Refresh;
            if (instance == this) instance = null;
        }

        /// <summary>
        /// Closing only hides root. Opening always starts on the base page with no overlay and an
        /// empty notice, then rescales and refreshes from current game state.
        /// </summary>
        void SetOpen(bool open)
        {
            root.SetActive(open);
            if (!open) return;
            results.SetActive(false);
            rates.SetActive(false);
            Say("");
            Fit();
            Refresh();
        }

        /// <summary>
        /// Fit runs every frame while open so a resolution change is picked up; it writes only when
        /// the scale actually moves.
        /// </summary>
        void Update()
        {
            if (!IsOpen) return;
            Fit();
            // Keyboard.current is null when no keyboard is present, so Escape handling is skipped
            // then.
            var key = Keyboard.current;
            if (key != null && key.escapeKey.wasPressedThisFrame)
            {
                // Each Escape press closes one layer: the results overlay first, then the rates
                // overlay, then the panel itself.
                if (results.activeSelf) { results.SetActive(false); return; }
                if (rates.activeSelf)   { rates.SetActive(false);   return; }
                SetOpen(false);
            }
        }

        // The wood frame is a fixed 1720x980 board on a 1760x1020 margin; scale it
        // down to fit smaller screens, never up.
        void Fit()
        {
            // The frame's parent is the root, which stretches over the whole canvas, so its rect
            // is the usable area in canvas units.
            var area = (RectTransform)frame.parent;
            // Example: an area of 1600x900 gives 1600/1760 = 0.909 and 900/1020 = 0.882, so the
            // scale is 0.882. At the 1920x1080 reference both ratios exceed 1 and the clamp keeps
            // the scale at 1.
            float scale = Mathf.Min(1f, area.rect.width / (FrameW + 40f), area.rect.height / (FrameH + 40f));
            // The tolerance avoids rewriting localScale, and dirtying layout, on every frame.
            if (Mathf.Abs(frame.localScale.x - scale) > 0.001f) frame.localScale = new Vector3(scale, scale, 1f);
        }

        // ------------------------------------------------------------------ kit

        // The game's own font, borrowed from a live label, so the page matches the
        // inventory/options pop-ups. The built-in LegacyRuntime and Arial are passed over.
        static Font FindFont()
        {
            // Runs in Awake before this panel's own labels exist, so it can only pick up another
            // screen's font. The first Text found whose font is set and is neither built-in font
            // is used.
            foreach (var candidate in Object.FindObjectsByType<Text>(FindObjectsInactive.Include))
                if (candidate.font != null && candidate.font.name != "LegacyRuntime"
                    && candidate.font.name != "Arial") return candidate.font;
            // Fallback when no other label supplies a usable font.
            return Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        }

        /// <summary>
        /// Returns null when the sprite isn't under Resources/UI/Gacha; callers treat null as "no
        /// art" and draw the image transparent or keep the old sprite.
        /// </summary>
        static Sprite GachaSprite(string name) { return Resources.Load<Sprite>("UI/Gacha/" + name); }

        /// <summary>
        /// Anchor min and max are set to the same point, so sizeDelta is the node's absolute size
        /// and pos is an offset from that anchor. SetParent with false keeps these local values
        /// unchanged by the parent's transform.
        /// </summary>
        RectTransform Node(string name, Transform parent, Vector2 anchor, Vector2 pivot,
                           Vector2 pos, Vector2 size)
        {
            var go = new GameObject(name, typeof(RectTransform));
            var rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            rt.anchorMin = rt.anchorMax = anchor;
            rt.pivot = pivot;
            rt.anchoredPosition = pos;
            rt.sizeDelta = size;
            return rt;
        }

        /// <summary>
        /// Sprites with borders are nine-sliced. capScale shrinks the drawn caps: 0.8 gives a
        /// multiplier of 1.25, so borders draw at 80% size. The 0.05 floor prevents a division by
        /// zero. Images ignore clicks unless a caller turns that back on.
        /// </summary>
        Image Pic(string name, Transform parent, Sprite sprite, Vector2 anchor, Vector2 pivot,
                  Vector2 pos, Vector2 size, float capScale = 1f)
        {
            var img = Node(name, parent, anchor, pivot, pos, size).gameObject.AddComponent<Image>();
            img.sprite = sprite;
            img.type = sprite != null && sprite.border.sqrMagnitude > 0f ? Image.Type.Sliced : Image.Type.Simple;
            img.pixelsPerUnitMultiplier = 1f / Mathf.Max(0.05f, capScale);
            img.raycastTarget = false;
            // A missing sprite becomes fully transparent, so the node still holds its place
            // without drawing a white box.
            if (sprite == null) img.color = new Color(0f, 0f, 0f, 0f);
            return img;
        }

        /// <summary>
        /// Text wraps sideways, may spill downward, and best-fits between half the requested size
        /// and the full size, never below 10. For example size 44 shrinks to 22 at most, while size
        /// 18 stops at 10 instead of 9.
        /// </summary>
        Text Label(string name, Transform parent, int size, Color color, TextAnchor align,
                   Vector2 anchor, Vector2 pivot, Vector2 pos, Vector2 box, bool outline = false)
        {
            var t = Node(name, parent, anchor, pivot, pos, box).gameObject.AddComponent<Text>();
            t.font = font;
            t.fontSize = size;
            t.color = color;
            t.alignment = align;
            t.raycastTarget = false;
            t.horizontalOverflow = HorizontalWrapMode.Wrap;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            t.resizeTextForBestFit = true;
            t.resizeTextMinSize = Mathf.Max(10, size / 2);
            t.resizeTextMaxSize = size;
            if (outline)
            {
                var o = t.gameObject.AddComponent<Outline>();
                o.effectColor = BagTheme.Outline;
                o.effectDistance = new Vector2(1.6f, -1.6f);
            }
            return t;
        }

        /// <summary>
        /// Stretches the label over its parent with zero insets; callers add their own insets
        /// afterwards.
        /// </summary>
        Text Fill(Text t)
        {
            var rt = t.rectTransform;
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero; rt.offsetMax = Vector2.zero;
            return t;
        }

        // A wood card button with an outlined label inset from its caps.
        Button WoodButton(string name, Transform parent, string sprite, Vector2 anchor, Vector2 pivot,
                          Vector2 pos, Vector2 size, float capScale, out Text label, int fontSize)
        {
            // The button image is the raycast target, so the whole card is clickable while its
            // label is not.
            var img = Pic(name, parent, BagTheme.Art(sprite), anchor, pivot, pos, size, capScale);
            img.raycastTarget = true;
            var b = img.gameObject.AddComponent<Button>();
            b.targetGraphic = img;
            var c = b.colors;
            c.pressedColor = new Color(0.78f, 0.8f, 0.86f);
            c.disabledColor = new Color(0.55f, 0.55f, 0.6f, 0.7f);
            b.colors = c;
            label = Fill(Label("Label", img.transform, fontSize, BagTheme.Cream, TextAnchor.MiddleCenter,
                Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero, outline: true));
            // The label is inset 17% of the button width on each side to clear the wood caps, for
            // example 88.4 units on a 520-wide pull button, plus 4 units top and bottom.
            label.rectTransform.offsetMin = new Vector2(size.x * 0.17f, 4f);
            label.rectTransform.offsetMax = new Vector2(-size.x * 0.17f, -4f);
            return b;
        }

        // ------------------------------------------------------------------ build

        void Build()
        {
            // Screen-space overlay at sort order 320, scaled from a 1920x1080 reference with width
            // and height weighted equally.
            var canvas = new GameObject("Canvas", typeof(RectTransform));
            canvas.transform.SetParent(transform, false);
            var cv = canvas.AddComponent<Canvas>();
            cv.renderMode = RenderMode.ScreenSpaceOverlay;
            cv.sortingOrder = 320;
            var scaler = canvas.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 0.5f;
            canvas.AddComponent<GraphicRaycaster>();

            root = new GameObject("Root", typeof(RectTransform));
            var rootRt = (RectTransform)root.transform;
            rootRt.SetParent(canvas.transform, false);
            rootRt.anchorMin = Vector2.zero; rootRt.anchorMax = Vector2.one;
            rootRt.offsetMin = rootRt.offsetMax = Vector2.zero;
            // The full-screen dim image takes raycasts, so clicks never reach the game behind an
            // open panel.
            var dim = root.AddComponent<Image>();
            dim.color = BagTheme.Scrim;
            dim.raycastTarget = true;

            var centre = new Vector2(0.5f, 0.5f);
            var topLeft = new Vector2(0f, 1f);
            var topRight = new Vector2(1f, 1f);
            var top = new Vector2(0.5f, 1f);
            var bottom = new Vector2(0.5f, 0f);

            // Every page hangs off this centred frame, so Fit can scale the whole board at once.
            frame = Node("Frame", root.transform, centre, centre, Vector2.zero, new Vector2(FrameW, FrameH));

            // Title plate, exactly like the shop's heading card.
            var plate = Pic("TitlePlate", frame, BagTheme.Art("bag_btn_brown"), top, top,
                new Vector2(0f, 0f), new Vector2(640f, 104f), 1f);
            // The title is inset 110 units from each end so it sits between the plate's decorated
            // ends.
            title = Fill(Label("Title", plate.transform, 44, BagTheme.Cream, TextAnchor.MiddleCenter,
                Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero, outline: true));
            title.rectTransform.offsetMin = new Vector2(110f, 6f);
            title.rectTransform.offsetMax = new Vector2(-110f, -6f);

            // Gem pill and add button, top-left, as in the shop.
            var money = Pic("Gems", frame, BagTheme.Art("bag_pill_gem"), topLeft, topLeft,
                new Vector2(20f, -18f), new Vector2(330f, 66f), 1f);
            // The gem count sits 100 units in from the pill's left edge, leaving room for the gem
            // icon on the art.
            gemsText = Label("Amount", money.transform, 30, BagTheme.Cream, TextAnchor.MiddleCenter,
                new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(100f, 0f), new Vector2(190f, 50f), outline: true);
            Text plusLabel;
            // Only posts a notice; no purchase happens here.
            var add = WoodButton("AddGems", frame, "bag_btn_small", topLeft, topLeft,
                new Vector2(360f, -20f), new Vector2(64f, 62f), 0.8f, out plusLabel, 36);
            plusLabel.text = "+";
            // Single-glyph buttons drop WoodButton's 17% inset so the glyph centres on the small
            // button.
            plusLabel.rectTransform.offsetMin = plusLabel.rectTransform.offsetMax = Vector2.zero;
            add.onClick.AddListener(() => Say(Loc.T("ร้านเพชรจะเปิดเร็วๆ นี้", "The gem shop opens soon")));

            // Close (X), top-right.
            Text closeIcon;
            // Same small-button kit as the add button; clicking it runs the same close path as
            // Escape on the base page.
            var close = WoodButton("Close", frame, "bag_btn_small", topRight, topRight,
                new Vector2(-20f, -18f), new Vector2(76f, 70f), 0.8f, out closeIcon, 38);
            closeIcon.text = "X";
            closeIcon.rectTransform.offsetMin = closeIcon.rectTransform.offsetMax = Vector2.zero;
            close.onClick.AddListener(() => SetOpen(false));

            // ---- the wardrobe page (left of the card table) ----
            var page = Pic("Banner", frame, BagTheme.Art("bag_panel"), topLeft, topLeft,
                new Vector2(0f, -120f), new Vector2(1060f, 860f), 1f);
            page.raycastTarget = true;

            // Banner hero art.
            var art = Pic("Art", page.transform, GachaSprite("banner_" + banner.id), top, top,
                new Vector2(0f, -46f), new Vector2(970f, 420f), 1f);
            art.preserveAspect = true;
            // Built with the banner current at build time; Refresh replaces the sprite when a
            // different banner's art loads.
            bannerArt = art;

            bannerLine = Label("Line", page.transform, 26, BagTheme.Text, TextAnchor.MiddleCenter,
                top, top, new Vector2(0f, -474f), new Vector2(940f, 44f));

            Pic("Rule", page.transform, BagTheme.Art("bag_divider"), top, top,
                new Vector2(0f, -522f), new Vector2(620f, 20f), 1f);

            // Up to three costumes on offer.
            for (int i = 0; i < 3; i++)
            {
                // Starting positions for three cards (-300, 0, 300); Refresh recentres them for
                // the banner's real costume count.
                float x = -300f + i * 300f;
                var box = Pic("Outfit" + i, page.transform, BagTheme.SlotFrame(ItemRarity.Legendary), top, top,
                    new Vector2(x, -548f), new Vector2(178f, 178f));
                box.raycastTarget = true;
                // The for-loop variable is shared by every closure, so each listener captures its
                // own copy of the slot index.
                int slot = i;
                // The slot frame takes raycasts, so tapping a card calls Wear with that slot.
                box.gameObject.AddComponent<Button>().onClick.AddListener(() => Wear(slot));
                var icon = Pic("Icon", box.transform, null, centre, centre, new Vector2(0f, 2f),
                    new Vector2(124f, 124f));
                icon.preserveAspect = true;
                outfitFrames.Add(box);
                outfitIcons.Add(icon);

                // The ownership pill is anchored at the bottom centre of its card and is only
                // shown for owned costumes.
                var tick = Pic("Owned", box.transform, BagTheme.Art("bag_pill_uncommon"), new Vector2(0.5f, 0f), centre,
                    new Vector2(0f, 18f), new Vector2(124f, 40f));
                ownedTickTexts.Add(Fill(Label("Text", tick.transform, 20, BagTheme.Cream,
                    TextAnchor.MiddleCenter, Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero, outline: true)));
                ownedTicks.Add(tick);

                // Names are children of the page, not the card, so Refresh has to move them
                // alongside their card.
                costumeNames.Add(Label("Name", page.transform, 22, BagTheme.Text, TextAnchor.UpperCenter,
                    top, top, new Vector2(x, -732f), new Vector2(280f, 60f)));
            }

            ownedLine = Label("OwnedLine", page.transform, 20, BagTheme.TextDim, TextAnchor.MiddleCenter,
                bottom, bottom, new Vector2(0f, 46f), new Vector2(900f, 34f));

            // ---- the pull page (right of the card table) ----
            var pull = Pic("Pull", frame, BagTheme.Art("bag_panel"), topRight, topRight,
                new Vector2(0f, -120f), new Vector2(640f, 860f), 1f);
            pull.raycastTarget = true;

            pityBig = Label("Pity", pull.transform, 34, BagTheme.Text, TextAnchor.MiddleCenter,
                top, top, new Vector2(0f, -60f), new Vector2(540f, 100f));

            // The bar is the small button art with caps drawn at 60%; the fill starts 8 units in
            // at zero width.
            var bar = Pic("Bar", pull.transform, BagTheme.Art("bag_btn_small"), top, top,
                new Vector2(0f, -172f), new Vector2(500f, 40f), capScale: 0.6f);
            var fill = Pic("Fill", bar.transform, null, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f),
                new Vector2(8f, 0f), new Vector2(0f, 24f));
            fill.color = PityFillColor;
            pityFill = fill.rectTransform;
            pitySmall = Label("Pulls", pull.transform, 22, BagTheme.TextDim, TextAnchor.MiddleCenter,
                top, top, new Vector2(0f, -224f), new Vector2(540f, 40f));

            Pic("Rule", pull.transform, BagTheme.Art("bag_divider"), top, top,
                new Vector2(0f, -272f), new Vector2(440f, 20f), 1f);

            // The pull buttons are the green and blue card-table buttons, taken whole.
            pull1 = WoodButton("Pull1", pull.transform, "bag_btn_green", top, top,
                new Vector2(0f, -320f), new Vector2(520f, 112f), 0.9f, out pull1Label, 32);
            // Both buttons use DoPull and differ only in count; the prices shown come from the
            // banner in Refresh.
            pull1.onClick.AddListener(() => DoPull(1));
            pull10 = WoodButton("Pull10", pull.transform, "bag_btn_blue", top, top,
                new Vector2(0f, -456f), new Vector2(520f, 112f), 0.9f, out pull10Label, 32);
            pull10.onClick.AddListener(() => DoPull(10));

            pull10Note = Label("Note10", pull.transform, 21, BagTheme.TextDim, TextAnchor.UpperCenter,
                top, top, new Vector2(0f, -578f), new Vector2(520f, 70f));

            // The notice line that every Say call writes, shown in a dark red.
            notice = Label("Notice", pull.transform, 23, new Color(0.62f, 0.16f, 0.1f),
                TextAnchor.MiddleCenter, top, top, new Vector2(0f, -656f), new Vector2(540f, 56f));

            var rBtn = WoodButton("Rates", pull.transform, "bag_btn_brown", bottom, bottom,
                new Vector2(0f, 64f), new Vector2(340f, 78f), 0.7f, out rateLabel, 26);
            rBtn.onClick.AddListener(ShowRates);

            // The overlays are created last, so as later siblings they draw above both pages.
            BuildResults(frame);
            BuildRates(frame);
        }

        /// <summary>
        /// The shade is 400x200 larger than the board and, as the frame's child, scales with it,
        /// covering the pages and taking their clicks while results show.
        /// </summary>
        void BuildResults(Transform parent)
        {
            var centre = new Vector2(0.5f, 0.5f);
            results = Node("Results", parent, centre, centre, Vector2.zero,
                new Vector2(FrameW + 400f, FrameH + 200f)).gameObject;
            var shade = results.AddComponent<Image>();
            shade.color = new Color(0.02f, 0.03f, 0.03f, 0.82f);
            shade.raycastTarget = true;

            var page = Pic("Page", results.transform, BagTheme.Art("bag_panel"), centre, centre,
                Vector2.zero, new Vector2(1560f, 800f));
            resultsTitle = Label("Title", page.transform, 40, BagTheme.Text, TextAnchor.MiddleCenter,
                new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -40f), new Vector2(900f, 60f));
            // Result cards are placed relative to this grid's centre by ShowResults.
            resultGrid = Node("Grid", page.transform, centre, centre, new Vector2(0f, 10f), new Vector2(1400f, 540f));

            var close = WoodButton("Ok", page.transform, "bag_btn_green", new Vector2(0.5f, 0f), new Vector2(0.5f, 0f),
                new Vector2(0f, 44f), new Vector2(360f, 92f), 0.8f, out resultsOk, 30);
            // OK only hides the overlay; its cards stay until the next ShowResults clears them.
            close.onClick.AddListener(() => results.SetActive(false));
            results.SetActive(false);
        }

        /// <summary>
        /// Same shade-and-page pattern as the results overlay, with a taller page for the rates
        /// list.
        /// </summary>
        void BuildRates(Transform parent)
        {
            var centre = new Vector2(0.5f, 0.5f);
            rates = Node("Rates", parent, centre, centre, Vector2.zero,
                new Vector2(FrameW + 400f, FrameH + 200f)).gameObject;
            var shade = rates.AddComponent<Image>();
            shade.color = new Color(0.02f, 0.03f, 0.03f, 0.82f);
            shade.raycastTarget = true;

            var page = Pic("Page", rates.transform, BagTheme.Art("bag_panel"), centre, centre,
                Vector2.zero, new Vector2(1060f, 940f));
            ratesTitle = Label("Title", page.transform, 38, BagTheme.Text, TextAnchor.MiddleCenter,
                new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -44f), new Vector2(800f, 56f));
            ratesText = Label("Text", page.transform, 23, BagTheme.Text, TextAnchor.UpperLeft,
                new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -112f), new Vector2(880f, 650f));
            // Best fit is turned off so the whole list stays at size 23; a long list spills past
            // the box instead of shrinking.
            ratesText.resizeTextForBestFit = false;
            ratesText.lineSpacing = 1.05f;

            var close = WoodButton("Ok", page.transform, "bag_btn_brown", new Vector2(0.5f, 0f), new Vector2(0.5f, 0f),
                new Vector2(0f, 40f), new Vector2(300f, 76f), 0.7f, out ratesOk, 26);
            close.onClick.AddListener(() => rates.SetActive(false));
            rates.SetActive(false);
        }

        // ------------------------------------------------------------------ refresh

        void Refresh()
        {
            // Returns early if the UI tree hasn't been built.
            if (root == null) return;
            // Titles, like every other string here, come from Loc.T with a Thai and an English
            // form, so a language change only needs another Refresh.
            title.text = Hero ? Loc.T("ตู้ชุดวีรบุรุษ", "Heroes' Wardrobe") : Loc.T("ตู้ชุดในฝัน", "Dreamy Wardrobe");
            var art = GachaSprite("banner_" + banner.id);
            // The sprite is swapped only when the new art loads and differs, so missing art keeps
            // the previous picture. The colour is set to white because Pic made the image
            // transparent when it was built without a sprite.
            if (art != null && bannerArt.sprite != art) { bannerArt.sprite = art; bannerArt.color = Color.white; }

            // Show as many cards as the banner has costumes, centred on the page.
            int n = Mathf.Min(banner.costumes.Length, outfitFrames.Count);
            // Cards past the banner's costume count are hidden along with their names, so a
            // smaller banner shows fewer cards.
            for (int i = 0; i < outfitFrames.Count; i++)
            {
                bool show = i < n;
                outfitFrames[i].gameObject.SetActive(show);
                costumeNames[i].gameObject.SetActive(show);
                if (!show) continue;
                // Centres n cards 300 units apart: n=3 gives -300, 0, 300; n=2 gives -150, 150;
                // n=1 gives 0.
                float x = (i - (n - 1) * 0.5f) * 300f;
                var f = outfitFrames[i].rectTransform;
                f.anchoredPosition = new Vector2(x, f.anchoredPosition.y);
                var nm = costumeNames[i].rectTransform;
                nm.anchoredPosition = new Vector2(x, nm.anchoredPosition.y);

                var costumeArt = GachaSprite("costume_" + banner.costumes[i]);
                outfitIcons[i].sprite = costumeArt;
                // Costumes without art draw a transparent icon inside a visible frame.
                outfitIcons[i].color = costumeArt != null ? Color.white : new Color(0f, 0f, 0f, 0f);
            }

            // N0 prints the gem count with group separators and no decimals.
            gemsText.text = GachaService.Gems.ToString("N0");
            // Both language forms quote the banner's costume count and pity figure, so the line
            // follows whichever banner is live.
            bannerLine.text = Loc.T(
                "ชุดใหม่ " + banner.costumes.Length + " แบบ ได้ชุดละครั้ง ไม่มีซ้ำ" +
                "  ·  หมุนครบ " + banner.pity + " ครั้งได้ชุดแน่นอน",
                banner.costumes.Length + " new outfits, never a duplicate" +
                "  ·  an outfit is certain within " + banner.pity + " pulls");

            // Per-costume ownership: the pill shows on owned outfits and reads
            // "Wearing" on the one currently worn.
            for (int i = 0; i < banner.costumes.Length && i < ownedTicks.Count; i++)
            {
                // Bounded by both the costume list and the built slots, so extra costumes beyond
                // three are never indexed into the UI lists.
                bool owns = GachaService.OwnsCostume(banner.costumes[i]);
                ownedTicks[i].gameObject.SetActive(owns);
                costumeNames[i].text = GachaService.CostumeName(banner.costumes[i]);
                // Wearing searches the scene on each call, so the pill text reflects what the
                // appearance component is wearing right now.
                ownedTickTexts[i].text = Wearing(banner.costumes[i]) ? Loc.T("สวมอยู่", "Wearing") : Loc.T("มีแล้ว", "Owned");
            }

            // The hint tells players they can tap to wear only when at least one of the banner's
            // outfits has a model.
            int owned = GachaService.OwnedCostumes(banner);
            ownedLine.text = AnyWearable()
                ? Loc.T("มีแล้ว " + owned + " / " + banner.costumes.Length + " ชุด  ·  แตะชุดที่มีเพื่อสวมหรือถอด",
                        "Owned " + owned + " / " + banner.costumes.Length + "  ·  tap an outfit you own to wear or take it off")
                : Loc.T("มีแล้ว " + owned + " / " + banner.costumes.Length + " ชุด  ·  ชุดจะสวมได้เมื่อโมเดลพร้อม",
                        "Owned " + owned + " / " + banner.costumes.Length + "  ·  outfits can be worn once their models are in");

            // Once every costume is owned, the pity text and bar switch to a completed state.
            bool all = owned >= banner.costumes.Length;
            var counter = GachaService.Counter(banner.id);
            int toGo = GachaService.PullsToPity(banner);
            pityBig.text = all
                ? Loc.T("มีครบทุกชุดแล้ว!", "You have every outfit!")
                : Loc.T("อีก " + toGo + " ครั้ง\nได้ชุดแน่นอน", toGo + " more pulls\nto a certain outfit");
            // Progress toward the guarantee. The card at pull `pity` is a certainty, so
            // the bar reads 100% exactly when the next pull is guaranteed, not one early.
            float frac = all ? 1f : Mathf.Clamp01(counter.pity / (float)(banner.pity - 1));
            // 484 is the bar's 500-unit width less the fill's 8-unit start on each side.
            pityFill.sizeDelta = new Vector2(484f * frac, 24f);
            pitySmall.text = Loc.T("หมุนไปแล้ว " + counter.pulls + " ครั้ง", "Pulled " + counter.pulls + " times");

            pull1Label.text  = Loc.T("หมุน 1 ครั้ง", "Pull x1") + "\n" + Loc.T("เพชร ", "Gems ") + banner.cost1;
            pull10Label.text = Loc.T("หมุน 10 ครั้ง", "Pull x10") + "\n" + Loc.T("เพชร ", "Gems ") + banner.cost10;
            pull10Note.text  = Hero
                ? Loc.T("หมุน 10 ครั้งได้อุปกรณ์ขึ้นไปอย่างน้อย 1 ชิ้น (ถูกกว่าหมุนทีละครั้ง 10%)",
                        "x10 holds at least one piece of gear or better (10% cheaper than single pulls)")
                : Loc.T("หมุน 10 ครั้งได้เครื่องประดับขึ้นไปอย่างน้อย 1 ชิ้น (ถูกกว่าหมุนทีละครั้ง 10%)",
                        "x10 holds at least one accessory or better (10% cheaper than single pulls)");
            rateLabel.text = Loc.T("อัตราได้ของ", "Drop rates");

            // Both pull buttons are disabled while GachaService reports a pull in progress; DoPull
            // refreshes after starting and in its callback, so they re-enable when the pull
            // finishes.
            bool pulling = GachaService.Pulling;
            pull1.interactable = !pulling;
            pull10.interactable = !pulling;
            resultsOk.text = Loc.T("ตกลง", "OK");
            ratesOk.text = Loc.T("ปิด", "Close");
            // An open rates list is rebuilt too, so language or banner changes reach it.
            if (rates.activeSelf) ShowRates();
        }

        /// True when at least one of the page's outfits has a figure to wear.
        bool AnyWearable()
        {
            // Returns false when there is no appearance component in the scene or it has no
            // catalog; otherwise true on the first banner costume whose catalog entry has a model
            // prefab.
            var look = Object.FindAnyObjectByType<Belvavio.Gameplay.Appearance.TamerAppearance>();
            if (look == null || look.Catalog == null) return false;
            foreach (string id in banner.costumes)
            {
                var c = look.Catalog.Find(id);
                if (c != null && c.modelPrefab != null) return true;
            }
            return false;
        }

        // ------------------------------------------------------------------ outfit cards

        static bool Wearing(string id)
        {
            // Compares the appearance's current outfit id with the given id; false when either is
            // missing.
            var look = Object.FindAnyObjectByType<Belvavio.Gameplay.Appearance.TamerAppearance>();
            return look != null && look.Current != null && look.Current.id == id;
        }

        /// <summary>
        /// Checks run in order: valid slot, owned, catalog entry with a model, fits the hero's
        /// gender. Each failure posts its own notice and stops. Tapping the outfit already worn
        /// switches to the gender's default outfit; any other owned outfit is equipped.
        /// </summary>
        void Wear(int i)
        {
            if (i < 0 || i >= banner.costumes.Length) return;
            string id = banner.costumes[i];
            string outfit = GachaService.CostumeName(id);
            if (!GachaService.OwnsCostume(id))
            {
                Say(Loc.T("ยังไม่มี" + outfit + " หมุนกาชาเพื่อรับชุดนี้", "You don't own " + outfit + " yet. Pull to win it."));
                return;
            }
            var look = Object.FindAnyObjectByType<Belvavio.Gameplay.Appearance.TamerAppearance>();
            var def = look != null && look.Catalog != null ? look.Catalog.Find(id) : null;
            if (def == null || def.modelPrefab == null)
            {
                // Drawn and owned, but there's no figure to put on yet.
                Say(Loc.T("ชุดนี้จะสวมได้เมื่อโมเดลพร้อม", "This outfit can be worn once its model is in"));
                return;
            }

            // The outfit has to fit the hero's gender.
            string g = SaveSession.Instance != null ? SaveSession.Instance.Data.gender : "";
            if (!Belvavio.Gameplay.Appearance.CostumeCatalog.Fits(def, g))
            {
                Say(Loc.T("ชุดนี้สำหรับตัวละครหญิง", "This outfit is for the female character"));
                return;
            }

            // Reference comparison against the catalog entry found above, so it tests whether this
            // exact definition is the one worn.
            if (look.Current == def)
            {
                // If the catalog has no default for the gender, or Equip fails, nothing changes
                // and no notice is shown.
                var basic = look.Catalog.DefaultFor(g);
                if (basic != null && look.Equip(basic.id)) Say(Loc.T("ถอด" + outfit + "แล้ว", "Took off " + outfit));
            }
            else if (look.Equip(id)) Say(Loc.T("สวม" + outfit + "แล้ว", "Now wearing " + outfit));
            // Refreshes so the Wearing and Owned pills move at once.
            Refresh();
        }

        /// <summary>
        /// The callback receives either a result or null with a reason string, and the reason is
        /// shown as the notice. Whether the callback runs before Pull returns or later, both
        /// Refresh calls leave the buttons in step with GachaService.Pulling.
        /// </summary>
        void DoPull(int count)
        {
            GachaService.Pull(banner, count, (res, why) =>
            {
                Refresh();
                if (res == null) { Say(why); return; }
                Say("");
                ShowResults(res);
            });
            Refresh();
        }

        /// <summary>
        /// A null message clears the notice instead of failing, and calls before the notice exists
        /// are ignored.
        /// </summary>
        void Say(string text) { if (notice != null) notice.text = text ?? ""; }

        // ------------------------------------------------------------------ results

        // Sized for a whole ten-pull, which fills the grid edge to edge: each row can be
        // up to five cards, never more.
        const int RowMax = 5;

        /// <summary>
        /// Old cards are queued for destruction while the new ones are added; placement is by
        /// position, so the leftovers don't affect layout.
        /// </summary>
        void ShowResults(GachaResult res)
        {
            results.SetActive(true);
            rates.SetActive(false);
            resultsTitle.text = Loc.T("ได้รับ", "You got");
            for (int i = resultGrid.childCount - 1; i >= 0; i--) Object.Destroy(resultGrid.GetChild(i).gameObject);

            int n = res.results.Length;
            // Full rows of up to five, each row centred on its own.
            int per = n <= RowMax ? n : RowMax;
            int rows = (n + per - 1) / per;
            var made = new List<RectTransform>();
            for (int i = 0; i < n; i++)
            {
                int row = i / per, col = i % per;
                int inRow = Mathf.Min(per, n - row * per);
                float x = (col - (inRow - 1) * 0.5f) * 270f;
                float y = rows == 1 ? 10f : row == 0 ? 136f : -132f;
                // A lone result is drawn 1.35 times larger so a single pull fills more of the
                // page.
                made.Add(Card(res.results[i], new Vector2(x, y), n == 1 ? 1.35f : 1f));
            }
            // Stops any reveal still running so two coroutines never scale the same grid.
            if (reveal != null) StopCoroutine(reveal);
            reveal = StartCoroutine(Reveal(made));
        }

        /// <summary>
        /// Builds one result card, starting at zero scale for Reveal to pop in. The rarity frame
        /// comes from the reward's kind and id, and an id counts as an accessory when it has the
        /// acc_ prefix or appears in the live banner's accessory list.
        /// </summary>
        RectTransform Card(GachaReward g, Vector2 pos, float scale)
        {
            var centre = new Vector2(0.5f, 0.5f);
            var top = new Vector2(0.5f, 1f);
            // The card slot plays the rarity that was actually rolled. Costumes are
            // legendary, gems and accessories epic, the catalyst rare, other items uncommon.
            var rarity = g.kind == "costume" ? ItemRarity.Legendary
                : g.kind == "gems" ? ItemRarity.Epic
                : g.kind == "item" && g.id != null && (g.id.StartsWith("acc_") || System.Array.IndexOf(banner.accessories, g.id) >= 0) ? ItemRarity.Epic
                : g.kind == "item" && g.id == "hatch_catalyst" ? ItemRarity.Rare
                : g.kind == "item" ? ItemRarity.Uncommon
                : ItemRarity.Common;

            var root = Node("Card", resultGrid, centre, centre, pos, new Vector2(240f, 250f));
            // Zero scale keeps the card invisible until Reveal reaches it.
            root.localScale = Vector3.zero;

            var card = Pic("Frame", root, BagTheme.SlotFrame(rarity), top, top,
                Vector2.zero, new Vector2(170f, 170f) * scale);
            // A soft glow only where it belongs, so common cards don't wink.
            if (g.kind == "costume" || rarity == ItemRarity.Epic)
            {
                var glow = Pic("Glow", card.transform, BagTheme.Art("slot_glow"), centre, centre, Vector2.zero,
                    new Vector2(170f, 170f) * scale);
                // Moved to first among the card's children so the icon draws over the glow.
                glow.transform.SetAsFirstSibling();
            }
            var icon = Pic("Icon", card.transform, IconFor(g), centre, centre, new Vector2(0f, 2f),
                new Vector2(118f, 118f) * scale);
            icon.preserveAspect = true;
            // The Catalyst and the Warmth share the egg icon, tinted apart.
            if (g.kind == "item" && g.id == "hatch_catalyst") icon.color = new Color(1f, 0.6f, 0.82f);
            if (g.kind == "item" && g.id == "incubator_warmth") icon.color = new Color(1f, 0.83f, 0.45f);

            // The name sits 176 units below the top, scaled with the frame, so it stays under an
            // enlarged single-pull card.
            Label("Name", root, 22, BagTheme.Cream, TextAnchor.UpperCenter,
                top, top, new Vector2(0f, -176f * scale), new Vector2(250f, 72f), outline: true).text = GachaService.Describe(g);
            if (g.kind == "costume")
                Label("New", root, 20, new Color(1f, 0.86f, 0.4f), TextAnchor.MiddleCenter,
                    new Vector2(0.5f, 1f), centre, new Vector2(0f, 8f), new Vector2(200f, 30f), outline: true).text = Loc.T("ชุดใหม่!", "New outfit!");
            return root;
        }

        /// <summary>
        /// Gacha art is tried first. Items without it fall back to the inventory catalog's icon and
        /// then the egg icon, while other kinds with no art return null and draw transparent.
        /// </summary>
        static Sprite IconFor(GachaReward g)
        {
            var icon = GachaSprite(IconOf(g));
            // Items without gacha art fall back to their inventory icon.
            if (icon != null || g.kind != "item") return icon;
            // Includes inactive objects so the inventory catalog can be found while the inventory
            // screen is closed.
            var bag = Object.FindAnyObjectByType<InventoryPanel>(FindObjectsInactive.Include);
            var def = bag != null && bag.Catalog != null ? bag.Catalog.Get(g.id) : null;
            return def != null && def.icon != null ? def.icon : GachaSprite("ic_egg");
        }

        /// <summary>
        /// Maps a reward to a gacha sprite name; the two egg items share one icon and any unlisted
        /// kind uses the coin icon.
        /// </summary>
        static string IconOf(GachaReward g)
        {
            switch (g.kind)
            {
                case "costume": return "costume_" + g.id;
                case "gems": return "ic_gem";
                case "item":
                    if (g.id.StartsWith("acc_")) return g.id;
                    if (g.id == "hatch_catalyst" || g.id == "incubator_warmth") return "ic_egg";
                    return g.id;
                default: return "ic_coin";
            }
        }

        /// <summary>
        /// Pops cards one after another over about 0.22 seconds each, timed with unscaled time so
        /// it still plays when the game's time scale is zero.
        /// </summary>
        IEnumerator Reveal(List<RectTransform> cards)
        {
            foreach (var c in cards)
            {
                // A quick overshoot pop so the flip reads as a reward, not a pan.
                for (float t = 0f; t < 1f; t += Time.unscaledDeltaTime / 0.22f)
                {
                    // At t = 0.5 the bump is 1.125 and SmoothStep gives 0.5, so the card is at
                    // 0.5625; the bump fades to 1 as t nears 1.
                    float pop = 1f + 0.25f * Mathf.Sin(t * Mathf.PI) * (1f - t);
                    c.localScale = Vector3.one * Mathf.Lerp(0f, 1f, Mathf.SmoothStep(0f, 1f, t)) * pop;
                    yield return null;
                }
                // The loop stops before t reaches 1, so the card is set to exactly full size
                // afterwards.
                c.localScale = Vector3.one;
            }
            reveal = null;
        }

        // ------------------------------------------------------------------ rates

        void ShowRates()
        {
            // Opens the rates overlay and rebuilds the whole list from the live banner each time;
            // Refresh calls it again while it is open.
            rates.SetActive(true);
            ratesTitle.text = Loc.T("อัตราได้ของ (ต่อการหมุน 1 ครั้ง)",
                "Drop rates (per pull)");

            var b = banner;
            // Formats a pool's percentage with at most one decimal, for example 12.5 as "12.5%"
            // and 3 as "3%".
            string P(string m) { return GachaRules.Percent(b, m).ToString("0.#") + "%"; }

            // The wardrobe pool on offer, with the split per item.
            float each = GachaRules.Percent(b, "costume") / b.costumes.Length;
            float eachCharm = GachaRules.Percent(b, "accessory") / b.accessories.Length;

            var sb = new System.Text.StringBuilder();
            sb.Append(Loc.T("ชุด (รวม) ", "Outfit (total) ")).Append(P("costume")).Append('\n');
            foreach (string id in b.costumes)
                sb.Append("   · ").Append(GachaService.CostumeName(id)).Append("  ")
                  .Append(each.ToString("0.##")).Append("%\n");
            sb.Append(Hero ? Loc.T("อุปกรณ์ (รวม) ", "Gear (total) ") : Loc.T("เครื่องประดับ (รวม) ", "Accessory (total) "))
              .Append(P("accessory")).Append('\n');
            foreach (string id in b.accessories)
                sb.Append("   · ").Append(GachaService.ItemName(id)).Append("  ")
                  .Append(eachCharm.ToString("0.##")).Append("%\n");
            sb.Append(GachaService.ItemName("hatch_catalyst")).Append("  ").Append(P("catalyst")).Append('\n');
            // The warmth entry is labelled x2, one line for two of the item.
            sb.Append(GachaService.ItemName("incubator_warmth")).Append(" x2  ").Append(P("warmth")).Append('\n');
            // Both language forms end with the pity rule, the duplicate-outfit gem payout and the
            // duplicate coin payout, using the figures from GachaRules.
            sb.Append(GachaRules.CoinsPrize).Append(Loc.T(" เหรียญ  ", " coins  ")).Append(P("coins")).Append("\n\n");
            sb.Append(Loc.T("· หมุนครบ " + b.pity + " ครั้งโดยยังไม่ได้ชุด ครั้งที่ " + b.pity + " ได้ชุดแน่นอน (นับใหม่เมื่อได้ชุด)\n",
                "· If " + b.pity + " pulls pass without an outfit, pull " + b.pity + " is an outfit (the count restarts when you get one)\n"));
            sb.Append(Loc.T("· ไม่ได้ชุดซ้ำ ถ้ามีครบแล้วได้เพชร " + GachaRules.AllOwnedGems + " แทน\n", "· No duplicate outfits; with all of them owned you get " + GachaRules.AllOwnedGems + " gems instead\n"));
            // The duplicate rule is the same; only the wording changes between accessory and gear
            // for the two banners.
            if (!Hero) sb.Append(Loc.T("· เครื่องประดับที่มีแล้วเปลี่ยนเป็น " + GachaRules.DuplicateAccessoryGold.ToString("N0") + " เหรียญ", "· An accessory you already have becomes " + GachaRules.DuplicateAccessoryGold.ToString("N0") + " coins"));
            else sb.Append(Loc.T("· อุปกรณ์ที่มีแล้วเปลี่ยนเป็น " + GachaRules.DuplicateAccessoryGold.ToString("N0") + " เหรียญ", "· Gear you already have becomes " + GachaRules.DuplicateAccessoryGold.ToString("N0") + " coins"));
            ratesText.text = sb.ToString();
        }
    }
}
