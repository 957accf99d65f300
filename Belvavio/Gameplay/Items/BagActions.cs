/*
 * Checks and applies the Bag screen's actions on one item against the current SaveSession. An id
 * that begins with the egg prefix is treated as a hatchery egg instead of an inventory stack. Each
 * action first re-runs its matching Can… check, so a press on a stale screen does nothing. Equip,
 * lock and sell then write the save through Persist, while use is left to ItemUseService. Session
 * stays null until both the instance and its Data exist, and the readers of Session then report
 * nothing owned, equipped or locked, with TamerLevel falling back to 1.
 */
using Belvavio.Gameplay.Account;
using Belvavio.Gameplay.Party;
using Belvavio.Gameplay.Save;

namespace Belvavio.Gameplay.Items
{
    /// <summary>
    /// What the Bag screen's buttons do to the save: equip, lock, use and sell one item.
    /// Eggs listed in the bag ("egg:" + member id) are owned while the hatchery holds them
    /// and are used by warming them.
    /// </summary>
    public static class BagActions
    {
        private const string EggPrefix = "egg:";

        private static SaveSession Session
        {
            get { return SaveSession.Instance != null && SaveSession.Instance.Data != null ? SaveSession.Instance : null; }
        }

        public static int TamerLevel
        {
            get { return Session != null ? Session.Data.tamer.level : 1; }
        }

        private static string EggMember(ItemDefinition def)
        {
            // An id of "egg:17" gives the member "17"; any other id gives null, which callers read
            // as an ordinary item.
            return def != null && def.Id.StartsWith(EggPrefix) ? def.Id.Substring(EggPrefix.Length) : null;
        }

        public static int Owned(ItemDefinition def)
        {
            if (def == null || Session == null) return 0;
            string member = EggMember(def);
            if (member == null) return Session.Inventory.Count(def.Id);
            var hatchery = HatcheryController.Instance;
            // An egg counts as one owned while the hatchery still lists its member. With no
            // HatcheryController present it counts as zero.
            return hatchery != null && hatchery.Hatchery.Find(member) != null ? 1 : 0;
        }

        public static bool IsEquipped(ItemDefinition def)
        {
            return def != null && Session != null && Session.Bag.IsEquipped(def.Id);
        }

        public static bool IsLocked(ItemDefinition def)
        {
            return def != null && Session != null && Session.Bag.IsLocked(def.Id);
        }

        public static bool MeetsLevel(ItemDefinition def)
        {
            return def != null && def.LevelOk(TamerLevel);
        }

        public static string LevelShort(ItemDefinition def)
        {
            return Loc.T("ต้อง Lv " + def.requiredLevel, "Needs Lv " + def.requiredLevel);
        }

        public static bool CanEquip(ItemDefinition def)
        {
            // A worn piece passes whatever the tamer's level is, so it can always be taken off
            // even after the level check would fail.
            return def != null && def.IsEquipment && Owned(def) > 0 && (IsEquipped(def) || MeetsLevel(def));
        }

        /// <summary>Wears the piece, taking off whatever sits in its slot, or takes it off.</summary>
        public static void ToggleEquip(ItemDefinition def, ItemCatalog catalog)
        {
            if (!CanEquip(def)) return;
            if (IsEquipped(def)) Session.Bag.Unequip(def.Id);
            else Session.Bag.Equip(def.Id, catalog != null ? catalog.IdsInSlot(def.equipSlot) : null);
            Session.Persist();
        }

        /// <summary>A locked item cannot be sold.</summary>
        public static void ToggleLock(ItemDefinition def)
        {
            // Eggs cannot be locked, which matches CanSell refusing them anyway.
            if (def == null || Session == null || EggMember(def) != null) return;
            Session.Bag.SetLocked(def.Id, !IsLocked(def));
            Session.Persist();
        }

        public static bool CanUse(ItemDefinition def)
        {
            var service = ItemUseService.Instance;
            if (def == null || service == null) return false;
            string member = EggMember(def);
            return member != null ? service.CanWarmEgg(member) : service.CanUse(def.Id);
        }

        public static void Use(ItemDefinition def)
        {
            if (!CanUse(def)) return;
            string member = EggMember(def);
            if (member != null) ItemUseService.Instance.UseWarmthOnEgg(member);
            else ItemUseService.Instance.Use(def.Id);
        }

        public static bool CanSell(ItemDefinition def)
        {
            return def != null && def.sellPrice > 0 && EggMember(def) == null && Owned(def) > 0
                && !IsLocked(def) && !IsEquipped(def);
        }

        /// <summary>Sells one piece for its price in coins.</summary>
        public static void Sell(ItemDefinition def)
        {
            // The piece is consumed before coins are added, so a failed consume pays nothing and
            // saves nothing.
            if (!CanSell(def) || !Session.Inventory.TryConsume(def.Id, 1)) return;
            Session.Data.purse.Add(def.sellPrice);
            // Reports the sale by item id before the save is written.
            ServerSync.Simple("sell", "id", def.Id);
            Session.Persist();
        }
    }
}
