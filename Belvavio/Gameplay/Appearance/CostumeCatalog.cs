/*
 * Holds the list of costume assets and resolves ids to them. Find matches an id exactly. Default
 * tries defaultId, then falls back to the first list entry. DefaultFor tries the male default
 * before that chain. The static Fits checks a costume's gender tag against a Tamer's gender
 * without using the catalog at all.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Belvavio.Gameplay.Appearance
{
    [CreateAssetMenu(menuName = "Belvavio/Costume Catalog", fileName = "CostumeCatalog")]
    public class CostumeCatalog : ScriptableObject
    {
        [Tooltip("Costume a female Tamer starts with")]
        public string defaultId = "adventure_vest";
        [Tooltip("Costume a male Tamer starts with")]
        public string defaultMaleId = "male_adventure";
        public List<CostumeDef> costumes = new List<CostumeDef>();

        public CostumeDef Find(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                return null;
            }
            // Null list slots are skipped. When two entries share an id, the earlier one wins,
            // since List.Find returns the first match.
            return costumes.Find((CostumeDef c) => c != null && c.id == id);
        }

        public CostumeDef DefaultFor(string gender)
        {
            // Only the exact string "male" takes this branch. Any other value, including null,
            // goes straight to Default, and so does a male default id that matches nothing.
            if (gender == "male")
            {
                var m = Find(defaultMaleId);
                if (m != null)
                {
                    return m;
                }
            }
            return Default;
        }

        public static bool Fits(CostumeDef def, string gender)
        {
            if (def == null)
            {
                return false;
            }
            if (string.IsNullOrEmpty(def.gender) || def.gender == "any")
            {
                return true;
            }
            // Any gender other than "male" counts as female here. A "male" costume fits only
            // "male", a "female" one fits every other value, and an unrecognised tag fits no one.
            return def.gender == (gender == "male" ? "male" : "female");
        }

        public CostumeDef Default
        {
            get
            {
                var def = Find(defaultId);
                if (def == null)
                {
                    // Returns null only when defaultId matches nothing and the list is empty. A
                    // null first slot is returned as it is.
                    if (costumes.Count <= 0)
                    {
                        return null;
                    }
                    def = costumes[0];
                }
                return def;
            }
        }
    }
}
