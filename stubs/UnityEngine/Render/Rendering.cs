// Stand-in for UnityEngine's Renderer, Mesh, Material and Shader (Unity is not available here): plain state, nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum MaterialGlobalIlluminationFlags { None = 0, EmissiveIsBlack = 4 }

    public class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();

        internal Shader() { }

        public static int PropertyToID(string name)
        {
            lock (ids)
            {
                if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1;
                return id;
            }
        }

        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            // Any non-empty name yields a shader, created once and cached per name, whereas Unity
            // returns null for a shader it cannot find.
            if (!found.TryGetValue(name, out var s) || s == null) found[name] = s = new Shader { name = name };
            return s;
        }

        // The main colour and texture a shader of the render pipeline names as such.
        internal bool IsPipelineShader => name != null && name.StartsWith("Universal Render Pipeline/");
        internal string MainColorName => IsPipelineShader || name == null ? "_BaseColor" : "_Color";
        internal string MainTextureName => IsPipelineShader || name == null ? "_BaseMap" : "_MainTex";
    }

    public class Material : Object
    {
        Shader shaderValue;
        internal Dictionary<int, Color> colors = new Dictionary<int, Color>();
        internal Dictionary<int, float> floats = new Dictionary<int, float>();
        internal Dictionary<int, Vector4> vectors = new Dictionary<int, Vector4>();

        // A placeholder material (an asset the project does not ship) is a plain pipeline Lit material.
        internal Material() : this(Shader.Find("Universal Render Pipeline/Lit")) { }
        public Material(Shader shader)
        {
            shaderValue = shader;
            name = "";
            if (shader != null && shader.IsPipelineShader)
            {
                colors[Shader.PropertyToID("_BaseColor")] = Color.white;
                colors[Shader.PropertyToID("_EmissionColor")] = Color.black;
                vectors[Shader.PropertyToID("_BaseMap_ST")] = new Vector4(1f, 1f, 0f, 0f);
            }
        }
        public Material(Material source)
        {
            name = source.name;
            shaderValue = source.shaderValue;
            colors = new Dictionary<int, Color>(source.colors);
            floats = new Dictionary<int, float>(source.floats);
            vectors = new Dictionary<int, Vector4>(source.vectors);
            globalIlluminationFlags = source.globalIlluminationFlags;
            renderQueue = source.renderQueue;
        }

        public Shader shader { get => shaderValue; set => shaderValue = value; }
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; } = MaterialGlobalIlluminationFlags.EmissiveIsBlack;
        public int renderQueue { get; set; } = -1;

        string MainColor => shaderValue != null ? shaderValue.MainColorName : "_BaseColor";
        string MainTexture => shaderValue != null ? shaderValue.MainTextureName : "_BaseMap";

        public Color color { get => GetColor(MainColor); set => SetColor(MainColor, value); }
        public Vector2 mainTextureOffset
        {
            get { var st = GetVector(MainTexture + "_ST"); return new Vector2(st.z, st.w); }
            set { var st = ScaleOffset(); st.z = value.x; st.w = value.y; SetVector(MainTexture + "_ST", st); }
        }
        public Vector2 mainTextureScale
        {
            get { var st = ScaleOffset(); return new Vector2(st.x, st.y); }
            set { var st = ScaleOffset(); st.x = value.x; st.y = value.y; SetVector(MainTexture + "_ST", st); }
        }
        Vector4 ScaleOffset() => vectors.TryGetValue(Shader.PropertyToID(MainTexture + "_ST"), out var v) ? v : new Vector4(1f, 1f, 0f, 0f);

        /// <summary>
        /// True only for properties set on this material or seeded by its constructor; Unity
        /// answers from the properties the shader declares, so a declared but unset property reads
        /// false here.
        /// </summary>
        public bool HasProperty(int id) => colors.ContainsKey(id) || floats.ContainsKey(id) || vectors.ContainsKey(id);

        public void SetColor(int id, Color value) => colors[id] = value;
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public Color GetColor(int id) => colors.TryGetValue(id, out var c) ? c : vectors.TryGetValue(id, out var v) ? new Color(v.x, v.y, v.z, v.w) : Color.clear;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));

        public void SetFloat(int id, float value) => floats[id] = value;
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);

        public void SetVector(int id, Vector4 value) => vectors[id] = value;
        public void SetVector(string name, Vector4 value) => SetVector(Shader.PropertyToID(name), value);
        public Vector4 GetVector(int id) => vectors.TryGetValue(id, out var v) ? v : colors.TryGetValue(id, out var c) ? new Vector4(c.r, c.g, c.b, c.a) : Vector4.zero;
        public Vector4 GetVector(string name) => GetVector(Shader.PropertyToID(name));

        /// <summary>
        /// Does nothing in this stub; Unity turns the keyword on for this material.
        /// </summary>
        public void EnableKeyword(string keyword) { }
    }

    public sealed class MaterialPropertyBlock
    {
        readonly Dictionary<int, Color> colors = new Dictionary<int, Color>();
        readonly Dictionary<int, Vector4> vectors = new Dictionary<int, Vector4>();
        public void Clear() { colors.Clear(); vectors.Clear(); }
        public void SetColor(int id, Color value) => colors[id] = value;
        public void SetVector(int id, Vector4 value) => vectors[id] = value;

        internal void CopyTo(MaterialPropertyBlock other)
        {
            other.Clear();
            foreach (var p in colors) other.colors[p.Key] = p.Value;
            foreach (var p in vectors) other.vectors[p.Key] = p.Value;
        }
    }

    public class Renderer : Component
    {
        bool enabledValue = true;
        Material[] shared = new Material[0];
        [NonSerialized] HashSet<Material> ownCopies = new HashSet<Material>();
        [NonSerialized] MaterialPropertyBlock block;

        public bool enabled { get => enabledValue; set => enabledValue = value; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public int sortingOrder { get; set; }

        public Material sharedMaterial
        {
            get => shared.Length > 0 ? shared[0] : null;
            set
            {
                if (shared.Length == 0) shared = new Material[1];
                shared[0] = value;
            }
        }
        public Material[] sharedMaterials
        {
            get => (Material[])shared.Clone();
            set => shared = value != null ? (Material[])value.Clone() : new Material[0];
        }

        // Reading material gives this renderer its own copy of the shared material, once.
        public Material material
        {
            get
            {
                if (shared.Length == 0 || shared[0] == null) return null;
                return shared[0] = Own(shared[0]);
            }
            set => sharedMaterial = value;
        }
        Material Own(Material m)
        {
            if (ownCopies.Contains(m)) return m;
            var copy = new Material(m) { name = m.name + " (Instance)" };
            ownCopies.Add(copy);
            return copy;
        }
        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null) throw new ArgumentNullException(nameof(properties));
            if (block != null) block.CopyTo(properties);
            else properties.Clear();
        }
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null) { block = null; return; }
            block ??= new MaterialPropertyBlock();
            properties.CopyTo(block);
        }

        internal virtual Bounds LocalMeshBounds => new Bounds(Vector3.zero, Vector3.zero);
        Bounds? localOverride;
        public Bounds localBounds { get => localOverride ?? LocalMeshBounds; set => localOverride = value; }

        // The world-space box around the local bounds' corners.
        public Bounds bounds
        {
            get
            {
                var lb = localBounds;
                var t = transform;
                if (t == null) return lb;
                Vector3 e = lb.extents;
                var b = new Bounds(t.TransformPoint(lb.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                {
                    var corner = lb.center + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z);
                    b.Encapsulate(t.TransformPoint(corner));
                }
                return b;
            }
        }
    }

    public class MeshFilter : Component
    {
        Mesh meshValue;
        public Mesh sharedMesh { get => meshValue; set => meshValue = value; }
    }

    public class MeshRenderer : Renderer
    {
        internal override Bounds LocalMeshBounds
        {
            get
            {
                var mf = GetComponent<MeshFilter>();
                return mf != null && mf.sharedMesh != null ? mf.sharedMesh.bounds : base.LocalMeshBounds;
            }
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        Mesh meshValue;
        Transform[] boneList = new Transform[0];
        Dictionary<int, float> blendWeights = new Dictionary<int, float>();

        public Mesh sharedMesh { get => meshValue; set => meshValue = value; }
        public Transform[] bones { get => (Transform[])boneList.Clone(); set => boneList = value != null ? (Transform[])value.Clone() : new Transform[0]; }
        public Transform rootBone { get; set; }
        public bool updateWhenOffscreen { get; set; }
        public void SetBlendShapeWeight(int index, float value) => blendWeights[index] = value;
        public float GetBlendShapeWeight(int index) => blendWeights.TryGetValue(index, out var w) ? w : 0f;

        internal override Bounds LocalMeshBounds => meshValue != null ? meshValue.bounds : base.LocalMeshBounds;
        /// <summary>
        /// Copies the shared mesh unchanged, ignoring bones, blend shape weights and useScale,
        /// whereas Unity bakes the current skinned and blended pose.
        /// </summary>
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            if (mesh == null) throw new ArgumentNullException(nameof(mesh));
            mesh.Clear();
            if (meshValue == null) return;
            mesh.vertices = meshValue.vertices;
            mesh.normals = meshValue.normals;
            mesh.uv = meshValue.uv;
            mesh.colors = meshValue.colors;
            mesh.triangles = meshValue.triangles;
            mesh.RecalculateBounds();
        }
    }

    public sealed class Mesh : Object
    {
        Vector3[] verts = new Vector3[0];
        Vector3[] norms = new Vector3[0];
        Vector2[] uv0 = new Vector2[0];
        Color[] cols = new Color[0];
        int[] tris = new int[0];
        Matrix4x4[] binds = new Matrix4x4[0];
        Bounds boundsValue;
        List<string> blendShapes = new List<string>();

        public Mesh() { name = ""; }

        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        public int vertexCount => verts.Length;
        public Bounds bounds { get => boundsValue; set => boundsValue = value; }

        public Vector3[] vertices { get => (Vector3[])verts.Clone(); set => verts = Copy(value); }
        public Vector3[] normals { get => (Vector3[])norms.Clone(); set => norms = Copy(value); }
        public Vector2[] uv { get => (Vector2[])uv0.Clone(); set => uv0 = Copy(value); }
        public Color[] colors { get => (Color[])cols.Clone(); set => cols = Copy(value); }
        public int[] triangles { get => (int[])tris.Clone(); set => SetTriangles(value, 0); }
        public Matrix4x4[] bindposes { get => (Matrix4x4[])binds.Clone(); set => binds = Copy(value); }
        static T[] Copy<T>(T[] a) => a != null ? (T[])a.Clone() : new T[0];

        public void Clear() => Clear(true);
        public void Clear(bool keepVertexLayout)
        {
            verts = new Vector3[0]; norms = new Vector3[0];
            uv0 = new Vector2[0]; cols = new Color[0]; tris = new int[0];
            boundsValue = default;
        }

        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices?.ToArray();
        public void GetVertices(List<Vector3> output) { output.Clear(); output.AddRange(verts); }
        public void SetNormals(List<Vector3> inNormals) => normals = inNormals?.ToArray();
        public void SetColors(List<Color> inColors) => colors = inColors?.ToArray();
        public void SetUVs(int channel, List<Vector2> inUvs) => SetUVs(channel, inUvs?.ToArray());
        public void SetUVs(int channel, Vector2[] inUvs)
        {
            // Only channel 0 is kept; Unity stores UV channels 0 to 7, so other channels are
            // silently dropped here.
            if (channel == 0) uv = inUvs;
        }
        public void SetTriangles(List<int> inTriangles, int submesh) => SetTriangles(inTriangles?.ToArray(), submesh);
        public void SetTriangles(int[] inTriangles, int submesh) => SetTriangles(inTriangles, submesh, true);
        /// <summary>
        /// submesh is ignored and the indices replace the one list kept, whereas Unity keeps a
        /// separate triangle list per submesh.
        /// </summary>
        public void SetTriangles(int[] inTriangles, int submesh, bool calculateBounds)
        {
            var t = Copy(inTriangles);
            // These checks throw ArgumentException here, whereas Unity logs the same messages as
            // errors without throwing.
            if (t.Length % 3 != 0) throw new ArgumentException("Failed setting triangles. The number of supplied triangle indices must be a multiple of 3.");
            foreach (int i in t)
                if (i < 0 || i >= verts.Length)
                    throw new ArgumentException("Failed setting triangles. Some indices are referencing out of bounds vertices.");
            tris = t;
            if (calculateBounds) RecalculateBounds();
        }

        public int GetBlendShapeIndex(string blendShapeName) => blendShapes.IndexOf(blendShapeName);
        public void AddBlendShapeFrame(string shapeName, float frameWeight, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents)
        {
            // Only the name is recorded; frameWeight and the delta arrays are discarded, unlike
            // Unity, which stores each frame.
            if (!blendShapes.Contains(shapeName)) blendShapes.Add(shapeName);
        }

        public void RecalculateBounds()
        {
            if (verts.Length == 0) { boundsValue = default; return; }
            Vector3 min = verts[0], max = verts[0];
            foreach (var v in verts) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            boundsValue = new Bounds((min + max) * 0.5f, max - min);
        }

        // Smooth normals: each vertex gets the normalised sum of its faces' area-weighted normals.
        public void RecalculateNormals()
        {
            var n = new Vector3[verts.Length];
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                int a = tris[i], b = tris[i + 1], c = tris[i + 2];
                var face = Vector3.Cross(verts[b] - verts[a], verts[c] - verts[a]);
                n[a] += face; n[b] += face; n[c] += face;
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            norms = n;
        }

        // Nothing reads tangents here, so none are kept.
        public void RecalculateTangents() { }
    }
}
