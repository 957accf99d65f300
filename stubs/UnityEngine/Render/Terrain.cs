// Stand-in for UnityEngine's Terrain and TerrainData (Unity is not available here): plain state, flat unless heights are set.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class TerrainData : Object
    {
        float[,] heights = new float[0, 0];

        public TerrainData() { name = ""; }

        public Vector3 size { get; set; } = new Vector3(1000f, 600f, 1000f);
        public int heightmapResolution => heights.GetLength(0);
        public float[,] GetHeights(int xBase, int yBase, int width, int height)
        {
            var r = new float[height, width];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++) r[y, x] = heights[yBase + y, xBase + x];
            return r;
        }
        public void SetHeights(int xBase, int yBase, float[,] values)
        {
            int need = Math.Max(yBase + values.GetLength(0), xBase + values.GetLength(1));
            if (heights.GetLength(0) < need)
            {
                var grown = new float[need, need];
                for (int y = 0; y < heights.GetLength(0); y++)
                    for (int x = 0; x < heights.GetLength(1); x++) grown[y, x] = heights[y, x];
                heights = grown;
            }
            for (int y = 0; y < values.GetLength(0); y++)
                for (int x = 0; x < values.GetLength(1); x++) heights[yBase + y, xBase + x] = values[y, x];
        }

        // Height (0..1 of size.y) at normalised coordinates, bilinear between samples.
        public float GetInterpolatedHeight(float x, float y)
        {
            int n = heights.GetLength(0);
            if (n == 0) return 0f;
            float fx = Mathf.Clamp01(x) * (n - 1), fy = Mathf.Clamp01(y) * (n - 1);
            int x0 = (int)fx, y0 = (int)fy, x1 = Math.Min(x0 + 1, n - 1), y1 = Math.Min(y0 + 1, n - 1);
            float tx = fx - x0, ty = fy - y0;
            float h = Mathf.Lerp(Mathf.Lerp(heights[y0, x0], heights[y0, x1], tx), Mathf.Lerp(heights[y1, x0], heights[y1, x1], tx), ty);
            return h * size.y;
        }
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
        public static Terrain[] activeTerrains => active.FindAll(t => t != null && t.isActiveAndEnabled).ToArray();

        void OnEnable() { if (!active.Contains(this)) active.Add(this); }
        void OnDisable() => active.Remove(this);

        // Height above the terrain's own position at a world point.
        public float SampleHeight(Vector3 worldPosition)
        {
            if (terrainData == null) return 0f;
            var p = transform.position;
            var s = terrainData.size;
            float u = s.x != 0f ? (worldPosition.x - p.x) / s.x : 0f;
            float v = s.z != 0f ? (worldPosition.z - p.z) / s.z : 0f;
            return terrainData.GetInterpolatedHeight(u, v);
        }
    }
}
