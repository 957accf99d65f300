using UnityEngine;

namespace Belvavio.Gameplay.Boss
{
    /// Ground warning decal: a flat disc/cone/rect/ring outline plus a "fill" copy that scales
    /// 0→1 over the wind-up and flashes on impact. Every boss attack reads visibly BEFORE the
    /// damage.
    public sealed class Telegraph
    {
        /// <summary>
        /// One material shared by every telegraph, loaded lazily from Resources on first use.
        /// Per-decal colour goes through a property block, so this asset is never duplicated or
        /// modified.
        /// </summary>
        static Material shared;
        static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        /// <summary>
        /// A single scratch block reused by every SetColor call. It is refilled from the renderer
        /// each time, so nothing carries over between renderers.
        /// </summary>
        static MaterialPropertyBlock block;
        Color flashColor = new Color(1f, 0.9f, 0.7f, 0.85f);

        readonly GameObject outline;
        readonly GameObject fill;

        static Material Mat
        {
            get
            {
                if (shared == null) shared = Resources.Load<Material>("Boss/Telegraph");
                return shared;
            }
        }

        /// Disc mesh on Y=0, radius params. Cone/rect share the same builder with a different polygon.
        public static Mesh DiscMesh(float radius, int segments = 40)
        {
            // Vertex 0 is the centre. The loop adds segments+1 rim points, and the last one
            // repeats the first at 2π so the fan closes. With 40 segments that gives 42 vertices
            // and 40 triangles.
            var v = new System.Collections.Generic.List<Vector3> { Vector3.zero };
            var t = new System.Collections.Generic.List<int>();
            for (int i = 0; i <= segments; i++)
            {
                float a = i * Mathf.PI * 2f / segments;
                v.Add(new Vector3(Mathf.Sin(a) * radius, 0f, Mathf.Cos(a) * radius));
                if (i > 0) { t.Add(0); t.Add(i + 1); t.Add(i); }
            }
            return Build(v, t);
        }

        /// Cone in +Z: apex at origin, arc `angleDeg`, length `radius`.
        public static Mesh ConeMesh(float radius, float angleDeg, int segments = 32)
        {
            var v = new System.Collections.Generic.List<Vector3> { Vector3.zero };
            var t = new System.Collections.Generic.List<int>();
            // Half the arc in radians, so the fan spans −half..+half around +Z. For example, 90°
            // gives ±45°.
            float half = angleDeg * 0.5f * Mathf.Deg2Rad;
            for (int i = 0; i <= segments; i++)
            {
                float a = Mathf.Lerp(-half, half, (float)i / segments);
                v.Add(new Vector3(Mathf.Sin(a) * radius, 0f, Mathf.Cos(a) * radius));
                if (i > 0) { t.Add(0); t.Add(i + 1); t.Add(i); }
            }
            return Build(v, t);
        }

        /// Rect along +Z from origin: width × length (line skill / charge).
        public static Mesh RectMesh(float width, float length)
        {
            var v = new System.Collections.Generic.List<Vector3>
            {
                new Vector3(-width / 2f, 0f, 0f), new Vector3(width / 2f, 0f, 0f),
                new Vector3(width / 2f, 0f, length), new Vector3(-width / 2f, 0f, length)
            };
            var t = new System.Collections.Generic.List<int> { 0, 2, 1, 0, 3, 2 };
            return Build(v, t);
        }

        /// <param name="inner">Inner radius — the safe hole in the middle.</param>
        public static Mesh RingMesh(float inner, float outer, int segments = 48)
        {
            // Vertices alternate inner/outer at each angle (2i inner, 2i+1 outer). The final pair
            // repeats the first, so the band closes.
            var v = new System.Collections.Generic.List<Vector3>();
            var t = new System.Collections.Generic.List<int>();
            for (int i = 0; i <= segments; i++)
            {
                float a = i * Mathf.PI * 2f / segments;
                v.Add(new Vector3(Mathf.Sin(a) * inner, 0f, Mathf.Cos(a) * inner));
                v.Add(new Vector3(Mathf.Sin(a) * outer, 0f, Mathf.Cos(a) * outer));
                if (i > 0)
                {
                    // Each step joins the previous pair (k-2, k-1) to this pair (k, k+1) with two
                    // triangles.
                    int k = i * 2;
                    t.Add(k - 2); t.Add(k - 1); t.Add(k);
                    t.Add(k - 1); t.Add(k + 1); t.Add(k);
                }
            }
            return Build(v, t);
        }

        static Mesh Build(System.Collections.Generic.List<Vector3> v, System.Collections.Generic.List<int> t)
        {
            var m = new Mesh();
            m.SetVertices(v);
            m.SetTriangles(t, 0);
            m.RecalculateBounds();
            return m;
        }

        public static GameObject Flat(string name, Mesh mesh, Color color, Vector3 pos) => Flat(name, mesh, color, pos, Quaternion.identity);

        /// Flat, per-instance-color decal on the ground (rot = rotation about Y, or +Z for walls).
        public static GameObject Flat(string name, Mesh mesh, Color color, Vector3 pos, Quaternion rot)
        {
            var go = new GameObject(name);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = Mat;
            // The decal neither casts shadows nor is darkened by them.
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            SetColor(r, color);
            go.transform.SetPositionAndRotation(pos, rot);
            return go;
        }

        /// Public renderer tint via a property block — other decals recolour in place.
        public static void SetColor(Renderer r, Color c)
        {
            if (block == null) block = new MaterialPropertyBlock();
            // Reading the renderer's block first keeps any other properties already set on it;
            // only _BaseColor is replaced.
            r.GetPropertyBlock(block);
            block.SetColor(BaseColorId, c);
            r.SetPropertyBlock(block);
        }

        // ---- presets -------------------------------------------------------

        static Telegraph Make(Mesh mesh, Vector3 pos, Quaternion rot, Color? outlineColor = null, Color? fillColor = null, Color? flash = null)
        {
            // The outline is lifted 6 cm off the ground and the fill another 1 cm, so the outline
            // draws over the floor and the fill draws over the outline.
            Vector3 p = pos + Vector3.up * 0.06f;
            // Faint red ground outline + a stronger inner wash that fills over the wind-up.
            var outline = Flat("Telegraph", mesh, outlineColor ?? new Color(1f, 0.2f, 0.12f, 0.22f), p, rot);
            var fill = Flat("TelegraphFill", mesh, fillColor ?? new Color(1f, 0.25f, 0.12f, 0.55f), p + Vector3.up * 0.01f, rot);
            // The fill starts invisible (zero X/Z scale). Scaling is about the mesh origin, so a
            // disc or ring grows from its centre, and a cone or rect grows from its apex or start
            // edge.
            fill.transform.localScale = new Vector3(0f, 1f, 0f);
            var t = new Telegraph(outline, fill);
            // Without an explicit flash colour, the default pale flashColor is kept.
            if (flash.HasValue) t.flashColor = flash.Value;
            return t;
        }

        /// Ground disc: outline warning + filling area.
        public static Telegraph Disc(Vector3 center, float radius)
            => Make(DiscMesh(radius), center, Quaternion.identity);

        /// Explicit palette for the area. Outline = warning edge, fill = fills then flashes on land.
        public static Telegraph Disc(Vector3 center, float radius, Color outline, Color fill, Color flash)
            => Make(DiscMesh(radius), center, Quaternion.identity, outline, fill, flash);

        /// Forward cone lying flat on the ground (XZ plane).
        public static Telegraph Cone(Vector3 apex, Vector3 forward, float radius, float angle)
        {
            Vector3 f = Flat(forward);
            return Make(ConeMesh(radius, angle), apex, Quaternion.LookRotation(f, Vector3.up));
        }

        /// Forward rectangle (line skill / charge) with an explicit palette.
        public static Telegraph Rect(Vector3 start, Vector3 forward, float width, float length, Color outline, Color fill, Color flash)
        {
            Vector3 f = Flat(forward);
            return Make(RectMesh(width, length), start, Quaternion.LookRotation(f, Vector3.up), outline, fill, flash);
        }

        /// Forward rectangle (line skill / charge).
        public static Telegraph Rect(Vector3 start, Vector3 forward, float width, float length)
        {
            Vector3 f = Flat(forward);
            return Make(RectMesh(width, length), start, Quaternion.LookRotation(f, Vector3.up));
        }

        /// <summary>
        /// Drops Y and normalises. A direction shorter than 0.01 m falls back to +Z, so
        /// LookRotation never gets a zero vector.
        /// </summary>
        static Vector3 Flat(Vector3 v) { v.y = 0f; return v.sqrMagnitude < 0.0001f ? Vector3.forward : v.normalized; }

        Telegraph(GameObject outline, GameObject fill) { this.outline = outline; this.fill = fill; }

        /// 0..1: fill zoom (0 = start of wind-up, 1 = impact).
        public void SetFill(float t)
        {
            if (fill == null) return;
            t = Mathf.Clamp01(t);
            // Y stays 1, so only the ground footprint grows.
            fill.transform.localScale = new Vector3(t, 1f, t);
        }

        /// Follow a moving boss: `center` = grounded floor center.
        public void SetPosition(Vector3 center)
        {
            if (outline == null) return;
            // Uses the same offsets as Make, so the fill stays 1 cm above the outline after a
            // move.
            Vector3 p = center + Vector3.up * 0.06f;
            outline.transform.position = p;
            fill.transform.position = p + Vector3.up * 0.01f;
        }

        /// Re-face (ring spin / dash commit).
        public void SetRotation(Quaternion rot)
        {
            if (outline == null) return;
            outline.transform.rotation = rot;
            fill.transform.rotation = rot;
        }

        /// Impact flash — pale, never pure white.
        public void Flash()
        {
            if (fill == null) return;
            // Full scale is set first, so the flash covers the whole area even if SetFill never
            // reached 1.
            fill.transform.localScale = Vector3.one;
            SetColor(fill.GetComponent<Renderer>(), flashColor);
        }

        public void Destroy()
        {
            // Unity's == reports destroyed objects as null, so once destruction has taken effect
            // these calls skip them.
            if (outline != null) Object.Destroy(outline);
            if (fill != null) Object.Destroy(fill);
        }
    }
}
