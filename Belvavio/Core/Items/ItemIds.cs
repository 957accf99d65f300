/*
 * Defines the string ids for starter items with their English display names, and an Inventory that
 * keeps one ItemStack per id in a caller-supplied list. Add and TryConsume edit that list in place
 * and raise Changed with the id and its new count.
 */
namespace Belvavio.Core.Items
{
    // Starter item ids + carry stack.

    public static class ItemIds
    {
        public const string BondTonic = "bond_tonic";
        public const string IncubatorWarmth = "incubator_warmth";
        public const string HatchCatalyst = "hatch_catalyst";
        public const string NestSlot = "nest_slot";

        /// <summary>
        /// Unknown ids display as the raw id string.
        /// </summary>
        public static string DisplayName(string id)
        {
            switch (id)
            {
                case BondTonic: return "Bond Tonic";
                case IncubatorWarmth: return "Incubator Warmth";
                case HatchCatalyst: return "Hatch Catalyst";
                case NestSlot: return "Nest Slot";
                default: return id;
            }
        }
    }

    /// <summary>One carried item id and its count.</summary>
    [System.Serializable]
    public class ItemStack
    {
        public string id;
        public int count;
    }

    /// <summary>Pure inventory math over a backing list of stacks.</summary>
    public sealed class Inventory
    {
        private readonly System.Collections.Generic.List<ItemStack> stacks;
        /// <summary>
        /// The backing list is stored, not copied, so a loaded save's list is the one that gets
        /// mutated.
        /// </summary>
        public Inventory(System.Collections.Generic.List<ItemStack> backing) =>
            stacks = backing ?? new System.Collections.Generic.List<ItemStack>();
        public event System.Action<string, int> Changed;

        public System.Collections.Generic.IReadOnlyList<ItemStack> Stacks => stacks;
        /// <summary>Distinct item ids carried (the bag's slot count).</summary>
        public int UsedSlots => stacks.Count;
        public int Count(string id)
        {
            // Linear search; the first stack with the id wins.
            var s = stacks.Find(x => x.id == id);
            return s == null ? 0 : s.count;
        }
        public void Add(string id, int amount = 1)
        {
            if (string.IsNullOrEmpty(id) || amount <= 0) return;
            var s = stacks.Find(x => x.id == id);
            // A new id takes a new slot, while an existing id only grows its count, so UsedSlots
            // counts distinct ids.
            if (s == null) stacks.Add(new ItemStack { id = id, count = amount });
            else s.count += amount;
            Changed?.Invoke(id, Count(id));
        }
        public bool TryConsume(string id, int amount = 1)
        {
            var s = stacks.Find(x => x.id == id);
            // Fails without any change when the id is absent, the amount is not positive, or the
            // stack is too small.
            if (s == null || amount <= 0 || s.count < amount) return false;
            s.count -= amount;
            // A stack emptied to 0 is removed, freeing its slot, so Changed then reports a count
            // of 0.
            if (s.count == 0) stacks.Remove(s);
            Changed?.Invoke(id, Count(id));
            return true;
        }
    }
}
