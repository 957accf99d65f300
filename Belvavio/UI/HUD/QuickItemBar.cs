/*
 * Runs a five-slot item bar. Each slot is used by a tap or a number key, and an empty slot or a
 * long press opens a picker that assigns its item. Awake sets everything up in a fixed order: it
 * caches the prefab's icons and font, pads the bar to five slots, loads saved assignments, and
 * wires the clicks, long presses and keyboard actions. Update redraws every slot each frame from
 * ItemUseService counts and usability. The picker is built on the root canvas and writes its
 * choice through SetItem, which also updates and persists the save data.
 */
using System.Collections.Generic;
using UnityEngine;
using Belvavio.Gameplay.Combat;
using Belvavio.Gameplay.Party;

namespace Belvavio.UI.HUD
{
    /// <summary>
    /// Five always-on item keys (1-5).
    ///
    ///   - A slot holding an item uses it: one tap.
    ///   - An EMPTY slot opens the picker - one tap, no hold needed.
    ///   - A long press on an occupied slot also re-opens the picker.
    ///
    /// The picker offers the four items plus "None", which leaves the
    /// slot empty. Assignments are saved in SaveData.quickItems.
    /// </summary>
    public class QuickItemBar : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake, so the most recently woken bar wins. OnDestroy clears it only if it still
        /// points at this bar.
        /// </summary>
        public static QuickItemBar Instance { get; private set; }

        [System.Serializable]
        public class Slot
        {
            public string itemId;                 // "" = empty
            public UnityEngine.UI.Button button;
            public UnityEngine.UI.Image icon;
            public UnityEngine.UI.Text countText;
            public UnityEngine.UI.Text rescueText;
        }

        /// <summary>
        /// May be replaced by a longer array in EnsureFiveSlots. Entries are assumed non-null with
        /// a button once padding has run.
        /// </summary>
        [SerializeField] private Slot[] slots = new Slot[0];
        [SerializeField] private ItemUseService items;

        public const int SlotCount = 5;

        /// <summary>Items the picker can put in a slot (None is added separately).</summary>
        public static readonly string[] Assignable =
        {
            "bond_tonic",
            "incubator_warmth",
            "hatch_catalyst",
            "nest_slot",
        };

        /// <summary>
        /// Holds only the sprites found on the authored slots before assignments load. Ids that
        /// never appeared there have no icon.
        /// </summary>
        private readonly Dictionary<string, Sprite> icons = new Dictionary<string, Sprite>();
        private UnityEngine.InputSystem.InputAction[] keys;
        private Color[] iconColors;
        private Font font;
        /// <summary>
        /// A click that arrives before this time is ignored. This swallows the click Unity sends
        /// when a long press is released.
        /// </summary>
        private float ignoreClickUntil;

        private void Awake()
        {
            Instance = this;
            // Must run before LoadAssignments overwrites the itemIds, because the icon cache is
            // keyed by the ids the prefab was authored with. Padded clones start empty and add
            // nothing to it.
            RememberIcons();
            EnsureFiveSlots();
            LoadAssignments();

            keys = new UnityEngine.InputSystem.InputAction[slots.Length];
            iconColors = new Color[slots.Length];
            for (int i = 0; i < slots.Length; i++)
            {
                // A `for` loop shares one variable across iterations, so each lambda needs its own
                // copy of the index.
                int index = i;
                var s = slots[i];
                if (s.button != null)
                {
                    s.button.onClick.AddListener(() => OnTap(index));
                    var press = s.button.gameObject.GetComponent<SlotPress>()
                                ?? s.button.gameObject.AddComponent<SlotPress>();
                    press.onLongPress = () =>
                    {
                        // The long press opens the picker; the release that follows still produces
                        // a click, which OnTap then drops within 0.35 s.
                        ignoreClickUntil = Time.unscaledTime + 0.35f;
                        OpenPicker(index);
                    };
                }
                // Keeps the authored tint so Update can change only the alpha and later restore
                // the colour after a rescue highlight.
                iconColors[i] = s.icon != null ? s.icon.color : Color.white;
                var a = new UnityEngine.InputSystem.InputAction(
                    "Item" + (i + 1), UnityEngine.InputSystem.InputActionType.Button,
                    "<Keyboard>/" + (i + 1));
                a.performed += _ => UseSlot(index);
                keys[i] = a;
            }
        }

        private void OnEnable()  { if (keys != null) foreach (var k in keys) k.Enable(); }
        private void OnDisable() { if (keys != null) foreach (var k in keys) k.Disable(); }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
            if (keys != null) foreach (var k in keys) k.Dispose();
            // The picker hangs off the root canvas rather than this bar, so it would outlive the
            // bar unless it is removed here.
            ClosePicker();
        }

        private void RememberIcons()
        {
            foreach (var s in slots)
                if (s != null && !string.IsNullOrEmpty(s.itemId) && s.icon != null && s.icon.sprite != null
                    && !icons.ContainsKey(s.itemId))
                    icons[s.itemId] = s.icon.sprite;
            foreach (var s in slots)
                if (s != null && s.countText != null && s.countText.font != null) { font = s.countText.font; break; }
        }

        /// <summary>
        /// Existing prefabs have four slots - clone the last one for a fifth and
        /// re-pace them, so the bar does not need its prefab reauthored.
        /// </summary>
        private void EnsureFiveSlots()
        {
            // Nothing can be cloned without a template, and bars that already have enough slots
            // keep their authored layout.
            if (slots.Length == 0 || slots.Length >= SlotCount) return;

            var list = new List<Slot>(slots);
            var tpl = slots[slots.Length - 1];
            while (list.Count < SlotCount)
            {
                // Clones the last slot's button under the same parent. The child parts are then
                // looked up by the names "Icon", "Count" and "Rescue", and a missing part stays
                // null.
                var go = Instantiate(tpl.button.gameObject, tpl.button.transform.parent);
                go.name = "Item" + (list.Count + 1);
                var s = new Slot
                {
                    itemId = "",
                    button = go.GetComponent<UnityEngine.UI.Button>(),
                    icon = go.transform.Find("Icon") != null ? go.transform.Find("Icon").GetComponent<UnityEngine.UI.Image>() : null,
                    countText = go.transform.Find("Count") != null ? go.transform.Find("Count").GetComponent<UnityEngine.UI.Text>() : null,
                    rescueText = go.transform.Find("Rescue") != null ? go.transform.Find("Rescue").GetComponent<UnityEngine.UI.Text>() : null,
                };
                s.button.onClick.RemoveAllListeners();
                list.Add(s);
            }
            slots = list.ToArray();

            // Re-center and widen the prefab's row geometry.
            for (int i = 0; i < slots.Length; i++)
            {
                var rt = (RectTransform)slots[i].button.transform;
                // Spaces the slots 114 units apart around the centre. With five slots, i=0 sits at
                // -228, i=2 at 0 and i=4 at 228, while each keeps its y.
                rt.anchoredPosition = new Vector2((i - (slots.Length - 1) * 0.5f) * 114f, rt.anchoredPosition.y);
            }
            const float add = 114f;
            var bar = (RectTransform)transform;
            // The bar and its "Panel" child grow by one slot width, 114.
            bar.sizeDelta = new Vector2(bar.sizeDelta.x + add, bar.sizeDelta.y);
            foreach (var panelName in new[] { "Panel" })
            {
                var p = transform.Find(panelName);
                if (p != null) { var pr = (RectTransform)p; pr.sizeDelta = new Vector2(pr.sizeDelta.x + add, pr.sizeDelta.y); }
            }
            foreach (var w in new[] { "WingL", "WingR" })
            {
                var t = transform.Find(w);
                if (t == null) continue;
                var rt = (RectTransform)t;
                // Each wing moves outward by half a slot width, 57, in the direction its x already
                // points. For example, WingL at -300 moves to -357.
                rt.anchoredPosition = new Vector2(rt.anchoredPosition.x + Mathf.Sign(rt.anchoredPosition.x) * add * 0.5f, rt.anchoredPosition.y);
            }
        }

        private void LoadAssignments()
        {
            var data = Belvavio.Gameplay.Save.SaveSession.Instance != null
                ? Belvavio.Gameplay.Save.SaveSession.Instance.Data
                : null;
            for (int i = 0; i < slots.Length; i++)
            {
                // A stored "" means EMPTY, which is a real answer.
                string saved = data != null && i < data.quickItems.Count
                    ? data.quickItems[i]
                    : (i < Assignable.Length ? Assignable[i] : "");
                // A null stored entry is normalised to empty, so itemId is never null after
                // loading.
                slots[i].itemId = saved ?? "";
            }
        }

        /// <summary>What quest progress reads: the slot's item id ("" if empty).</summary>
        public string GetItem(int slot)
        {
            // Out-of-range indexes read as empty instead of throwing.
            if (slot < 0 || slot >= slots.Length) return "";
            return slots[slot].itemId;
        }

        public static string NameOf(string id)
        {
            switch (id)
            {
                case "bond_tonic":       return Loc.T("โทนิกสายใย", "Bond Tonic");
                case "incubator_warmth": return Loc.T("ไออุ่นฟักไข่", "Incubator Warmth");
                case "hatch_catalyst":   return Loc.T("ตัวเร่งฟักไข่", "Hatch Catalyst");
                case "nest_slot":        return Loc.T("ช่องรังไข่เพิ่ม", "Extra Nest Slot");
            }
            // An unknown non-empty id is shown as the raw id itself.
            return string.IsNullOrEmpty(id) ? Loc.T("ว่าง", "Empty") : id;
        }

        public Sprite IconOf(string id)
        {
            // Returns null for an empty id or an uncached id. Update then leaves the icon's
            // current sprite in place.
            return !string.IsNullOrEmpty(id) && icons.TryGetValue(id, out var s) ? s : null;
        }

        public void SetItem(int slot, string itemId)
        {
            if (slot < 0 || slot >= slots.Length) return;
            // The slot changes in memory even when there is no save session. In that case the
            // change is simply not persisted.
            slots[slot].itemId = itemId ?? "";

            var session = Belvavio.Gameplay.Save.SaveSession.Instance;
            if (session != null)
            {
                var list = session.Data.quickItems;
                while (list.Count < slots.Length) list.Add("");
                list[slot] = itemId ?? "";
                session.Persist();
            }
        }

        private void OnTap(int index)
        {
            if (Time.unscaledTime < ignoreClickUntil) return;
            UseSlot(index);
        }

        private void UseSlot(int index)
        {
            if (index < 0 || index >= slots.Length) return;
            string id = slots[index].itemId;
            // Tapping an empty slot assigns instead of using, and a missing ItemUseService makes a
            // filled slot do nothing.
            if (string.IsNullOrEmpty(id)) { OpenPicker(index); return; }
            if (items != null) items.Use(id);
        }

        private void Update()
        {
            if (items == null) return;

            var guard = items.ActiveGuard;          // Bond Tonic's exhaustion watch
            bool exhausted = guard != null && guard.IsExhausted;

            for (int i = 0; i < slots.Length; i++)
            {
                var s = slots[i];
                bool empty = string.IsNullOrEmpty(s.itemId);
                // The count and usability are queried every frame, so the bar follows inventory
                // changes without events.
                int n = empty ? 0 : items.Count(s.itemId);
                bool usable = !empty && items.CanUse(s.itemId);
                // The rescue state applies only to a bond_tonic slot while the active guard
                // reports exhaustion. Its countdown text is shown only then.
                bool rescue = s.itemId == "bond_tonic" && exhausted;

                if (s.countText != null) s.countText.text = empty ? "+" : n.ToString();
                if (s.rescueText != null)
                {
                    s.rescueText.enabled = rescue;
                    if (rescue) s.rescueText.text = Loc.T($"ช่วย {guard.TimeLeft:0.0}", $"Help {guard.TimeLeft:0.0}");
                }
                if (s.icon != null)
                {
                    var sp = IconOf(s.itemId);
                    if (sp != null) s.icon.sprite = sp;
                    s.icon.enabled = !empty;
                    var c = rescue ? HudTheme.TextLight : iconColors[i];
                    // Unusable items are dimmed to 55% alpha, unless the rescue state forces them
                    // fully opaque.
                    c.a = (usable || rescue) ? 1f : 0.55f;
                    s.icon.color = c;
                }
                if (s.button != null)
                {
                    // Empty slots stay tappable - that is how an item gets assigned.
                    s.button.interactable = empty || usable;
                    if (s.button.image != null)
                    {
                        if (rescue)
                        {
                            // |sin(6t)| repeats about every 0.52 s and drives both the colour
                            // blend and a scale of up to 1.08.
                            float pulse = Mathf.Abs(Mathf.Sin(Time.unscaledTime * 6f));
                            s.button.image.color = Color.Lerp(HudTheme.HpLow, HudTheme.Hex(0xE2604F), pulse);
                            s.button.transform.localScale = Vector3.one * (1f + 0.08f * pulse);
                        }
                        else
                        {
                            // The white colour and unit scale are reset every non-rescue frame, so
                            // the pulse does not stick after rescue ends.
                            s.button.image.color = Color.white;
                            s.button.transform.localScale = Vector3.one;
                        }
                    }
                }
            }
        }

        // ---- picker ------------------------------------------------------------

        private RectTransform pickerPanel;
        private RectTransform pickerDim;
        /// <summary>
        /// Holds the slot being edited while a picker is open, and -1 otherwise. Row clicks read
        /// it, not the value captured when the picker opened.
        /// </summary>
        int pickerSlot = -1;

        public void OpenPicker(int slot)
        {
            if (slot < 0 || slot >= slots.Length) return;
            // Only one picker exists at a time; reopening replaces the old one.
            ClosePicker();
            pickerSlot = slot;

            var canvas = GetComponentInParent<Canvas>().rootCanvas.GetComponent<RectTransform>();

            var dim = NewRect("PickerDim", canvas);
            dim.anchorMin = Vector2.zero; dim.anchorMax = Vector2.one;
            dim.offsetMin = dim.offsetMax = Vector2.zero;
            dim.gameObject.AddComponent<UnityEngine.UI.Image>().color = new Color(0, 0, 0, 0.45f);
            // The full-screen dim layer is itself a button, so a tap anywhere outside the panel
            // closes the picker.
            dim.gameObject.AddComponent<UnityEngine.UI.Button>().onClick.AddListener(ClosePicker);
            var dimCanvas = dim.gameObject.AddComponent<Canvas>();
            // The overriding sort orders put the dim above the HUD and the panel (701) above the
            // dim. Each canvas gets its own GraphicRaycaster so its clicks register.
            dimCanvas.overrideSorting = true; dimCanvas.sortingOrder = 699;
            dim.gameObject.AddComponent<UnityEngine.UI.GraphicRaycaster>();

            var panel = NewRect("PickerPanel", canvas);
            var pc = panel.gameObject.AddComponent<Canvas>();
            pc.overrideSorting = true; pc.sortingOrder = 701;
            panel.gameObject.AddComponent<UnityEngine.UI.GraphicRaycaster>();
            panel.anchorMin = panel.anchorMax = new Vector2(0.5f, 0.5f);
            const float rowH = 84f;
            int rows = Assignable.Length + 1;                       // "None" + the items
            // With four items plus None, there are 5 rows, giving a height of 130 + 5×84 = 550.
            // The last row spans -428 to -502, inside the panel.
            panel.sizeDelta = new Vector2(620, 130f + rows * rowH);
            panel.anchoredPosition = Vector2.zero;
            panel.gameObject.AddComponent<UnityEngine.UI.Image>().color = new Color(0.07f, 0.10f, 0.20f, 0.97f);
            var o = panel.gameObject.AddComponent<UnityEngine.UI.Outline>();
            o.effectColor = new Color(1f, 0.85f, 0.25f, 0.9f);
            o.effectDistance = new Vector2(3, -3);

            var title = NewText("Title", panel, 40, FontStyle.Normal, TextAnchor.MiddleCenter, new Color(1f, 0.88f, 0.35f));
            title.text = Loc.T("เลือกไอเทมสำหรับปุ่ม ", "Choose an item for slot ") + (slot + 1);
            title.rectTransform.anchorMin = new Vector2(0, 1); title.rectTransform.anchorMax = new Vector2(1, 1);
            title.rectTransform.pivot = new Vector2(0.5f, 1); title.rectTransform.sizeDelta = new Vector2(0, 80);
            title.rectTransform.anchoredPosition = new Vector2(0, -10);

            for (int i = 0; i < rows; i++)
            {
                // The extra last row has an empty id, which acts as the None choice.
                string id = i < Assignable.Length ? Assignable[i] : "";
                int count = string.IsNullOrEmpty(id) || items == null ? 0 : items.Count(id);
                bool current = slots[slot].itemId == id;

                var row = NewRect("Row" + i, panel);
                row.anchorMin = row.anchorMax = new Vector2(0.5f, 1);
                row.pivot = new Vector2(0.5f, 1);
                row.sizeDelta = new Vector2(560, 74);
                row.anchoredPosition = new Vector2(0, -92f - i * rowH);

                var bg = row.gameObject.AddComponent<UnityEngine.UI.Image>();
                // The row matching the slot's current item gets a highlighted background.
                bg.color = current ? new Color(0.45f, 0.35f, 0.08f, 1f) : new Color(0.14f, 0.19f, 0.32f, 1f);
                var pick = row.gameObject.AddComponent<UnityEngine.UI.Button>();
                pick.targetGraphic = bg;
                string chosen = id;
                // `chosen` gives each row its own copy of the id. The selection is saved before
                // the picker is destroyed.
                pick.onClick.AddListener(() => { SetItem(pickerSlot, chosen); ClosePicker(); });

                // An icon is drawn only for ids with a cached sprite. The label's 84-unit left
                // inset leaves room for it, at 10 + 60.
                if (!string.IsNullOrEmpty(id) && IconOf(id) != null)
                {
                    var icon = NewRect("Icon", row);
                    var iconImage = icon.gameObject.AddComponent<UnityEngine.UI.Image>();
                    iconImage.sprite = IconOf(id); iconImage.raycastTarget = false;
                    icon.anchorMin = icon.anchorMax = new Vector2(0, 0.5f);
                    icon.pivot = new Vector2(0, 0.5f);
                    icon.sizeDelta = new Vector2(60, 60);
                    icon.anchoredPosition = new Vector2(10, 0);
                }
                var label = NewText("Label", row, 34, FontStyle.Normal, TextAnchor.MiddleLeft, Color.white);
                label.text = string.IsNullOrEmpty(id) ? Loc.T("ไม่ใส่ (ช่องว่าง)", "None (empty slot)") : NameOf(id);
                label.rectTransform.anchorMin = Vector2.zero; label.rectTransform.anchorMax = Vector2.one;
                // The right inset of 130 keeps the label clear of the right-aligned count.
                label.rectTransform.offsetMin = new Vector2(84, 0); label.rectTransform.offsetMax = new Vector2(-130, 0);

                if (!string.IsNullOrEmpty(id))
                {
                    var c = NewText("Count", row, 34, FontStyle.Normal, TextAnchor.MiddleRight,
                                    count > 0 ? new Color(1f, 0.88f, 0.35f) : new Color(0.6f, 0.6f, 0.65f));
                    c.text = "x" + count;
                    c.rectTransform.anchorMin = Vector2.zero; c.rectTransform.anchorMax = Vector2.one;
                    c.rectTransform.offsetMin = new Vector2(0, 0); c.rectTransform.offsetMax = new Vector2(-18, 0);
                }
            }

            pickerPanel = panel; pickerDim = dim;
        }

        public void ClosePicker()
        {
            // This can run with no picker open; it then only resets the references and pickerSlot.
            if (pickerPanel != null) Destroy(pickerPanel.gameObject);
            if (pickerDim != null) Destroy(pickerDim.gameObject);
            pickerPanel = pickerDim = null;
            pickerSlot = -1;
        }

        private static RectTransform NewRect(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return (RectTransform)go.transform;
        }

        private UnityEngine.UI.Text NewText(string name, Transform parent, int size, FontStyle style,
                                            TextAnchor anchor, Color color)
        {
            var rt = NewRect(name, parent);
            var t = rt.gameObject.AddComponent<UnityEngine.UI.Text>();
            // Falls back to the built-in legacy font when no authored slot provided one.
            t.font = font != null ? font : Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            t.fontSize = size; t.fontStyle = style; t.alignment = anchor; t.color = color;
            t.raycastTarget = false;
            return t;
        }

        /// <summary>Press-and-hold detector.</summary>
        private class SlotPress : MonoBehaviour,
            UnityEngine.EventSystems.IPointerDownHandler, UnityEngine.EventSystems.IPointerUpHandler,
            UnityEngine.EventSystems.IPointerExitHandler
        {
            public System.Action onLongPress;
            /// <summary>
            /// A value of -1 means no press is in progress.
            /// </summary>
            private float downAt = -1f;
            private const float HoldSeconds = 0.5f;

            public void OnPointerDown(UnityEngine.EventSystems.PointerEventData e) { downAt = Time.unscaledTime; }
            public void OnPointerUp(UnityEngine.EventSystems.PointerEventData e)   { downAt = -1f; }
            /// <summary>
            /// Leaving the button cancels the hold, so dragging off a slot never triggers a long
            /// press.
            /// </summary>
            public void OnPointerExit(UnityEngine.EventSystems.PointerEventData e) { downAt = -1f; }

            private void Update()
            {
                if (downAt < 0f) return;
                if (Time.unscaledTime - downAt >= HoldSeconds)
                {
                    // The timer resets before invoking, so one hold fires exactly once.
                    downAt = -1f;
                    onLongPress?.Invoke();
                }
            }
        }
    }
}
