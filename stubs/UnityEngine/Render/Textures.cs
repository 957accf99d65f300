// Stand-in for UnityEngine's textures, Sprite, Font, TextMesh, SpriteRenderer and LineRenderer (Unity is not available here): plain state.
using System;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum RenderTextureFormat { ARGB32 = 0, Default = 7 }
    public enum SpriteMeshType { Tight = 1 }

    public enum TextAnchor { UpperLeft, UpperCenter, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft }
    public enum TextAlignment { Left, Center }
    public enum FontStyle { Normal, Bold }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }
    public enum LineAlignment { View = 0 }
    public enum LineTextureMode { Stretch = 0 }

    public class Texture : Object
    {
        internal int w, h;
        public virtual int width { get => w; set => w = value; }
        public virtual int height { get => h; set => h = value; }
    }

    public class Texture2D : Texture
    {
        internal Texture2D() : this(2, 2) { }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            w = width; h = height; format = textureFormat;
            name = "";
        }

        public TextureFormat format { get; private set; }

        /// <summary>
        /// Pixels written here are not stored and Apply does nothing, unlike Unity, where SetPixel
        /// changes the texture's pixel data and Apply uploads those changes to the GPU.
        /// </summary>
        public void SetPixel(int x, int y, Color color) { }
        public void Apply() { }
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
        /// <summary>
        /// Release does nothing in this stub, unlike Unity, where it frees the render texture's
        /// hardware resources.
        /// </summary>
        public void Release() { }
    }

    public sealed class Sprite : Object
    {
        internal Sprite() { name = ""; }

        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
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
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, Vector4.zero);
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

        public Material material
        {
            get => materialValue ??= new Material(Shader.Find("GUI/Text Shader")) { name = "Font Material" };
            set => materialValue = value;
        }
    }

    [RequireComponent(typeof(MeshRenderer))]
    public sealed class TextMesh : Component
    {
        public string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; } = FontStyle.Normal;
        public float characterSize { get; set; } = 1f;
        public TextAnchor anchor { get; set; } = TextAnchor.UpperLeft;
        public TextAlignment alignment { get; set; } = TextAlignment.Left;
        public Color color { get; set; } = Color.white;
    }

    public sealed class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;

        internal override Bounds LocalMeshBounds => sprite != null ? sprite.bounds : base.LocalMeshBounds;
    }

    public sealed class LineRenderer : Renderer
    {
        Vector3[] points = new Vector3[2];

        public bool useWorldSpace { get; set; } = true;
        public LineAlignment alignment { get; set; } = LineAlignment.View;
        public LineTextureMode textureMode { get; set; } = LineTextureMode.Stretch;
        public int numCapVertices { get; set; }
        public AnimationCurve widthCurve { get; set; } = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 1f));
        public float widthMultiplier { get; set; } = 1f;
        public Gradient colorGradient { get; set; } = new Gradient();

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
    }
}
