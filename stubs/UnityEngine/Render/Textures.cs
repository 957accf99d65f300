// Stand-in for UnityEngine's textures, Sprite, Font, TextMesh, SpriteRenderer and LineRenderer (Unity is not available here): plain state.
using System;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, DXT1 = 10, DXT5 = 12, RGBA4444 = 13, BGRA32 = 14, RHalf = 15, RGHalf = 16, RGBAHalf = 17, RFloat = 18, RGFloat = 19, RGBAFloat = 20, R8 = 63, RG16 = 62 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Shadowmap = 3, RGB565 = 4, ARGB4444 = 5, ARGB1555 = 6, Default = 7, ARGB2101010 = 8, DefaultHDR = 9, ARGBFloat = 11, RGFloat = 12, RGHalf = 13, RFloat = 14, RHalf = 15, R8 = 16, BGRA32 = 20, RG16 = 25 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }
    public enum SpriteMeshType { FullRect = 0, Tight = 1 }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum TextAlignment { Left, Center, Right }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }
    public enum LineAlignment { View = 0, TransformZ = 1 }
    public enum LineTextureMode { Stretch = 0, Tile = 1, DistributePerSegment = 2, RepeatPerSegment = 3 }

    public class Texture : Object
    {
        internal int w, h;
        public virtual int width { get => w; set => w = value; }
        public virtual int height { get => h; set => h = value; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        public int anisoLevel { get; set; } = 1;
    }

    public class Texture2D : Texture
    {
        Color[] pixels;

        internal Texture2D() : this(2, 2) { }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            w = width; h = height; format = textureFormat;
            name = "";
            pixels = new Color[Math.Max(0, width * height)];
            for (int i = 0; i < pixels.Length; i++) pixels[i] = new Color(1f, 1f, 1f, 1f);
        }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) : this(width, height, textureFormat, mipChain) { }

        public TextureFormat format { get; private set; }
        public static Texture2D whiteTexture => new Texture2D(4, 4) { name = "UnityWhite" };

        int Index(int x, int y)
        {
            if (wrapMode == TextureWrapMode.Clamp) { x = Mathf.Clamp(x, 0, w - 1); y = Mathf.Clamp(y, 0, h - 1); }
            else { x = ((x % w) + w) % w; y = ((y % h) + h) % h; }
            return y * w + x;
        }
        public void SetPixel(int x, int y, Color color) { if (w > 0 && h > 0) pixels[Index(x, y)] = color; }
        public Color GetPixel(int x, int y) => w > 0 && h > 0 ? pixels[Index(x, y)] : Color.clear;
        public void SetPixels(Color[] colors) => Array.Copy(colors, pixels, Math.Min(colors.Length, pixels.Length));
        public Color[] GetPixels() => (Color[])pixels.Clone();
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
        public bool Reinitialize(int width, int height)
        {
            w = width; h = height;
            pixels = new Color[Math.Max(0, width * height)];
            return true;
        }
    }

    public class RenderTexture : Texture
    {
        internal RenderTexture() : this(256, 256, 0) { }
        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            w = width; h = height; this.depth = depth; this.format = format;
            name = "";
        }

        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public int antiAliasing { get; set; } = 1;
        public bool useMipMap { get; set; }
        public bool IsCreated() => created;
        bool created;
        public bool Create() => created = true;
        public void Release() => created = false;
        public static RenderTexture active { get; set; }
    }

    public sealed class Sprite : Object
    {
        internal Sprite() { name = ""; }

        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;
        public Vector4 border { get; private set; }
        public Bounds bounds
        {
            get
            {
                var size = new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0f);
                var center = new Vector3((rect.width * 0.5f - pivot.x) / pixelsPerUnit, (rect.height * 0.5f - pivot.y) / pixelsPerUnit, 0f);
                return new Bounds(center, size);
            }
        }

        // pivot is given relative to the rect (0..1) and kept in pixels, as Unity reports it.
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f, 0, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude) => Create(texture, rect, pivot, pixelsPerUnit, extrude, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType) => Create(texture, rect, pivot, pixelsPerUnit, extrude, meshType, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
        {
            if (texture == null) return null;
            if (rect.xMin < 0 || rect.yMin < 0 || rect.xMax > texture.width || rect.yMax > texture.height)
                throw new ArgumentException("Could not create sprite (" + rect.x + ", " + rect.y + ", " + rect.width + ", " + rect.height + ") from a " + texture.width + "x" + texture.height + " texture.");
            return new Sprite
            {
                texture = texture,
                rect = rect,
                pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
                pixelsPerUnit = pixelsPerUnit,
                border = border,
            };
        }
    }

    public sealed class Font : Object
    {
        Material materialValue;

        public Font() { name = ""; }
        public Font(string name) { this.name = name; }

        public Material material
        {
            get => materialValue ??= new Material(Shader.Find("GUI/Text Shader")) { name = "Font Material" };
            set => materialValue = value;
        }
        public int fontSize { get; private set; } = 16;
        public bool dynamic => true;
        public string[] fontNames { get; set; } = new string[0];
    }

    [RequireComponent(typeof(MeshRenderer))]
    public sealed class TextMesh : Component
    {
        public string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; } = FontStyle.Normal;
        public float characterSize { get; set; } = 1f;
        public float lineSpacing { get; set; } = 1f;
        public float offsetZ { get; set; }
        public TextAnchor anchor { get; set; } = TextAnchor.UpperLeft;
        public TextAlignment alignment { get; set; } = TextAlignment.Left;
        public float tabSize { get; set; } = 4f;
        public bool richText { get; set; } = true;
        public Color color { get; set; } = Color.white;
    }

    public sealed class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public bool flipX { get; set; }
        public bool flipY { get; set; }
        public Vector2 size { get; set; } = Vector2.one;

        internal override Bounds LocalMeshBounds => sprite != null ? sprite.bounds : base.LocalMeshBounds;
    }

    public sealed class LineRenderer : Renderer
    {
        Vector3[] points = new Vector3[2];

        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public LineAlignment alignment { get; set; } = LineAlignment.View;
        public LineTextureMode textureMode { get; set; } = LineTextureMode.Stretch;
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public AnimationCurve widthCurve { get; set; } = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 1f));
        public float widthMultiplier { get; set; } = 1f;
        public float startWidth { get => widthCurve.Evaluate(0f) * widthMultiplier; set => SetWidths(value, endWidth); }
        public float endWidth { get => widthCurve.Evaluate(1f) * widthMultiplier; set => SetWidths(startWidth, value); }
        void SetWidths(float start, float end)
        {
            widthMultiplier = 1f;
            widthCurve = new AnimationCurve(new Keyframe(0f, start), new Keyframe(1f, end));
        }
        public Gradient colorGradient { get; set; } = new Gradient();
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;

        public int positionCount
        {
            get => points.Length;
            set => Array.Resize(ref points, Math.Max(0, value));
        }
        public void SetPosition(int index, Vector3 position)
        {
            if (index < 0 || index >= points.Length) throw new ArgumentOutOfRangeException(nameof(index), "LineRenderer.SetPosition index out of bounds!");
            points[index] = position;
        }
        public Vector3 GetPosition(int index) => points[index];
        public void SetPositions(Vector3[] positions)
        {
            for (int i = 0; i < positions.Length && i < points.Length; i++) points[i] = positions[i];
        }
        public int GetPositions(Vector3[] positions)
        {
            int n = Math.Min(positions.Length, points.Length);
            Array.Copy(points, positions, n);
            return n;
        }
    }
}
