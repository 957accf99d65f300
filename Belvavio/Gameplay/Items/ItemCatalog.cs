/*
 * Holds the serialized item array and answers id lookups through a dictionary built on first use.
 * Get builds the map lazily. SetItems and inspector validation drop it, so the next lookup
 * rebuilds it from the current array.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Belvavio.Gameplay.Items
{
    /// <summary>
    /// The item database. One asset the whole Bag screen reads through, so the Tamer never sees
    /// the same item described two different ways (bag vs gear).
    /// </summary>
    [CreateAssetMenu(menuName = "Belvavio/Item Catalog", fileName = "ItemCatalog")]
    public class ItemCatalog : ScriptableObject
    {
        [SerializeField]
        private ItemDefinition[] items = new ItemDefinition[0];

        private Dictionary<string, ItemDefinition> lookup;

        public IReadOnlyList<ItemDefinition> Items
        {
            get { return items; }
        }

        public ItemDefinition Get(string itemId)
        {
            // Null or empty ids return null without building the map.
            if (string.IsNullOrEmpty(itemId))
            {
                return null;
            }

            if (lookup == null)
            {
                BuildLookup();
            }

            ItemDefinition found;
            lookup.TryGetValue(itemId, out found);
            return found;
        }

        public IEnumerable<string> IdsInSlot(string slot)
        {
            for (int i = 0; i < items.Length; i++)
            {
                ItemDefinition it = items[i];
                if (it != null && it.IsEquipment && string.Equals(it.equipSlot, slot, StringComparison.OrdinalIgnoreCase))
                {
                    // Yields lazily and matches slots without regard to case. Only items with a
                    // non-empty slot qualify.
                    yield return it.Id;
                }
            }
        }

        public void SetItems(ItemDefinition[] value)
        {
            // A null array becomes empty, so later loops never see null.
            items = value ?? new ItemDefinition[0];
            lookup = null;
        }

        private void BuildLookup()
        {
            lookup = new Dictionary<string, ItemDefinition>(items.Length);
            for (int i = 0; i < items.Length; i++)
            {
                if (items[i] != null)
                {
                    // Keys come from Id, which falls back to the asset name. When two items share
                    // an id, the later one wins.
                    lookup[items[i].Id] = items[i];
                }
            }
        }

        private void OnValidate()
        {
            lookup = null;
        }
    }
}
