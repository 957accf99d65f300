// Stand-in for UnityEngine's Canvas, CanvasGroup and RectTransformUtility (Unity is not available here): plain state and plain geometry, nothing is drawn.
namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay = 0, WorldSpace = 2 }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; } = RenderMode.ScreenSpaceOverlay;
        public int sortingOrder { get; set; }
        public bool overrideSorting { get; set; }
        public Camera worldCamera { get; set; }

        public bool isRootCanvas => ParentCanvas(transform) == null;

        public Canvas rootCanvas
        {
            get
            {
                var root = this;
                for (var c = ParentCanvas(transform); c != null; c = ParentCanvas(c.transform)) root = c;
                return root;
            }
        }

        static Canvas ParentCanvas(Transform from)
        {
            for (var t = from != null ? from.parent : null; t != null; t = t.parent)
            {
                var c = t.GetComponent<Canvas>();
                if (c != null) return c;
            }
            return null;
        }

        /// <summary>
        /// This does nothing here, unlike Unity, where it brings the layout and geometry of every
        /// canvas up to date at once.
        /// </summary>
        public static void ForceUpdateCanvases() { }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get => alphaValue; set => alphaValue = Mathf.Clamp01(value); }
        float alphaValue = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }

    public static class RectTransformUtility
    {
        // A screen point meets the rectangle's plane along the camera's ray (straight into the screen when there is no camera).
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            if (rect == null) return false;
            Vector3 origin, dir;
            if (cam == null) { origin = new Vector3(screenPoint.x, screenPoint.y, 0f); dir = Vector3.forward; }
            else { var ray = cam.ScreenPointToRay(new Vector3(screenPoint.x, screenPoint.y, 0f)); origin = ray.origin; dir = ray.direction; }
            Vector3 normal = rect.rotation * Vector3.back;
            float facing = Vector3.Dot(dir, normal);
            if (Mathf.Abs(facing) < 1e-6f) return false;
            float along = Vector3.Dot(rect.position - origin, normal) / facing;
            if (cam != null && along < 0f) return false;
            localPoint = rect.InverseTransformPoint(origin + dir * along);
            return true;
        }

        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint)
            => cam == null ? new Vector2(worldPoint.x, worldPoint.y) : (Vector2)cam.WorldToScreenPoint(worldPoint);
    }
}
