/*
 * Renders one bag slot: Bind fills it from an item definition with rarity colour, icon, level or
 * stack count and equipped, locked and selected marks, Clear empties it, ShowLocked turns it into
 * a locked slot, and SetSelected toggles the highlight. When all three slot sprites load from
 * Resources, the first Bind, Clear or ShowLocked builds a Skin image, plus a Glow image if glow
 * art exists, behind the slot's children. ApplySkin then picks the sprite from Definition,
 * IsLockedSlot and selectedNow, so those must be set before it runs. Clicks raise Clicked only
 * while a definition is bound.
 */
using System;
using Belvavio.Gameplay.Items;
using UnityEngine;
using UnityEngine.UI;

namespace Belvavio.UI.Menus
{
    public class InventorySlotView : MonoBehaviour
    {
        [SerializeField] private Button button;
        [SerializeField] private Image frame;
        [SerializeField] private Image background;
        [SerializeField] private Image icon;
        [SerializeField] private Image star;
        [SerializeField] private Image selection;
        [SerializeField] private Image equippedMark;
        [SerializeField] private Image lockedMark;
        [SerializeField] private Text countText;
        [SerializeField] private Text levelText;

        /// <summary>
        /// Shared by every slot and loaded at most once per play session.
        /// </summary>
        private static Sprite artNormal, artSelected, artLocked;
        private static bool artLoaded;
        private Image skin, glow;
        private bool selectedNow;

        /// <summary>
        /// Runs at the start of each play session, before scenes load, so the next LoadArt loads
        /// the sprites again instead of reusing old references.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            artLoaded = false;
            artLocked = null;
            artSelected = null;
            artNormal = null;
        }

        /// <summary>
        /// artLoaded is set before loading, so if any sprite is missing every later call returns
        /// false without retrying.
        /// </summary>
        private static bool LoadArt()
        {
            if (!artLoaded)
            {
                artLoaded = true;
                artNormal = Resources.Load<Sprite>("UI/BagSlots/slot_normal");
                artSelected = Resources.Load<Sprite>("UI/BagSlots/slot_selected");
                artLocked = Resources.Load<Sprite>("UI/BagSlots/slot_locked");
            }
            return artNormal != null && artSelected != null && artLocked != null;
        }

        public ItemDefinition Definition { get; private set; }
        public bool IsLockedSlot { get; private set; }
        public event Action<InventorySlotView> Clicked;

        private void Awake()
        {
            if (button != null)
                button.onClick.AddListener(() => { if (Definition != null) Clicked?.Invoke(this); });
        }

        public void Bind(ItemDefinition def, int count, bool equipped, bool locked, bool selected)
        {
            Definition = def;
            IsLockedSlot = false;
            selectedNow = selected;

            // def is dereferenced throughout, so Bind needs a non-null definition; Clear is the
            // way to empty a slot.
            Color rc = BagTheme.Rarity(def.rarity);
            if (frame != null) frame.color = rc;
            if (background != null)
            {
                background.enabled = true;
                background.color = BagTheme.Slot;
            }

            bool medallion = false;
            // Once the skin exists, the short-circuit skips LoadArt.
            if (skin != null || LoadArt())
            {
                ApplySkin();
                // A medallion slot, where the rarity has its own frame and glow art exists, hides
                // the flat background and the star.
                medallion = glow != null && BagTheme.SlotFrame(def.rarity) != null;
                if (background != null)
                {
                    background.enabled = !medallion;
                    background.color = new Color(rc.r, rc.g, rc.b, 0.16f);
                }
            }
            if (icon != null)
            {
                icon.enabled = def.icon != null;
                icon.sprite = def.icon;
                icon.color = def.iconTint;
            }
            if (star != null)
            {
                star.enabled = !medallion;
                star.color = rc;
            }
            // An enhanced item shows "Lv.3" and never its count; otherwise the count appears only
            // above 1, e.g. 5 shows "5" and 1 shows nothing.
            bool enhanced = def.level > 0;
            if (levelText != null)
            {
                levelText.enabled = enhanced;
                if (enhanced) levelText.text = "Lv." + def.level;
            }
            if (countText != null)
            {
                countText.enabled = !enhanced && count > 1;
                if (countText.enabled) countText.text = count.ToString();
            }
            if (equippedMark != null) equippedMark.enabled = equipped;
            if (lockedMark != null) lockedMark.enabled = locked;
            if (selection != null) selection.enabled = selected;
            if (button != null) button.interactable = true;
        }

        public void Clear()
        {
            Definition = null;
            IsLockedSlot = false;
            selectedNow = false;

            if (frame != null) frame.color = BagTheme.SlotEmpty;
            if (background != null)
            {
                background.enabled = true;
                background.color = BagTheme.SlotEmpty;
            }
            if (skin != null || LoadArt())
            {
                ApplySkin();
                // With the skin in place an empty slot shows only the skin art.
                if (background != null) background.enabled = false;
            }
            if (icon != null) icon.enabled = false;
            if (star != null) star.enabled = false;
            if (levelText != null) levelText.enabled = false;
            if (countText != null) countText.enabled = false;
            if (equippedMark != null) equippedMark.enabled = false;
            if (lockedMark != null) lockedMark.enabled = false;
            if (selection != null) selection.enabled = false;
            if (button != null) button.interactable = false;
        }

        public void SetSelected(bool selected)
        {
            selectedNow = selected;
            if (selection != null) selection.enabled = selected && Definition != null;
            // Does not build the skin itself; it only refreshes one that already exists.
            if (skin != null) ApplySkin();
        }

        public void ShowLocked()
        {
            Clear();
            // Set after Clear so the following ApplySkin picks the locked art over the normal art
            // Clear just applied.
            IsLockedSlot = true;
            if (skin != null || LoadArt())
            {
                ApplySkin();
                if (background != null) background.enabled = false;
            }
        }

        // ฝัง slot ตาม rarity ทับการ์ดเดิม
        private bool EnsureSkin()
        {
            if (skin != null) return true;
            if (!LoadArt()) return false;
            Transform p = transform;

            GameObject sk = new GameObject("Skin", typeof(RectTransform));
            RectTransform skRt = (RectTransform)sk.transform;
            skRt.SetParent(p, false);
            // Index 0 draws the skin behind every existing child; the glow at index 1 sits just
            // above it.
            skRt.SetSiblingIndex(0);
            skRt.anchorMin = Vector2.zero; skRt.anchorMax = Vector2.one;
            // The skin overhangs the slot by 10 units on each side, e.g. a 100x100 slot gets a
            // 120x120 skin.
            skRt.offsetMin = new Vector2(-10, -10);
            skRt.offsetMax = new Vector2(10, 10);
            skin = sk.AddComponent<Image>();
            // Not a raycast target, so clicks still reach the button.
            skin.raycastTarget = false;
            skin.sprite = artNormal;

            Sprite glowArt = BagTheme.Art("slot_glow");
            if (glowArt != null)
            {
                GameObject g = new GameObject("Glow", typeof(RectTransform));
                RectTransform gRt = (RectTransform)g.transform;
                gRt.SetParent(p, false);
                gRt.SetSiblingIndex(1);
                gRt.anchorMin = Vector2.zero; gRt.anchorMax = Vector2.one;
                gRt.offsetMin = skRt.offsetMin;
                gRt.offsetMax = skRt.offsetMax;
                glow = g.AddComponent<Image>();
                glow.sprite = glowArt;
                glow.raycastTarget = false;
                glow.enabled = false;
            }

            if (background != null)
            {
                // The background is inset 16 units horizontally and 18 vertically to sit inside
                // the skin art.
                background.rectTransform.offsetMin = new Vector2(16, 18);
                background.rectTransform.offsetMax = new Vector2(-16, -18);
            }
            // With a skin, selection is shown through the skin or glow sprite instead of this
            // image.
            if (selection != null) selection.gameObject.SetActive(false);
            return true;
        }

        private void ApplySkin()
        {
            if (!EnsureSkin()) { return; }
            // Only filled, unlocked slots can use a rarity medallion.
            Sprite medal = (Definition != null && !IsLockedSlot) ? BagTheme.SlotFrame(Definition.rarity) : null;
            if (medal != null && glow != null)
            {
                skin.sprite = medal;
                glow.enabled = selectedNow;
            }
            else
            {
                // Locked art wins, then selected art for a filled slot, otherwise normal art.
                skin.sprite = IsLockedSlot ? artLocked
                    : (selectedNow && Definition != null ? artSelected : artNormal);
                if (glow != null) glow.enabled = false;
            }
            // Hides the rarity-coloured frame Bind set, since the skin now carries the look.
            if (frame != null) frame.color = new Color(1, 1, 1, 0);
        }
    }
}
