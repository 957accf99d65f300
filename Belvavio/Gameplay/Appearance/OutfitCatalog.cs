using System.Collections.Generic;
using UnityEngine;

namespace Belvavio.Gameplay.Appearance
{
    /// <summary>
    /// Equipment items that also have a body on the doll: itemId -> skinned clothing
    /// FBX exported on the character's skeleton so OutfitAttacher can fit it. Items
    /// without an entry simply have no body model.
    /// </summary>
    public class OutfitCatalog : ScriptableObject
    {
        /// <summary>
        /// The first entry for the item with a piece whose gender is "any" or matches
        /// the given one; null when there is none.
        /// </summary>
        public OutfitCatalog.Entry Find(string itemId, string gender)
        {
            foreach (var entry in entries)
            {
                // Entries without a piece are skipped, so a later entry for the same item can
                // still be returned. List order decides priority.
                if (entry == null || entry.itemId != itemId || entry.piece == null)
                {
                    continue;
                }
                // Exact, case-sensitive comparison. Unlike CostumeCatalog.Fits, an empty gender
                // here does not count as "any".
                if (entry.gender == "any" || entry.gender == gender)
                {
                    return entry;
                }
            }
            return null;
        }

        static OutfitCatalog cached;
        /// <summary>
        /// Loaded once from Resources path "OutfitCatalog" and cached. A failed load stays null, so
        /// it is retried on every access.
        /// </summary>
        public static OutfitCatalog Instance =>
            cached ? cached : (cached = Resources.Load<OutfitCatalog>("OutfitCatalog"));

        [System.Serializable]
        public class Entry
        {
            [Tooltip("ItemDefinition id of the equipment item")]
            public string itemId;
            [Tooltip("FBX exported on the character's skeleton (skinned mesh)")]
            public GameObject piece;
            public Material material;
            [Tooltip("female / male / any")]
            public string gender = "any";
        }

        public List<OutfitCatalog.Entry> entries = new List<OutfitCatalog.Entry>();
    }
}
