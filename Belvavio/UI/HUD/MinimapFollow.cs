using UnityEngine;
using UnityEngine.UI;

namespace Belvavio.UI.HUD
{
    /// <summary>Keeps a small top-down camera above its target, looking straight
    /// down, so its RenderTexture shows up as a live minimap in the corner.
    ///
    /// The camera is rendered by hand a few times per second rather than every
    /// frame, and the zoom buttons change its orthographic size within limits.</summary>
    public class MinimapFollow : MonoBehaviour
    {
        [SerializeField] private float height = 60f;
        [SerializeField] private float minSize = 10f;
        [SerializeField] private float maxSize = 40f;
        [SerializeField] private float step = 6f;
        [SerializeField, Tooltip("Minimap refreshes per second. The camera re-draws the whole scene each time, so keep it low (heat / battery).")]
        private float refreshRate = 4f;

        private Camera cam;
        private float nextRender;

        private void Awake()
        {
            cam = GetComponent<Camera>();
            if (cam != null)
            {
                // On demand rather than every frame: LateUpdate renders it on a
                // timer (refreshRate).
                cam.enabled = false;

                // The URP camera feature, by type NAME so this script does not
                // hard-depend on the URP assembly: turning off shadows and post
                // processing for the minimap is not cosmetic, it stops the tiny
                // camera from doing a second full render.
                foreach (Component extra in cam.GetComponents<Component>())
                {
                    // The type is matched by name through reflection, so nothing here references
                    // URP. Missing-script slots come back as null and are skipped.
                    if (extra == null || extra.GetType().Name != "UniversalAdditionalCameraData") continue;
                    System.Type t = extra.GetType();
                    var shadows = t.GetProperty("renderShadows");
                    var post = t.GetProperty("renderPostProcessing");
                    if (shadows != null) shadows.SetValue(extra, false, null);
                    if (post != null) post.SetValue(extra, false, null);
                }
                cam.allowMSAA = false;
                cam.allowHDR = false;
            }

            if (zoomIn != null) zoomIn.onClick.AddListener(() => Zoom(-step));
            if (zoomOut != null) zoomOut.onClick.AddListener(() => Zoom(step));
        }

        public void Zoom(float delta)
        {
            if (cam == null) return;
            // A negative delta (zoom in) shrinks the orthographic size, showing a smaller area.
            cam.orthographicSize = Mathf.Clamp(cam.orthographicSize + delta, minSize, maxSize);
            // Zero is always behind unscaled time, so the next LateUpdate renders.
            nextRender = 0f;     // redraw straight away, do not wait for the timer
        }

        private void LateUpdate()
        {
            if (target == null) return;
            Vector3 p = target.position;
            transform.SetPositionAndRotation(new Vector3(p.x, p.y + height, p.z),
                                             Quaternion.Euler(90f, 0f, 0f));
            // Without a target texture, Render would draw to the screen, so nothing is rendered.
            if (cam == null || cam.targetTexture == null || Time.unscaledTime < nextRender) return;
            // Max(1) bounds the gap at one second, so a zero or negative rate still refreshes. A
            // rate of 4 means one render every 0.25 s.
            nextRender = Time.unscaledTime + 1f / Mathf.Max(1f, refreshRate);
            cam.Render();
        }

        [SerializeField] private Transform target;
        [SerializeField] private Button zoomIn;
        [SerializeField] private Button zoomOut;
    }
}
