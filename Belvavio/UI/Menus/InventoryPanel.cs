/*
 * Shows the player's bag as a filtered, sorted grid with a header and a detail card for one
 * selected item, and sends the card's buttons to BagActions. Open activates the window and
 * subscribes to the inventory and bag change events. Each of those events, a toolbar press, a tab
 * click, a search edit or a language change runs Rebuild. Rebuild collects the session's stacks
 * plus synthetic egg entries from the hatchery, sorts them, sizes the pooled slot views, and then
 * refreshes the tabs, toolbar, header and detail card. While open, Update rescales the frame,
 * polls the header for changed values, refreshes egg countdowns about once a second and lets an
 * unconfirmed sell lapse. The selection is held as an id string, with eggs under an "egg:" prefix,
 * and it survives rebuilds for as long as that id is still listed.
 */
using System.Collections.Generic;
using Belvavio.Core.Eggs;
using Belvavio.Core.Items;
using Belvavio.Core.Progression;
using Belvavio.Gameplay.Items;
using Belvavio.Gameplay.Party;
using Belvavio.Gameplay.Save;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Belvavio.UI.Menus
{
    /// <summary>
    /// Full-screen inventory: a single bag (there is no storage split). Header (coins / bag slots /
    /// purchase / tamer level+EXP), category tabs, a search + sort/filter/ordering/density toolbar,
    /// the item grid (surplus rows are locked slots), and a detail card. Everything is built by
    /// InventoryBuilder and reads / mutates the persistent bag — there is no separate storage,
    /// only the single carried bag.
    /// </summary>
    public class InventoryPanel : MonoBehaviour
    {
        // Sort / filter / density are the player's choice and are not saved between sessions.
        private enum SortMode { Level, Rarity, Count, Newest, Name }

        // A sell needs a second tap to confirm; the confirmation lapses after this long.
        private const float SellConfirmSeconds = 2.5f;

        /// <summary>
        /// Root of the panel. IsOpen reads its active state, and both Update and Rebuild do nothing
        /// while it is inactive, so Open must activate it before rebuilding.
        /// </summary>
        [Header("Window")]
        [SerializeField] private GameObject window;
        [SerializeField] private Button closeButton;
        /// <summary>
        /// Turns stack ids into definitions. Without it Rebuild lists nothing at all (eggs
        /// included, since they are gathered inside the same check), and SelectedDef finds no
        /// non-egg item.
        /// </summary>
        [SerializeField] private ItemCatalog catalog;

        [Tooltip("Shrunk to fit short or narrow screens (the art is laid out for 1920x1080)")]
        [SerializeField] private RectTransform fitFrame;
        /// <summary>
        /// Reference size for FitFrame, which never scales above 1. With the default 1800x1100 and
        /// a 1280x720 parent, the scale is min(1, 0.711, 0.655) = 0.655, so height is the limiting
        /// side.
        /// </summary>
        [SerializeField] private Vector2 fitSize = new Vector2(1800, 1100);

        [Header("Header")]
        [SerializeField] private Text goldText;
        [SerializeField] private Text gemsText;
        [SerializeField] private Text slotsText;
        [SerializeField] private Button addSlotButton;
        [SerializeField] private Text levelText;
        [SerializeField] private Text nameText;
        [SerializeField] private Image expFill;
        [SerializeField] private Text expText;

        [Header("Tabs + toolbar")]
        [SerializeField] private CategoryTab[] tabs = new CategoryTab[0];
        [Tooltip("Parchment tab art for the open category (empty = tint the background instead)")]
        [SerializeField] private Sprite tabActiveSprite;
        [Tooltip("Wood tab art for the other categories")]
        [SerializeField] private Sprite tabIdleSprite;
        /// <summary>
        /// Tab heights are applied only in art mode, that is, when both tab sprites are assigned;
        /// otherwise the tabs keep their built size and only their colors change.
        /// </summary>
        [SerializeField] private float tabActiveHeight = 96f;
        [SerializeField] private float tabIdleHeight = 84f;
        [SerializeField] private InputField searchInput;
        [SerializeField] private Button orderButton;
        [SerializeField] private Image orderIcon;
        [SerializeField] private Button filterButton;
        [SerializeField] private Text filterLabel;
        [SerializeField] private Button sortButton;
        [SerializeField] private Text sortLabel;
        [SerializeField] private Button densityButton;

        [Header("Grid")]
        [SerializeField] private ScrollRect scroll;
        [SerializeField] private GridLayoutGroup grid;
        /// <summary>
        /// Written into grid.constraintCount by ApplyDensity. Rebuild reads the column count back
        /// from the grid, so the row rounding follows whichever density is active.
        /// </summary>
        [SerializeField] private int normalColumns = 6;
        [SerializeField] private float normalCell = 124f;
        [SerializeField] private int denseColumns = 8;
        [SerializeField] private float denseCell = 90f;
        [Tooltip("Empty slots shown at least this many rows deep when a filter is on")]
        [SerializeField] private int minRows = 5;
        [SerializeField] private InventorySlotView slotTemplate;

        [Header("Detail card")]
        [SerializeField] private GameObject detailContent;
        [SerializeField] private GameObject detailEmpty;
        [SerializeField] private Image detailFrame;
        [SerializeField] private Image detailIcon;
        [SerializeField] private Text detailName;
        [SerializeField] private Text detailRarity;
        [Tooltip("Rarity plate behind the rarity text (sprite swapped per rarity)")]
        [SerializeField] private Image detailRarityPill;
        [SerializeField] private Text detailLevel;
        [SerializeField] private Image[] stars = new Image[0];
        [SerializeField] private Text detailType;
        [SerializeField] private StatRow mainStat = new StatRow();
        [SerializeField] private StatRow[] bonusRows = new StatRow[0];
        [SerializeField] private Text detailDescription;
        [Tooltip("Dark card behind the icon and stat rows; grows with the number of rows")]
        [SerializeField] private RectTransform detailCard;
        [Tooltip("Layout of the stat rows, set by InventoryBuilder: y of the main stat row, gap to the first bonus row, step between rows, top of the card")]
        [SerializeField] private float statTop = -298f;
        [SerializeField] private float bonusGap = 54f;
        [SerializeField] private float rowStep = 48f;
        [SerializeField] private float cardTop = -84f;
        [SerializeField] private Button lockButton;
        [SerializeField] private Image lockIcon;
        [SerializeField] private Button equipButton;
        [SerializeField] private Text equipLabel;
        [SerializeField] private Button useButton;
        [SerializeField] private Button upgradeButton;
        [SerializeField] private Button sellButton;
        [SerializeField] private Text sellLabel;

        [Tooltip("Icon for the eggs of fallen partners listed in the bag")]
        [SerializeField] private Sprite eggIcon;

        // Per-egg pseudo definitions, cached by egg id.
        private readonly Dictionary<string, ItemDefinition> eggDefs = new Dictionary<string, ItemDefinition>();
        /// <summary>
        /// Starts at -1 so the first Update after opening sees a different count, even with zero
        /// eggs, and rebuilds once. Rebuild writes it back whenever it reads the hatchery.
        /// </summary>
        private int lastEggCount = -1;
        /// <summary>
        /// Unscaled time at which the next countdown refresh is due, so a paused timescale does not
        /// stall the egg timers.
        /// </summary>
        private float nextEggRefresh;

        private ItemCategory category = ItemCategory.All;
        private SortMode sort = SortMode.Level;
        private bool ascending;
        /// <summary>
        /// Index into FilterNames and also a threshold compared with the rarity's integer value. At
        /// 0 nothing is hidden; at n, items whose rarity value is below n drop out, and all eggs
        /// are hidden.
        /// </summary>
        private int rarityFloor;
        private bool dense;
        private string query = "";

        /// <summary>
        /// Rebuilt from scratch on every Rebuild. After sorting, entry i is shown in slots[i].
        /// </summary>
        private readonly List<Entry> entries = new List<Entry>();
        /// <summary>
        /// Pooled slot views. The pool only grows; slots beyond the current total are deactivated
        /// instead of destroyed.
        /// </summary>
        private readonly List<InventorySlotView> slots = new List<InventorySlotView>();
        /// <summary>
        /// Either a catalog id or "egg:" plus a hatchery member id; SelectedDef picks the lookup by
        /// that prefix. Null means nothing is selected.
        /// </summary>
        private string selectedId;
        /// <summary>
        /// Id of an item whose Sell button has been tapped once. It is cleared on Close, on a slot
        /// click, after a completed sale, or once SellConfirmSeconds pass in Update.
        /// </summary>
        private string pendingSellId;
        private float pendingSellTime;

        // Last shown values, to skip rebuilding text every frame.
        private int lastGold = -1, lastGems = -1, lastUsed = -1, lastCap = -1, lastLevel = -1, lastExp = -1;
        /// <summary>
        /// Prevents adding the event handlers twice when Open runs again while already subscribed.
        /// </summary>
        private bool subscribed;
        /// <summary>
        /// Last name written to nameText; an empty name from the account service never overwrites
        /// it.
        /// </summary>
        private string lastName;

        /// <summary>
        /// One grid row. Order is the stack's index in the inventory; eggs continue after the last
        /// stack. Order drives the Newest sort and the final tie-break.
        /// </summary>
        private struct Entry
        {
            public ItemDefinition def;
            public int count;
            public int order;
        }

        /// <summary>
        /// Inspector wiring for one category tab. RefreshTabs restyles it by comparing its category
        /// with the open one.
        /// </summary>
        [System.Serializable]
        public class CategoryTab
        {
            public ItemCategory category;
            public Button button;
            public Image background;
            public Image icon;
            public Text label;
        }

        /// <summary>
        /// Inspector wiring for one label/value/icon stat line on the detail card. SetRow shows or
        /// hides root and fills the rest.
        /// </summary>
        [System.Serializable]
        public class StatRow
        {
            public GameObject root;
            public Text label;
            public Text value;
            public Image icon;
        }

        /// <summary>
        /// The order must match SortMode, because the sort button cycles the enum modulo this
        /// length and the toolbar indexes it with (int)sort. A new array is built on every access,
        /// so labels follow the current language.
        /// </summary>
        private static string[] SortNames => new[]
        {
            Loc.T("เลเวลสูงสุด", "Highest level"), Loc.T("ความหายาก", "Rarity"),
            Loc.T("จำนวน", "Amount"), Loc.T("ล่าสุด", "Newest"), Loc.T("ชื่อ", "Name"),
        };

        /// <summary>
        /// Five entries, so the filter button cycles rarityFloor through 0 to 4 and back to 0, and
        /// RefreshToolbar uses rarityFloor as the index.
        /// </summary>
        private static string[] FilterNames => new[]
        {
            Loc.T("ทุกระดับ", "All rarities"), Loc.T("UC ขึ้นไป", "UC and up"), Loc.T("R ขึ้นไป", "R and up"),
            Loc.T("SR ขึ้นไป", "SR and up"), Loc.T("SSR เท่านั้น", "SSR only"),
        };

        /// <summary>
        /// May be null, for example before a save is loaded. Every caller checks for that before
        /// reading the inventory or data.
        /// </summary>
        private static SaveSession Session => SaveSession.Instance;
        public bool IsOpen => window != null && window.activeSelf;
        public ItemCatalog Catalog => catalog;

        /// <summary>
        /// Wires every button once. Unassigned buttons are skipped by Hook, so any control can be
        /// left out of the prefab. The window starts hidden, so nothing is built until Open.
        /// </summary>
        private void Awake()
        {
            if (slotTemplate != null) slotTemplate.gameObject.SetActive(false);

            Hook(closeButton, Close);
            Hook(addSlotButton, () => GameMessages.Post(Loc.T("ขยายช่องกระเป๋า — เร็วๆ นี้", "Expand bag slots — coming soon")));
            Hook(orderButton, () => { ascending = !ascending; Rebuild(); });
            // Cycles through the modes in declaration order. Name (4) + 1 = 5, and 5 % 5 = 0 gives
            // Level again.
            Hook(sortButton, () => { sort = (SortMode)(((int)sort + 1) % SortNames.Length); Rebuild(); });
            Hook(filterButton, () => { rarityFloor = (rarityFloor + 1) % FilterNames.Length; Rebuild(); });
            // ApplyDensity must run first, because Rebuild takes its column count from the grid
            // when rounding the slot total to whole rows.
            Hook(densityButton, () => { dense = !dense; ApplyDensity(); Rebuild(); });
            Hook(lockButton, () => BagActions.ToggleLock(SelectedDef()));
            Hook(equipButton, () => BagActions.ToggleEquip(SelectedDef(), catalog));
            Hook(useButton, () => BagActions.Use(SelectedDef()));
            Hook(upgradeButton, () => GameMessages.Post(Loc.T("อัปเกรดไอเทม — เร็วๆ นี้", "Item upgrades — coming soon")));
            Hook(sellButton, OnSell);

            // Each foreach iteration has its own tab variable, so every click lambda passes its
            // own tab's category.
            foreach (var tab in tabs)
            {
                Hook(tab.button, () => SetCategory(tab.category));
            }

            if (searchInput != null)
                searchInput.onValueChanged.AddListener(OnSearchChanged);

            ApplyDensity();
            if (window != null) window.SetActive(false);
            // A language change triggers Rebuild, which returns early while closed. When open, it
            // re-evaluates the name arrays, the egg texts and every label.
            Loc.Changed += OnLanguageChanged;
        }

        /// <summary>
        /// Loc.Changed is a static event, so the handler must be removed here or it would keep
        /// firing on a destroyed panel.
        /// </summary>
        private void OnDestroy()
        {
            Loc.Changed -= OnLanguageChanged;
            Unsubscribe();
        }

        private void OnLanguageChanged() { Rebuild(); }

        private static void Hook(Button b, UnityEngine.Events.UnityAction action)
        {
            if (b != null) b.onClick.AddListener(action);
        }

        /// <summary>
        /// Runs every frame while open, so resizing the window takes effect live. The scale is
        /// written only when it moves by more than 0.001, which avoids touching the transform every
        /// frame.
        /// </summary>
        private void FitFrame()
        {
            if (fitFrame == null || fitFrame.parent as RectTransform == null) return;
            Rect parent = ((RectTransform)fitFrame.parent).rect;
            float scale = Mathf.Min(1f, parent.width / fitSize.x, parent.height / fitSize.y);
            if (Mathf.Abs(fitFrame.localScale.x - scale) > 0.001f)
                fitFrame.localScale = new Vector3(scale, scale, 1f);
        }

        /// <summary>
        /// The order matters. The window is activated before Rebuild, which returns early while
        /// closed, and FitFrame runs before the first layout. The header is forced so stale cached
        /// values cannot suppress a write.
        /// </summary>
        public void Open()
        {
            if (window == null) return;
            window.SetActive(true);
            FitFrame();
            Subscribe();
            RefreshHeader(true);
            Rebuild();
        }

        /// <summary>
        /// Unsubscribing stops inventory changes from rebuilding a hidden panel. Clearing the armed
        /// sell keeps a reopened card from showing "Confirm sell?".
        /// </summary>
        public void Close()
        {
            if (window != null) window.SetActive(false);
            Unsubscribe();
            pendingSellId = null;
        }

        public void Toggle()
        {
            if (IsOpen) Close(); else Open();
        }

        /// <summary>
        /// If there is no session at the time of Open, nothing is subscribed and the flag stays
        /// false, so the next Open tries again.
        /// </summary>
        private void Subscribe()
        {
            if (subscribed || Session == null) return;
            Session.Inventory.Changed += OnInventoryChanged;
            Session.Bag.Changed += OnBagChanged;
            subscribed = true;
        }

        /// <summary>
        /// When the session is already gone, only the flag is reset, so a later Subscribe can hook
        /// into a new session.
        /// </summary>
        private void Unsubscribe()
        {
            if (!subscribed) return;
            if (Session != null)
            {
                Session.Inventory.Changed -= OnInventoryChanged;
                Session.Bag.Changed -= OnBagChanged;
            }
            subscribed = false;
        }

        /// <summary>
        /// The changed id and count are ignored; any inventory change rebuilds the whole grid,
        /// because sort position and filters can shift every row.
        /// </summary>
        private void OnInventoryChanged(string id, int count) { Rebuild(); }
        private void OnBagChanged() { Rebuild(); }

        private void Update()
        {
            if (!IsOpen) return;
            FitFrame();

            var keys = Keyboard.current;
            // Closing returns straight away so the rest of the frame does not refresh a panel that
            // was just hidden.
            if (keys != null && keys.escapeKey.wasPressedThisFrame) { Close(); return; }

            RefreshHeader(false);

            // Eggs change on their own (timer ticks, new capture, hatch) — rebuild at most once a
            // second while the hatchery is busy, instead of polling every frame in every case.
            var hc = HatcheryController.Instance;
            // A rebuild happens when the egg count changed; otherwise, with at least one egg and
            // the due time reached, only the texts refresh. For example, with 2 eggs counted and 2
            // listed, at time 10.3 against a due time of 10.2 the next refresh is set to 11.3 and
            // the defs are refreshed.
            if (hc != null && (hc.Eggs.Count != lastEggCount
                || (hc.Eggs.Count > 0 && Time.unscaledTime >= nextEggRefresh)))
            {
                nextEggRefresh = Time.unscaledTime + 1f;
                if (hc.Eggs.Count != lastEggCount) Rebuild();
                else
                {
                    // Same count but the countdown moved: refresh the open detail card and the tiles.
                    foreach (var egg in hc.Eggs) EggDef(egg, hc);
                    RefreshDetail();
                }
            }

            // An armed sell lapses once more than SellConfirmSeconds (2.5 s) of unscaled time have
            // passed since the first tap. The card is then redrawn so the label returns to the
            // price.
            if (pendingSellId != null && Time.unscaledTime - pendingSellTime > SellConfirmSeconds)
            {
                pendingSellId = null;
                RefreshDetail();
            }
        }

        /// <summary>
        /// With force false, each label is only rewritten when its source value differs from the
        /// cached one, which keeps string building out of most frames.
        /// </summary>
        private void RefreshHeader(bool force)
        {
            var session = Session;
            if (session == null) return;

            var purse = session.Data.purse;
            if (force || purse.gold != lastGold)
            {
                if (goldText != null) { lastGold = purse.gold; goldText.text = purse.gold.ToString("N0"); }
            }
            if (force || purse.gems != lastGems)
            {
                if (gemsText != null) { lastGems = purse.gems; gemsText.text = purse.gems.ToString("N0"); }
            }
            int used = session.Inventory.UsedSlots;
            int capacity = session.Data.bagCapacity;
            if (force || used != lastUsed || capacity != lastCap)
            {
                if (slotsText != null) { lastUsed = used; lastCap = capacity; slotsText.text = used + "/" + capacity; }
            }

            var tamer = session.Data.tamer;
            if (force || tamer.level != lastLevel || tamer.exp != lastExp)
            {
                lastLevel = tamer.level; lastExp = tamer.exp;
                if (levelText != null) levelText.text = "Lv. " + tamer.level;
                // At max level the bar is full and reads MAX. A non-positive requirement gives an
                // empty bar instead of dividing by zero. For example, 450 EXP of 1200 gives a fill
                // of 0.375 and the text "450 / 1,200".
                bool max = tamer.level >= LevelRules.TamerMaxLevel;
                int toNext = LevelRules.TamerExpToNext(tamer.level);
                if (expFill != null)
                    expFill.fillAmount = max ? 1f : (toNext > 0 ? Mathf.Clamp01(tamer.exp / (float)toNext) : 0f);
                if (expText != null)
                    expText.text = max ? "MAX" : tamer.exp.ToString("N0") + " / " + toNext.ToString("N0");
            }

            // Read every frame, but written only when it is non-empty and different from the last
            // name shown.
            string playerName = Belvavio.Gameplay.Account.AccountService.PlayerName;
            if (nameText != null && !string.IsNullOrEmpty(playerName) && playerName != lastName)
            {
                lastName = playerName;
                nameText.text = playerName;
            }
        }

        /// <summary>
        /// Setting the vertical position to 1 scrolls the grid back to the top, so a new category
        /// does not open part way down.
        /// </summary>
        private void SetCategory(ItemCategory c)
        {
            category = c;
            if (scroll != null) scroll.verticalNormalizedPosition = 1f;
            Rebuild();
        }

        /// <summary>
        /// Null becomes empty, and whitespace alone trims to nothing, which counts as no search and
        /// keeps the grid unfiltered.
        /// </summary>
        private void OnSearchChanged(string text)
        {
            query = text == null ? "" : text.Trim();
            Rebuild();
        }

        /// <summary>
        /// Only columns and cell size change here; the slots are laid out again by the grid once
        /// Rebuild reactivates them.
        /// </summary>
        private void ApplyDensity()
        {
            if (grid == null) return;
            grid.constraintCount = dense ? denseColumns : normalColumns;
            float cell = dense ? denseCell : normalCell;
            grid.cellSize = new Vector2(cell, cell);
        }

        /// <summary>
        /// Rebuilds the entries from the live inventory and hatchery, then maps entry i to slot i.
        /// Slots past the entries become empty bag space or locked cells, and the tabs, toolbar,
        /// header and card are refreshed last.
        /// </summary>
        private void Rebuild()
        {
            if (!IsOpen) return;
            var session = Session;

            entries.Clear();
            if (session != null && catalog != null)
            {
                var stacks = session.Inventory.Stacks;
                for (int i = 0; i < stacks.Count; i++)
                {
                    var s = stacks[i];
                    // Empty stacks and ids the catalog does not know are dropped, so a stale save
                    // entry never produces a blank tile.
                    if (s.count <= 0) continue;
                    var def = catalog.Get(s.id);
                    if (def == null) continue;
                    if (category != ItemCategory.All && def.category != category) continue;
                    if (rarityFloor > 0 && (int)def.rarity < rarityFloor) continue;
                    // A case-insensitive substring match on the display name. A null name counts
                    // as empty, so it never matches a non-empty query.
                    if (query.Length > 0 && (def.Name ?? "").IndexOf(query, System.StringComparison.InvariantCultureIgnoreCase) < 0)
                        continue;
                    entries.Add(new Entry { def = def, count = s.count, order = i });
                }

                // Eggs of fallen partners and hatchable captures count as bag items, listed after the
                // carried stacks (synthetic entries, not bag stacks).
                var hatchery = HatcheryController.Instance;
                if (hatchery != null)
                {
                    // k counts every egg before filtering, so an egg's order does not change with
                    // the filters. The first egg gets stacks.Count + 1.
                    int k = 0;
                    foreach (var egg in hatchery.Eggs)
                    {
                        var def = EggDef(egg, hatchery);
                        k++;
                        if (category != ItemCategory.All && def.category != category) continue;
                        // Eggs are given Common rarity, so any rarity floor above 0 hides every
                        // egg.
                        if (rarityFloor > 0) continue;
                        if (query.Length > 0 && (def.Name ?? "").IndexOf(query, System.StringComparison.InvariantCultureIgnoreCase) < 0) continue;
                        entries.Add(new Entry { def = def, count = 1, order = stacks.Count + k });
                    }
                    // Recording the count here keeps Update from triggering a second rebuild for
                    // the same change.
                    lastEggCount = hatchery.Eggs.Count;
                }
            }

            // Compare sorts the strongest items first; ascending then reverses the whole list,
            // tie-breaks included, rather than flipping only the primary key.
            entries.Sort(Compare);
            if (ascending) entries.Reverse();

            // Unfiltered, the grid covers the whole bag capacity plus one locked row; filtered, it
            // shows at least minRows rows. The total is rounded up to whole rows.
            int columns = grid != null ? grid.constraintCount : normalColumns;
            bool unfiltered = category == ItemCategory.All && query.Length == 0 && rarityFloor == 0;
            int capacity = session != null ? session.Data.bagCapacity : BagRules.DefaultCapacity; // live, after an unlock
            int total = Mathf.Max(entries.Count, unfiltered ? capacity : columns * minRows);
            total = Mathf.CeilToInt(total / (float)columns) * columns;
            if (unfiltered) total += columns; // one unusable row ends the grid like a top wall

            // When the template or the grid is missing, the pool stays short; the loop below only
            // walks the existing slots, so the missing cells are simply not shown.
            EnsureSlots(total);
            // The selection is kept across rebuilds while its id is still listed. Otherwise the
            // first sorted entry is selected, or nothing when the list is empty.
            if (!SelectedStillListed()) selectedId = entries.Count > 0 ? entries[0].def.Id : null;

            for (int i = 0; i < slots.Count; i++)
            {
                var slot = slots[i];
                bool on = i < total;
                slot.gameObject.SetActive(on);
                if (!on) continue;
                if (i < entries.Count)
                {
                    var e = entries[i];
                    // Equipped, locked and selected states are set on every rebuild, so a lock or
                    // equip change seen through the Bag event reaches the tile.
                    slot.Bind(e.def, e.count, BagActions.IsEquipped(e.def), BagActions.IsLocked(e.def), e.def.Id == selectedId);
                }
                else if (unfiltered && i >= capacity) slot.ShowLocked(); // beyond the bag's capacity
                else slot.Clear(); // open bag space
            }

            RefreshTabs();
            RefreshToolbar();
            RefreshHeader(false);
            RefreshDetail();
        }

        /// <summary>
        /// Every primary key is descending (higher level, rarity, count or order first), except
        /// Name, which is A to Z. Ties fall back to higher rarity, then name, then lower order, so
        /// two entries compare equal only in the same position.
        /// </summary>
        private int Compare(Entry a, Entry b)
        {
            int cmp;
            switch (sort)
            {
                case SortMode.Rarity: cmp = b.def.rarity.CompareTo(a.def.rarity); break;
                case SortMode.Count: cmp = b.count.CompareTo(a.count); break;
                // A higher order means later in the stack list, and eggs always have a higher
                // order than stacks, so Newest puts eggs and the last-added stacks first.
                case SortMode.Newest: cmp = b.order.CompareTo(a.order); break;
                case SortMode.Name: cmp = string.Compare(a.def.Name, b.def.Name, System.StringComparison.InvariantCultureIgnoreCase); break;
                default: cmp = b.def.level.CompareTo(a.def.level); break;
            }
            if (cmp == 0) cmp = b.def.rarity.CompareTo(a.def.rarity);
            if (cmp == 0) cmp = string.Compare(a.def.Name, b.def.Name, System.StringComparison.InvariantCultureIgnoreCase);
            if (cmp == 0) cmp = a.order.CompareTo(b.order);
            return cmp;
        }

        /// <summary>
        /// A linear search over the entries just built, so an item that was filtered out or sold
        /// loses the selection.
        /// </summary>
        private bool SelectedStillListed()
        {
            if (selectedId == null) return false;
            for (int i = 0; i < entries.Count; i++)
                if (entries[i].def.Id == selectedId) return true;
            return false;
        }

        /// <summary>
        /// Grows the pool to at least count slots and never shrinks it. Each new slot's click
        /// handler is attached once, when the slot is created.
        /// </summary>
        private void EnsureSlots(int count)
        {
            if (slotTemplate == null || grid == null) return;
            while (slots.Count < count)
            {
                var slot = Instantiate(slotTemplate, grid.transform);
                slot.name = "Slot_" + slots.Count;
                slot.gameObject.SetActive(true);
                slot.Clicked += OnSlotClicked;
                slots.Add(slot);
            }
        }

        /// <summary>
        /// Slots with no definition, that is empty or locked cells, ignore clicks. Otherwise only
        /// the highlights and the card are updated, without a full rebuild, and any armed sell is
        /// cancelled.
        /// </summary>
        private void OnSlotClicked(InventorySlotView slot)
        {
            if (slot.Definition == null) return;
            selectedId = slot.Definition.Id;
            pendingSellId = null;
            foreach (var s in slots)
                s.SetSelected(s.Definition != null && s.Definition.Id == selectedId);
            RefreshDetail();
        }

        /// <summary>
        /// Art mode needs both sprites; with either one missing, the tabs fall back to tinting
        /// their backgrounds with theme colors.
        /// </summary>
        private void RefreshTabs()
        {
            foreach (var tab in tabs)
            {
                bool on = tab.category == category;
                if (tabActiveSprite != null && tabIdleSprite != null)
                {
                    if (tab.background != null)
                    {
                        // Art tabs: open tab = parchment folder (dark ink text), others = wood tabs
                        // (cream text). The open tab is slightly taller.
                        tab.background.sprite = on ? tabActiveSprite : tabIdleSprite;
                        tab.background.color = Color.white;
                        var rt = tab.background.rectTransform;
                        rt.sizeDelta = new Vector2(rt.sizeDelta.x, on ? tabActiveHeight : tabIdleHeight);
                    }
                    if (tab.label != null) tab.label.color = on ? BagTheme.Text : BagTheme.Cream;
                    if (tab.icon != null) tab.icon.color = on ? BagTheme.Text : BagTheme.CreamDim;
                }
                else
                {
                    if (tab.background != null) tab.background.color = on ? BagTheme.TabActive : BagTheme.TabIdle;
                    if (tab.label != null) tab.label.color = on ? BagTheme.Text : BagTheme.TextDim;
                    if (tab.icon != null) tab.icon.color = on ? Color.white : BagTheme.TextDim;
                }
            }
        }

        /// <summary>
        /// The order arrow is turned 180 degrees when ascending. Labels are read from the name
        /// arrays, so they also follow language changes.
        /// </summary>
        private void RefreshToolbar()
        {
            if (sortLabel != null) sortLabel.text = Loc.T("จัดเรียง : ", "Sort : ") + SortNames[(int)sort];
            if (filterLabel != null) filterLabel.text = FilterNames[rarityFloor];
            if (orderIcon != null) orderIcon.rectTransform.localEulerAngles = new Vector3(0f, 0f, ascending ? 180f : 0f);
        }

        /// <summary>The definition the detail card and the actions operate on — pseudo-eggs included.</summary>
        private ItemDefinition SelectedDef()
        {
            // Egg selections are looked up only in the local cache, never in the catalog, because
            // their ids exist nowhere else.
            if (selectedId != null && selectedId.StartsWith("egg:"))
                return eggDefs.TryGetValue(selectedId, out var egg) ? egg : null;
            return catalog != null ? catalog.Get(selectedId) : null;
        }

        /// <summary>
        /// Presentation-only definition for one egg row. The underlying ItemDefinitions are
        /// ScriptableObject instances created here once (cached by egg id) and refreshed on every call.
        /// </summary>
        private ItemDefinition EggDef(EggRecord egg, HatcheryController hc)
        {
            // The same "egg:" key that selectedId holds, so selecting an egg tile and reading it
            // back meet in the cache.
            var id = "egg:" + egg.memberId;
            // The null check also catches a cached instance that Unity has destroyed, since
            // destroyed objects compare equal to null. A new one is then created under the same
            // key.
            if (!eggDefs.TryGetValue(id, out var def) || def == null)
            {
                def = ScriptableObject.CreateInstance<ItemDefinition>();
                // Runtime-only: the instance is hidden from the hierarchy and is not saved with
                // the scene.
                def.hideFlags = HideFlags.HideAndDontSave;
                def.id = id;
                def.category = ItemCategory.Monster;
                def.rarity = ItemRarity.Common;
                def.typeLabel = Loc.T("ไข่คู่หู", "Partner egg");
                eggDefs[id] = def;
            }

            // The name is rebuilt on every call, so a language change or a rename appears on the
            // next refresh. Captured eggs show the species name; a fallen partner shows its own
            // display name.
            def.displayName = Loc.T("ไข่ของ ", "Egg: ") + (egg.captured ? hc.SpeciesNameOf(egg.memberId) : hc.DisplayNameOf(egg.memberId));
            def.icon = eggIcon;
            // Read on every call, so the owned warmth count in the description stays current after
            // one is used.
            int warmthCount = ItemUseService.Instance != null ? ItemUseService.Instance.Count("incubator_warmth") : 0;
            if (egg.captured)
            {
                // A hatchable captured egg shows "Ready to hatch" in place of the countdown.
                bool ready = hc.IsHatchable(egg);
                def.typeLabel = Loc.T("ไข่ที่จับมา", "Captured egg");
                def.description =
                    Loc.T("มอนสเตอร์ที่จับมา (Lv " + egg.level + ") ต้องนำไปฟักที่เครื่องฟักไข่ในฐานเท่านั้น หรือใช้ Hatch Catalyst ฟักทันทีได้ทุกที่",
                        "A captured monster (Lv " + egg.level + "). It can only hatch in the incubator at your base, or use a Hatch Catalyst to hatch it anywhere right away.") + "\n" +
                    (ready ? Loc.T("พร้อมฟักแล้ว", "Ready to hatch") : Loc.T("เหลือเวลาฟัก  ", "Hatches in  ") + HatcheryController.Format(hc.Hatchery.Remaining(egg, hc.Now))) +
                    Loc.T("\nค่าฟัก  " + hc.FeeOf(egg) + " เหรียญ", "\nHatch fee  " + hc.FeeOf(egg) + " coins") +
                    Loc.T("\nกด \"ใช้\" เพื่อใช้ Incubator Warmth ลดเวลาลงครึ่งหนึ่ง (มี " + warmthCount + " ชิ้น)", "\nTap \"Use\" to use an Incubator Warmth and halve the time (you have " + warmthCount + ")");
            }
            else
            {
                def.typeLabel = Loc.T("ไข่คู่หู", "Partner egg");
                def.description =
                    Loc.T("คู่หูตัวนี้ล้มแล้วกลายเป็นไข่ เก็บไว้ในกระเป๋าและฟักเองได้ทุกที่", "This partner fainted and turned into an egg. It stays in your bag and hatches on its own anywhere.") +
                    Loc.T("\nเหลือเวลาฟัก  ", "\nHatches in  ") + HatcheryController.Format(hc.Hatchery.Remaining(egg, hc.Now)) +
                    Loc.T("\nกด \"ใช้\" เพื่อใช้ Incubator Warmth ลดเวลาลงครึ่งหนึ่ง (มี " + warmthCount + " ชิ้น)", "\nTap \"Use\" to use an Incubator Warmth and halve the time (you have " + warmthCount + ")");
            }
            return def;
        }

        private void RefreshDetail()
        {
            // The card shows only when something is selected and BagActions reports at least one
            // owned. Selling the last item, or a missing definition, switches to the empty
            // placeholder.
            var def = SelectedDef();
            int owned = BagActions.Owned(def);
            bool has = def != null && owned > 0;
            if (detailContent != null) detailContent.SetActive(has);
            if (detailEmpty != null) detailEmpty.SetActive(!has);
            if (!has) return;

            Color rarity = BagTheme.Rarity(def.rarity);
            if (detailFrame != null)
            {
                var art = BagTheme.SlotFrame(def.rarity);
                // Rarity frame art is preferred, drawn untinted; without art, the frame's color is
                // set to the rarity color instead.
                if (art != null) { detailFrame.sprite = art; detailFrame.color = Color.white; }
                else detailFrame.color = rarity;
            }
            if (detailIcon != null) { detailIcon.enabled = def.icon != null; detailIcon.sprite = def.icon; detailIcon.color = def.iconTint; }
            if (detailName != null) detailName.text = def.Name;
            if (detailRarity != null)
            {
                detailRarity.text = BagRules.RarityLabel(def.rarity);
                // The pill sprite is swapped only when the pill image is wired and the theme has a
                // sprite for that rarity. The text is cream on a pill and rarity-colored without
                // one.
                Sprite pill = detailRarityPill != null ? BagTheme.RarityPill(def.rarity) : null;
                if (pill != null) detailRarityPill.sprite = pill;
                detailRarity.color = pill != null ? BagTheme.Cream : rarity;
            }
            // Items with a level show their level against their max level; items without one
            // (level 0 or lower) show how many are owned.
            if (detailLevel != null) detailLevel.text = def.level > 0
                ? "Lv." + def.level + " / " + def.MaxLevel : Loc.T("จำนวน ", "Owned ") + owned.ToString("N0");
            int starCount = BagRules.Stars(def.rarity);
            // Stars up to the rarity's count are lit and the rest dimmed, so a star array longer
            // than the count still renders.
            for (int i = 0; i < stars.Length; i++)
                if (stars[i] != null) stars[i].color = i < starCount ? BagTheme.StarOn : BagTheme.StarOff;
            // The raw typeLabel decides whether the line appears at all, while the text shown
            // comes from TypeLabel.
            if (detailType != null) detailType.text = string.IsNullOrEmpty(def.typeLabel) ? "" : Loc.T("ประเภท : ", "Type : ") + def.TypeLabel;

            bool hasMain = !string.IsNullOrEmpty(def.mainStatLabel);
            SetRow(mainStat, hasMain, def.MainStatLabel, def.mainStatValue, null, BagTheme.Text);
            for (int i = 0; i < bonusRows.Length; i++)
            {
                // Each bonus row is filled from the matching definition bonus. Rows without a
                // bonus are hidden, and bonuses beyond the last row are not shown.
                var line = def.bonuses != null && i < def.bonuses.Length ? def.bonuses[i] : null;
                SetRow(bonusRows[i], line != null, line?.Label, line != null ? line.value : null, line?.icon, BagTheme.Positive);
            }
            if (detailDescription != null) detailDescription.text = def.Description;
            // The count is clamped to the rows that exist, so the card height matches the rows
            // actually shown.
            FitDetailLayout(hasMain, def.bonuses != null ? Mathf.Min(def.bonuses.Length, bonusRows.Length) : 0);

            // The lock icon's lit state shows whether the item is protected; the Equip/Use/Upgrade/Sell
            // buttons keep their fixed positions and only change state and label.
            if (lockIcon != null)
                lockIcon.color = BagActions.IsLocked(def) ? BagTheme.LockOn : BagTheme.LockOff;
            // Equip is disabled when BagActions rules it out. The label then shows the level
            // requirement for equipment the tamer is not high enough for.
            if (equipButton != null) equipButton.interactable = BagActions.CanEquip(def);
            if (equipLabel != null)
                equipLabel.text = BagActions.IsEquipped(def)
                    ? Loc.T("ถอดออก", "Unequip")
                    : def.IsEquipment && !BagActions.MeetsLevel(def) ? BagActions.LevelShort(def) : Loc.T("สวมใส่", "Equip");
            if (useButton != null) useButton.interactable = BagActions.CanUse(def);
            if (upgradeButton != null) upgradeButton.interactable = def.upgradable;
            if (sellButton != null) sellButton.interactable = BagActions.CanSell(def);
            if (sellLabel != null)
            {
                // The confirmation label appears only for the item that was armed; selecting
                // something else cancels it through OnSlotClicked.
                bool confirming = pendingSellId == def.Id;
                sellLabel.text = confirming
                    ? Loc.T("ยืนยันขาย?", "Confirm sell?")
                    : (def.sellPrice > 0 ? Loc.T("ขาย  +", "Sell  +") + def.sellPrice.ToString("N0") : Loc.T("ขาย", "Sell"));
            }
        }

        /// <summary>
        /// Stacks the card's rows from the pose InventoryBuilder recorded: the main stat pill only
        /// takes space when there is one, bonus rows grow the card downward, and the description
        /// drops just below the last row. The card is hidden when there is nothing to stack
        /// (a plain material).
        /// </summary>
        private void FitDetailLayout(bool hasMain, int bonusCount)
        {
            // Worked example with a main stat, 2 bonuses and default poses: rowsTop = -298 - 54 =
            // -352, rowsBottom = -352 - 96 + 4 = -444, card height = -84 + 444 + 6 = 366,
            // description y = -458. With no stats at all, the card is hidden and the description
            // sits at -308.
            float rowsTop = hasMain ? statTop - bonusGap : statTop;
            for (int i = 0; i < bonusRows.Length; i++)
            {
                var row = bonusRows[i];
                if (row == null || row.root == null) continue;
                var rt = (RectTransform)row.root.transform;
                rt.anchoredPosition = new Vector2(rt.anchoredPosition.x, rowsTop - i * rowStep);
            }
            // Positions are anchored y values, so going down the card means more negative numbers;
            // the +4 and +6 pad the last row and the card's bottom edge.
            float rowsBottom = rowsTop - bonusCount * rowStep + 4f;
            if (detailCard != null)
            {
                detailCard.sizeDelta = new Vector2(detailCard.sizeDelta.x, cardTop - rowsBottom + 6f);
                detailCard.gameObject.SetActive(hasMain || bonusCount > 0);
            }
            if (detailDescription != null)
            {
                var rt = detailDescription.rectTransform;
                rt.anchoredPosition = new Vector2(rt.anchoredPosition.x, rowsBottom - 14f);
            }
        }

        /// <summary>
        /// A null row or missing parts are skipped. Hidden rows keep their old text, because it is
        /// not rewritten until they are shown again.
        /// </summary>
        private static void SetRow(StatRow row, bool show, string label, string value, Sprite icon, Color valueColor)
        {
            if (row == null) return;
            if (row.root != null) row.root.SetActive(show);
            if (!show) return;
            if (row.label != null) row.label.text = label;
            if (row.value != null) { row.value.text = value; row.value.color = valueColor; }
            if (row.icon != null) { row.icon.enabled = icon != null; row.icon.sprite = icon; }
        }

        /// <summary>
        /// The first tap arms the sell for this item and redraws the label. A second tap on the
        /// same item before Update lets it lapse performs the sale. A tap on a different item
        /// re-arms for that one.
        /// </summary>
        private void OnSell()
        {
            var def = SelectedDef();
            if (!BagActions.CanSell(def)) return;
            if (pendingSellId != def.Id)
            {
                pendingSellId = def.Id;
                pendingSellTime = Time.unscaledTime;
                RefreshDetail();
                return;
            }
            pendingSellId = null;
            // Selling through BagActions changes the inventory, and the subscribed Changed event
            // rebuilds the grid; the card is refreshed here directly as well.
            BagActions.Sell(def);
            RefreshDetail();
        }

        /// <summary>Test hook: adds each catalog item's sample stack plus gold and gems.</summary>
        public void GrantSampleItems()
        {
            // Does nothing without a session or catalog. Items with a sample count of zero or less
            // are skipped.
            var session = Session;
            if (session == null || catalog == null) return;
            foreach (var def in catalog.Items)
                if (def != null && def.sampleCount > 0) session.Inventory.Add(def.Id, def.sampleCount);
            // Fixed amounts of gold and gems are added to the purse on each call.
            session.Data.purse.Add(432_560);
            session.Data.purse.AddGems(2_480);
            // Rebuild is skipped while the panel is closed. The forced header write then shows the
            // new coin and gem totals even when the values happened to match the cache.
            Rebuild();
            RefreshHeader(true);
        }
    }
}
