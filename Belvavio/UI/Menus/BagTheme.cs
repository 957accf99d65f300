/*
 * Holds the bag menu's fixed colour palette and a lazy cache of bag sprites. The colours are built
 * once when the class loads, most through HudTheme.Hex with an optional alpha. Sprite lookups all
 * go through Art, which loads each name from Resources on first request and keeps the result in a
 * shared dictionary. That dictionary is emptied at subsystem registration, so a new play session
 * starts with no cached sprites. SlotFrame and RarityPill build their sprite names from the
 * lowercased rarity.
 */
using UnityEngine;
using UnityEngine.UI;
using Belvavio.Core.Items;
using Belvavio.UI.HUD;

namespace Belvavio.UI.Menus
{
    /// <summary>Bag panel visual language: palette colours for the frame, slots, text and
    /// action buttons, plus bag art sprites (slot frames, rarity pills) loaded from
    /// Resources/UI/Bag.</summary>
    public static class BagTheme
    {
        /// <summary>
        /// Scrim is the one colour given as raw RGBA floats instead of a hex value.
        /// </summary>
        public static readonly Color Scrim = new Color(0.02f, 0.05f, 0.035f, 0.94f);
        public static readonly Color Panel = HudTheme.Hex(0xE9D6AE, 0.98f);
        public static readonly Color PanelInner = HudTheme.Hex(0x3B2414, 0.08f);
        public static readonly Color Slot = HudTheme.Hex(0x3A2416);
        public static readonly Color SlotEmpty = HudTheme.Hex(0x2E1D12, 0.85f);
        public static readonly Color Text = HudTheme.Hex(0x3B2414);
        public static readonly Color TextDim = HudTheme.Hex(0x7A5A3A);
        public static readonly Color Cream = HudTheme.Hex(0xFFF0D0);
        public static readonly Color CreamDim = HudTheme.Hex(0xD9C29A);
        public static readonly Color Outline = HudTheme.Hex(0x24140A, 0.9f);
        public static readonly Color TabIdle = HudTheme.Hex(0x5A3A22);
        public static readonly Color TabActive = HudTheme.Hex(0xE9D6AE);
        public static readonly Color Accent = HudTheme.Hex(0xC98A1B);
        public static readonly Color Positive = HudTheme.Hex(0x2F7A2A);
        public static readonly Color StarOn = HudTheme.Hex(0xE8A21A);
        public static readonly Color StarOff = HudTheme.Hex(0x6B5238, 0.35f);
        public static readonly Color LockOn = HudTheme.Hex(0xFFC94A);
        public static readonly Color LockOff = HudTheme.Hex(0xD9C29A, 0.55f);
        public static readonly Color StatIcon = HudTheme.Hex(0x6B4526);
        public static readonly Color BtnGold = HudTheme.Hex(0xE8B13A);                        // primary CTA is gold
        public static readonly Color BtnBlue = HudTheme.Hex(0x2F7BE8);
        public static readonly Color BtnGray = HudTheme.Hex(0x5A3A22);
        public static readonly Color BtnOff = HudTheme.Hex(0x26304A, 0.8f);                   // disabled

        /// <summary>Rarity colour for item name text.</summary>
        public static Color Rarity(ItemRarity r) => r switch
        {
            ItemRarity.Legendary => HudTheme.Hex(0xFFC94A),
            ItemRarity.Epic => HudTheme.Hex(0xB36BFF),
            ItemRarity.Rare => HudTheme.Hex(0x4FA3FF),
            ItemRarity.Uncommon => HudTheme.Hex(0x5FCB6B),
            _ => HudTheme.Hex(0xA9B4C2),
        };

        // ---- Bag art ------------------------------------------------

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => art.Clear();

        /// <summary>Bag art sprite by name (loaded from Resources/UI/Bag, cached); null when
        /// the sprite isn't present.</summary>
        public static Sprite Art(string name)
        {
            // A null name throws from the dictionary lookup. Misses are cached as well: an absent
            // sprite is stored as null, so later calls return null without calling Resources.Load
            // again.
            if (!art.TryGetValue(name, out var s))
            {
                // The path is relative to a Resources folder, so the name "slot_epic" loads
                // UI/Bag/slot_epic.
                s = Resources.Load<Sprite>("UI/Bag/" + name);
                art[name] = s;
            }
            return s;
        }

        /// <summary>
        /// ItemRarity.Legendary becomes "legendary", so SlotFrame asks for "slot_legendary". The
        /// invariant lowercasing keeps the names the same whatever the player's locale is.
        /// </summary>
        static string Key(ItemRarity r) => r.ToString().ToLowerInvariant();

        /// <summary>Slot frame art for a rarity (UI/Bag/slot_&lt;rarity&gt;).</summary>
        public static Sprite SlotFrame(ItemRarity r) => Art("slot_" + Key(r));

        /// <summary>Bag rarity pill art (UI/Bag/bag_pill_&lt;rarity&gt;).</summary>
        public static Sprite RarityPill(ItemRarity r) => Art("bag_pill_" + Key(r));

        /// <summary>
        /// Keys are full sprite names including their prefix, so a rarity's slot frame and its pill
        /// are separate entries. ResetStatics clears the dictionary, which stops sprites from an
        /// earlier session being reused when domain reload is disabled.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<string, Sprite> art = new System.Collections.Generic.Dictionary<string, Sprite>();
    }
}
