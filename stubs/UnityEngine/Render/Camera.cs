// Stand-in for UnityEngine's Camera, Light, RenderSettings and Gizmos (Unity is not available here): plain state, nothing is drawn; projection math is real.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2 }
    public enum LightType { Directional = 1, Point = 2 }
    public enum LightShadows { None = 0 }
    public enum LightRenderMode { Auto = 0, ForcePixel = 1 }
    public enum FogMode { Linear = 1, ExponentialSquared = 3 }

    public class Camera : Behaviour
    {
        static readonly List<Camera> enabledCameras = new List<Camera>();

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float depth { get; set; }
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.30f, 0.47f, 0f);
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public RenderTexture targetTexture { get; set; }
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);

        // Unity's rule: the first enabled camera tagged "MainCamera"; a scene's default camera name is accepted too.
        public static Camera main
        {
            get
            {
                foreach (var c in enabledCameras) if (c != null && c.isActiveAndEnabled && c.CompareTag("MainCamera")) return c;
                foreach (var c in enabledCameras) if (c != null && c.isActiveAndEnabled && (c.name == "Main Camera" || c.name == "MainCamera")) return c;
                return null;
            }
        }

        void OnEnable() { if (!enabledCameras.Contains(this)) enabledCameras.Add(this); }
        void OnDisable() => enabledCameras.Remove(this);
        void OnDestroy() => enabledCameras.Remove(this);

        public int pixelWidth => (int)(rect.width * (targetTexture != null ? targetTexture.width : Screen.width));
        public int pixelHeight => (int)(rect.height * (targetTexture != null ? targetTexture.height : Screen.height));
        public Rect pixelRect
        {
            get
            {
                float w = targetTexture != null ? targetTexture.width : Screen.width, h = targetTexture != null ? targetTexture.height : Screen.height;
                return new Rect(rect.x * w, rect.y * h, rect.width * w, rect.height * h);
            }
        }
        public float aspect
        {
            get => aspectOverride ?? (pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f);
            set => aspectOverride = value;
        }
        float? aspectOverride;

        // Nothing is drawn here.
        public void Render() { }

        // Half the view's height and width at distance 1 (perspective) or in world units (orthographic).
        void HalfExtents(out float halfW, out float halfH)
        {
            halfH = orthographic ? orthographicSize : Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            halfW = halfH * aspect;
        }

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            HalfExtents(out float hw, out float hh);
            float div = orthographic ? 1f : (Mathf.Abs(local.z) < 1e-6f ? 1e-6f : local.z);
            return new Vector3(0.5f + 0.5f * local.x / (div * hw), 0.5f + 0.5f * local.y / (div * hh), local.z);
        }
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var v = WorldToViewportPoint(position);
            var pr = pixelRect;
            return new Vector3(pr.x + v.x * pr.width, pr.y + v.y * pr.height, v.z);
        }
        public Vector3 ScreenToViewportPoint(Vector3 position)
        {
            var pr = pixelRect;
            return new Vector3(pr.width > 0 ? (position.x - pr.x) / pr.width : 0f, pr.height > 0 ? (position.y - pr.y) / pr.height : 0f, position.z);
        }
        public Ray ViewportPointToRay(Vector3 position)
        {
            HalfExtents(out float hw, out float hh);
            float x = (position.x - 0.5f) * 2f, y = (position.y - 0.5f) * 2f;
            if (orthographic)
                return new Ray(transform.position + transform.rotation * new Vector3(x * hw, y * hh, nearClipPlane), transform.forward);
            var dir = transform.rotation * new Vector3(x * hw, y * hh, 1f);
            return new Ray(transform.position + dir * nearClipPlane, dir);
        }
        public Ray ScreenPointToRay(Vector3 position) => ViewportPointToRay(ScreenToViewportPoint(position));
        public Ray ScreenPointToRay(Vector2 position) => ScreenPointToRay((Vector3)position);
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; } = LightShadows.None;
        public float shadowStrength { get; set; } = 1f;
        public LightRenderMode renderMode { get; set; } = LightRenderMode.Auto;
    }

    public static class RenderSettings
    {
        public static AmbientMode ambientMode { get; set; } = AmbientMode.Skybox;
        public static Color ambientLight { get => ambientSkyColor; set => ambientSkyColor = value; }
        public static Color ambientSkyColor { get; set; } = new Color(0.212f, 0.227f, 0.259f, 1f);
        public static Color ambientEquatorColor { get; set; } = new Color(0.114f, 0.125f, 0.133f, 1f);
        public static Color ambientGroundColor { get; set; } = new Color(0.047f, 0.043f, 0.035f, 1f);
        public static bool fog { get; set; }
        public static Color fogColor { get; set; } = new Color(0.5f, 0.5f, 0.5f, 1f);
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
        public static float fogStartDistance { get; set; } = 0f;
        public static float fogEndDistance { get; set; } = 300f;
        public static Material skybox { get; set; }
        public static Light sun { get; set; }
    }

    // Gizmos are drawn only in the editor's scene view: here the calls keep their state and draw nothing.
    public static class Gizmos
    {
        public static Color color { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static void DrawLine(Vector3 from, Vector3 to) { }
        public static void DrawWireCube(Vector3 center, Vector3 size) { }
        public static void DrawWireSphere(Vector3 center, float radius) { }
    }
}
