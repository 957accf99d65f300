using System;
using UnityEngine;
using Belvavio.Core.Items;

namespace Belvavio.Gameplay.Items
{
    /// <summary>
    /// One inventory item — what it IS, what it LOOKS like, and where it is worn.
    ///
    /// The definition lives here, so Unity owns the roster: the stat lines are an editable array
    /// instead of one free-text string crammed into a single field (structured data beats a
    /// sentence someone has to split by hand).
    /// </summary>
    [CreateAssetMenu(menuName = "Belvavio/Item", fileName = "Item_")]
    public class ItemDefinition : ScriptableObject
    {
        [Header("Identity")]
        [Tooltip("Save id. Leave empty to use the asset name.")]
        public string id;
        public string displayName;
        [Tooltip("English name; empty = use the Thai one")]
        public string displayNameEn;
        [TextArea(2, 4)]
        public string description;
        [TextArea(2, 4)]
        public string descriptionEn;
        public ItemCategory category = ItemCategory.Material;
        public ItemRarity rarity;
        [Tooltip("Shown as \"ประเภท : ...\" on the detail card, e.g. อาวุธ (ดาบ)")]
        public string typeLabel;
        public string typeLabelEn;

        [Header("Look")]
        public Sprite icon;
        public Color iconTint = Color.white;

        [Header("Equipment")]
        [Tooltip("weapon / armor / helmet / accessory. Empty = cannot be worn. Wearing replaces the item in the same slot.")]
        public string equipSlot;
        [Tooltip("0 = no level shown")]
        public int level;
        [Tooltip("Tamer level needed to wear it (0 = anyone). Worn below it, the piece gives nothing until the Tamer catches up.")]
        public int requiredLevel;
        public int maxLevel;
        public string mainStatLabel;
        public string mainStatLabelEn;
        public string mainStatValue;
        /// <summary>
        /// bonuses defaults to an empty array, but Sum still checks for null entries.
        /// </summary>
        public StatLine[] bonuses = new StatLine[0];
        public bool upgradable;

        [Header("Economy")]
        [Tooltip("Coins per piece when sold; 0 = cannot be sold")]
        public int sellPrice;

        [Header("Testing")]
        [Tooltip("How many the \"Grant sample items\" tool puts in the bag")]
        public int sampleCount = 1;

        public string Id
        {
            // With id empty, renaming the asset changes the id that the bag and save use.
            get { return string.IsNullOrEmpty(id) ? name : id; }
        }

        public string Name
        {
            get { return Loc.T(displayName, displayNameEn); }
        }

        public string Description
        {
            get { return Loc.T(description, descriptionEn); }
        }

        public string TypeLabel
        {
            get { return Loc.T(typeLabel, typeLabelEn); }
        }

        public string MainStatLabel
        {
            // The English label is the authored one if present. Otherwise the Thai label goes
            // through StatNames.
            get { return Loc.T(mainStatLabel, string.IsNullOrEmpty(mainStatLabelEn) ? StatNames.English(mainStatLabel) : mainStatLabelEn); }
        }

        public bool IsEquipment
        {
            // Any non-empty slot string makes the item wearable. The string is not checked against
            // a list here.
            get { return !string.IsNullOrEmpty(equipSlot); }
        }

        public int MaxLevel
        {
            // When maxLevel is 0 or less, MaxLevel falls back to level.
            get { return maxLevel > 0 ? maxLevel : level; }
        }

        /// <summary>Below its required Tamer level a piece sits in the bag doing nothing.</summary>
        public bool LevelOk(int tamerLevel)
        {
            // A requiredLevel of 0 or less means no requirement. With requiredLevel 10, Tamer
            // level 10 passes and 9 fails.
            return requiredLevel <= 0 || tamerLevel >= requiredLevel;
        }
    }

    /// <summary>
    /// The English name of a stat as the GAME prints it. Authored entries keep Thai labels;
    /// player-facing values are translated through this single table.
    /// </summary>
    public static class StatNames
    {
        /// <summary>
        /// Keys must be stored without surrounding spaces. Input is trimmed before lookup, and
        /// lookup is otherwise exact.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, string> En =
            new System.Collections.Generic.Dictionary<string, string>
            {
                { "พลังโจมตี", "Attack" },
                { "พลังป้องกัน", "Defense" },
                { "HP สูงสุด", "Max HP" },
                { "SP สูงสุด", "Max SP" },
                { "ฟื้นฟู SP", "SP regen" },
                { "ฟื้นฟู HP", "HP regen" },
                { "คริติคอล", "Critical" },
                { "ความเร็วโจมตี", "Attack speed" },
                { "ความเร็วเคลื่อนที่", "Move speed" },
                { "หลบหลีก", "Evasion" },
                { "ต้านทาน", "Resistance" },
                { "ต้านเวทย์", "Magic resist" },
                { "โชค", "Luck" }
            };

        /// <summary>The English name for a Thai stat label; falls back to what was given so an
        /// unknown or already-English label always shows.</summary>
        public static string English(string thai)
        {
            string english;
            // Null comes back as null. A label missing from the table comes back untrimmed.
            return thai != null && En.TryGetValue(thai.Trim(), out english) ? english : thai;
        }
    }

    /// <summary>A base stat line on an equipment piece — label plus its value as authored.</summary>
    [Serializable]
    public class StatLine
    {
        public string label;
        [Tooltip("English label; empty = use the Thai one")]
        public string labelEn;
        public string value;
        public Sprite icon;

        public string Label
        {
            get { return Loc.T(label, string.IsNullOrEmpty(labelEn) ? StatNames.English(label) : labelEn); }
        }
    }
}
