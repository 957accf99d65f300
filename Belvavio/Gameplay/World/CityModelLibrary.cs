using System.Collections.Generic;
using UnityEngine;

namespace Belvavio.Gameplay.World
{
    /// <summary>
    /// Which model belongs to each named slot in the Belvavio city.
    ///
    /// The single source of truth for the city's models, looked up by slot id, so
    /// adding or swapping a model never needs a code change, and there is one place to
    /// see what is still missing.
    /// Each entry notes what the model should look like, matching the concept sheet.
    /// </summary>
    [CreateAssetMenu(menuName = "Belvavio/City Model Library", fileName = "CityModels")]
    public class CityModelLibrary : ScriptableObject
    {
        [System.Serializable]
        public class Entry
        {
            public string id;
            [Tooltip("What the slot should look like (from the Belvavio concept sheet)")]
            public string note;
            public GameObject prefab;
            /// <summary>
            /// Any value above zero is used as the scale instead of fitting to the footprint.
            /// </summary>
            [Tooltip("0 = fit to the slot footprint")] public float scale;
            [Tooltip("Extra turn if the model's front is not +Z")] public float yaw;
            public float yOffset;
        }

        public List<Entry> entries = new List<Entry>();

        /// <summary>
        /// Returns the first entry whose id matches, so a duplicate id later in the list is never
        /// used. Null entries are skipped, and an unknown id gives null.
        /// </summary>
        public Entry Find(string id)
        {
            foreach (var e in entries)
                if (e != null && e.id == id) return e;
            return null;
        }
    }
}
