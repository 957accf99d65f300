using System;
using System.Collections.Generic;
using System.Linq;

namespace Belvavio.Core.Items
{
    public static class BagRules
    {
        public const int DefaultCapacity = 100;

        public static string RarityLabel(ItemRarity r)
        {
            switch (r)
            {
                case ItemRarity.Legendary: return "SSR";
                case ItemRarity.Epic: return "SR";
                case ItemRarity.Rare: return "R";
                case ItemRarity.Uncommon: return "UC";
                default: return "N";
            }
        }

        /// <summary>
        /// One star more than the rarity's underlying enum value.
        /// </summary>
        public static int Stars(ItemRarity r) => (int)r + 1;

        public static string CategoryName(ItemCategory c)
        {
            switch (c)
            {
                case ItemCategory.Equipment: return Loc.T("อาวุธและชุดเกราะ", "Weapons & armor");
                case ItemCategory.Material: return Loc.T("วัตถุดิบและคราฟต์", "Materials & crafting");
                case ItemCategory.Consumable: return Loc.T("ยาและไอเทมใช้แล้วหมด", "Potions & consumables");
                case ItemCategory.Monster: return Loc.T("มอนสเตอร์และคู่หู", "Monsters & partners");
                default: return Loc.T("ทั้งหมด", "All");
            }
        }
    }

    /// <summary>Equipped and locked sets, kept as set-like lists so unknown
    /// ids from an older save can be surfaced by the UI instead of disappearing.</summary>
    public sealed class BagState
    {
        private readonly List<string> equipped;
        private readonly List<string> locked;
        public BagState(List<string> equipped, List<string> locked)
        {
            // The caller's lists are kept by reference, so edits here change the backing save
            // data.
            this.equipped = equipped ?? new List<string>();
            this.locked = locked ?? new List<string>();
        }
        public event Action Changed;
        public IReadOnlyList<string> Equipped => equipped;
        public bool IsEquipped(string id) => equipped.Contains(id);
        public bool IsLocked(string id) => locked.Contains(id);
        public void Equip(string id, IEnumerable<string> sameSlotIds)
        {
            if (string.IsNullOrEmpty(id)) return;
            // Other ids in the same slot are removed first so only one item per slot stays
            // equipped. If id is in that set, it is re-added below.
            if (sameSlotIds != null) foreach (var sameSlotId in sameSlotIds) equipped.Remove(sameSlotId);
            if (!equipped.Contains(id)) equipped.Add(id);
            // This fires on every call with a non-empty id, even when the list ends up unchanged.
            Changed?.Invoke();
        }
        public void Unequip(string id) { if (equipped.Remove(id)) Changed?.Invoke(); }
        public void SetLocked(string id, bool value)
        {
            // When the state already matches, nothing changes and no event fires.
            if (string.IsNullOrEmpty(id) || locked.Contains(id) == value) return;
            if (value) locked.Add(id); else locked.Remove(id);
            Changed?.Invoke();
        }
    }

    // Single primary coin + premium gems. Coins are the routine in-game
    // currency; gems are the rare premium currency. Never negative.
    [System.Serializable]
    public class Purse
    {
        public int gold;
        /// <summary>Premium gems.</summary>
        public int gems;
        /// <summary>
        /// The field is NonSerialized so subscribers are not written into a save. That is why the
        /// event uses explicit accessors over the field.
        /// </summary>
        [NonSerialized] private Action<int> changed;

        public static string CurrencyName => Loc.T("เหรียญ", "coins");
        public event Action<int> Changed { add { changed += value; } remove { changed -= value; } }

        /// <summary>Clamps into [0, int.MaxValue] so a reward cannot overflow a save.</summary>
        public void Add(int amount)
        {
            if (amount <= 0) return;
            // The check runs before adding so the sum never overflows. Gold at int.MaxValue − 10
            // plus 50 is clamped to int.MaxValue.
            gold = gold > int.MaxValue - amount ? int.MaxValue : gold + amount;
            changed?.Invoke(gold);
        }

        /// <summary>Adds gems, clamped at int.MaxValue.</summary>
        public void AddGems(int amount)
        {
            if (amount <= 0) return;
            // Gem changes raise no Changed event. Only gold does.
            gems = gems > int.MaxValue - amount ? int.MaxValue : gems + amount;
        }

        /// <summary>Atomic spend: false when the purse cannot cover it. A negative price
        /// is a caller bug, not a free pass.</summary>
        public bool TryPay(int price)
        {
            // A price of 0 succeeds and still raises Changed.
            if (price < 0 || !CanAfford(price)) return false;
            gold -= price;
            changed?.Invoke(gold);
            return true;
        }

        /// <summary>Atomic gem spend: false when the gems cannot cover it or the price is negative.</summary>
        public bool TryPayGems(int price)
        {
            if (price < 0 || gems < price) return false;
            gems -= price;
            return true;
        }

        /// <summary>
        /// A zero or negative price counts as affordable here. TryPay rejects a negative price on
        /// its own.
        /// </summary>
        public bool CanAfford(int price) => price <= 0 || gold >= price;
    }
}
