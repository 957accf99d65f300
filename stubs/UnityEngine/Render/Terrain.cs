// Stand-in for UnityEngine's Terrain and TerrainData (Unity is not available here): plain state, the terrain is flat.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class TerrainData : Object
    {
        public TerrainData() { name = ""; }

        public Vector3 size { get; set; } = new Vector3(1000f, 600f, 1000f);
    }

    public sealed class Terrain : Behaviour
    {
        static readonly List<Terrain> active = new List<Terrain>();

        public TerrainData terrainData { get; set; }
        public static Terrain activeTerrain
        {
            get
            {
                foreach (var t in active) if (t != null && t.isActiveAndEnabled) return t;
                return null;
            }
        }

        void OnEnable() { if (!active.Contains(this)) active.Add(this); }
        void OnDisable() => active.Remove(this);

        // Height above the terrain's own position at a world point: the terrain is flat.
        public float SampleHeight(Vector3 worldPosition) => 0f;
    }
}
