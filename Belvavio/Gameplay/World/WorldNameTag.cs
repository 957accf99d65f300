/*
 * Shows a camera-facing name label above its object. Start builds a child world-space canvas at
 * `height`, scaled by 0.01, holding a title and an optional subtitle text with outlines.
 * LateUpdate looks up Camera.main until it finds one, activates the label only within
 * visibleDistance and turns it about the vertical axis to face the camera. Texts, colors and font
 * are applied once, so changing fields after Start has no visible effect.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Belvavio.Gameplay.World
{
    /// <summary>
    /// Name tag that always faces the camera, hovering above a character.
    /// Built in code as a world-space canvas: a bright title over an
    /// optional subtitle. Hidden beyond the visible distance.
    /// </summary>
    public sealed class WorldNameTag : MonoBehaviour
    {
        /// <summary>
        /// These return the serialized strings, not the displayed texts.
        /// </summary>
        public string Title => title;
        public string Subtitle => subtitle;

        [SerializeField]
        private string title = "NPC";

        [SerializeField]
        private string subtitle = "";

        [SerializeField]
        private float height = 2.55f;

        /// <summary>
        /// Compared squared in LateUpdate; for example, 22 becomes 484.
        /// </summary>
        [SerializeField]
        private float visibleDistance = 22f;

        [SerializeField]
        private Color titleColor = new Color(1f, 0.86f, 0.35f, 1f);

        [SerializeField]
        private Color subtitleColor = new Color(0.92f, 0.95f, 1f, 1f);

        // Optional; when unset a font is picked from the scene's UI texts.
        [SerializeField]
        private Font font;

        /// <summary>
        /// Null until Start runs, and LateUpdate skips while it is null.
        /// </summary>
        private Transform tagRoot;
        /// <summary>
        /// Cached and looked up again whenever it becomes null, for example after the main camera
        /// is destroyed.
        /// </summary>
        private Camera cam;

        private void Start()
        {
            var go = new GameObject("NameTag",
                typeof(RectTransform), typeof(Canvas));
            tagRoot = go.transform;
            tagRoot.SetParent(transform, false);
            tagRoot.localPosition = new Vector3(0f, height, 0f);
            // At 0.01 scale, the 900 × 120 canvas spans 9 × 1.2 world units.
            tagRoot.localScale = Vector3.one * 0.01f;

            var canvas = go.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.WorldSpace;
            canvas.sortingOrder = 5;

            var rt = (RectTransform)tagRoot;
            rt.sizeDelta = new Vector2(900f, 120f);

            var f = font != null ? font : FindFont();
            // The title sits 22 canvas units above center and the subtitle 22 below. An empty
            // subtitle creates no object.
            MakeText("Title", f, title, 44, titleColor, 22f);
            if (!string.IsNullOrEmpty(subtitle))
            {
                MakeText("Subtitle", f, subtitle, 28, subtitleColor, -22f);
            }
        }

        // First non-default font used by any UI text in the scene, then
        // the engine default as a last resort.
        private static Font FindFont()
        {
            var texts = Object.FindObjectsByType<Text>(FindObjectsInactive.Include);
            for (int i = 0; i < texts.Length; i++)
            {
                // Skips the built-in font names, so a project font wins whenever any scene text
                // uses one.
                if (texts[i].font != null
                    && texts[i].font.name != "LegacyRuntime"
                    && texts[i].font.name != "Arial")
                {
                    return texts[i].font;
                }
            }
            return Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        }

        private void MakeText(string name, Font f, string text, int size,
            Color color, float y)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Text));
            go.transform.SetParent(tagRoot, false);

            var t = go.GetComponent<Text>();
            t.font = f;
            t.text = text;
            t.fontSize = size;
            t.alignment = TextAnchor.MiddleCenter;
            t.color = color;
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            t.raycastTarget = false;

            var rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            // The height is 1.5 × the font size, so 66 for the title; overflow modes let longer
            // text spill past the box.
            rt.sizeDelta = new Vector2(900f, size * 1.5f);
            rt.anchoredPosition = new Vector2(0f, y);

            var outline = go.AddComponent<Outline>();
            outline.effectColor = new Color(0f, 0f, 0f, 0.9f);
            outline.effectDistance = new Vector2(2f, -2f);
        }

        private void LateUpdate()
        {
            if (tagRoot == null)
            {
                return;
            }
            if (cam == null)
            {
                cam = Camera.main;
            }
            if (cam == null)
            {
                return;
            }

            var dir = cam.transform.position - tagRoot.position;
            bool show = dir.sqrMagnitude < visibleDistance * visibleDistance;
            if (tagRoot.gameObject.activeSelf != show)
            {
                // Only the child canvas is toggled, so this component keeps running and can show
                // the label again.
                tagRoot.gameObject.SetActive(show);
            }
            if (!show)
            {
                return;
            }

            // Flattening the direction keeps the label upright even when the camera looks down on
            // it.
            dir.y = 0f;
            // Skips the turn when the camera is almost directly overhead, where the flattened
            // direction is near zero.
            if (dir.sqrMagnitude > 0.001f)
            {
                // Text shows its front along the canvas's negative forward axis, so the canvas
                // points away from the camera.
                tagRoot.rotation = Quaternion.LookRotation(-dir.normalized,
                    Vector3.up);
            }
        }
    }
}
