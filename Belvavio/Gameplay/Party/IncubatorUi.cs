/*
 * Shows a right-side panel listing each ready captured egg with its coin fee and a Hatch button,
 * but only while the tamer stands near the hatchery centre. Each frame, Update asks
 * HatcheryController.Instance how many captured eggs are hatchable, then shows or hides the panel.
 * The rows are rebuilt only when that count changes. The whole UI is built once in Awake, and the
 * Hatch buttons call back into the controller.
 */
using System.Collections.Generic;
using Belvavio.Gameplay.Movement;
using Belvavio.Gameplay.Quests;
using Belvavio.UI.HUD;
using UnityEngine;
using UnityEngine.UI;

namespace Belvavio.Gameplay.Party
{
    /// <summary>
    /// The incubator: beside the hatchery centre with ready captured eggs, lists them "name – fee"
    /// with a Hatch button each. Built in code; added to a scene by IncubatorUiBootstrap.
    /// </summary>
    public class IncubatorUi : MonoBehaviour
    {
        private const float NearDistance = 6f;

        /// <summary>
        /// False until Awake has built the panel, and false whenever the panel is hidden.
        /// </summary>
        public static bool IsOpen => instance != null && instance.root != null && instance.root.activeSelf;

        private static IncubatorUi instance;

        private readonly List<GameObject> rows = new List<GameObject>();
        private Font font;
        private GameObject root;
        private RectTransform list;
        private Transform tamer;
        /// <summary>
        /// Number of rows last built, or -1 to force a rebuild the next time the panel is shown.
        /// </summary>
        private int shown = -1;

        private void Awake()
        {
            instance = this;
            font = QuestFont.Get();
            Build();
            root.SetActive(false);
        }

        private void OnDestroy()
        {
            if (instance == this) instance = null;
        }

        private void Update()
        {
            var h = HatcheryController.Instance;
            // The tamer is searched for every frame until one is found, so a tamer spawned after
            // this panel is still picked up.
            if (tamer == null)
            {
                var motor = FindAnyObjectByType<TamerMotor>();
                if (motor != null) tamer = motor.transform;
            }
            int ready = h != null ? h.ReadyCapturedCount() : 0;
            // If the controller is missing, ready is 0 and the check stops before h.Center is
            // read.
            bool show = ready > 0 && h.Center != null && tamer != null && Near(h.Center.position);
            if (root.activeSelf != show) root.SetActive(show);
            // Resetting here means reopening the panel always rebuilds its rows, even when the
            // count is unchanged.
            if (!show) shown = -1;
            else if (ready != shown) Refresh(h);
        }

        private bool Near(Vector3 centre)
        {
            // Height is ignored, so standing above or below the centre still counts as near if the
            // horizontal distance is within NearDistance.
            var d = tamer.position - centre; d.y = 0f;
            return d.sqrMagnitude <= NearDistance * NearDistance;
        }

        private static RectTransform Node(string name, Transform parent, Vector2 anchor, Vector2 pos, Vector2 size)
        {
            var rt = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
            rt.SetParent(parent, false);
            // Anchors and pivot share one point, so pos is an offset from that point and size is
            // the full width and height.
            rt.anchorMin = rt.anchorMax = rt.pivot = anchor;
            rt.anchoredPosition = pos;
            rt.sizeDelta = size;
            return rt;
        }

        private Text Label(string name, Transform parent, string text, int size, TextAnchor align, Vector2 pos, Vector2 box)
        {
            var t = Node(name, parent, new Vector2(0.5f, 1f), pos, box).gameObject.AddComponent<Text>();
            t.font = font;
            t.fontSize = size;
            t.color = HudTheme.Ink;
            t.alignment = align;
            // Labels ignore raycasts, so a click on a button's label reaches the Button
            // underneath.
            t.raycastTarget = false;
            t.text = text;
            return t;
        }

        private void Build()
        {
            var canvas = new GameObject("Canvas", typeof(RectTransform));
            canvas.transform.SetParent(transform, false);
            var cv = canvas.AddComponent<Canvas>();
            cv.renderMode = RenderMode.ScreenSpaceOverlay;
            cv.sortingOrder = 310;
            var scaler = canvas.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 0.5f;
            canvas.AddComponent<GraphicRaycaster>();

            // Anchored to the middle of the right edge, with the panel's right side 40 units in
            // from the screen edge.
            root = Node("Panel", canvas.transform, new Vector2(1f, 0.5f), new Vector2(-40f, 0f), new Vector2(620f, 560f)).gameObject;
            root.AddComponent<Image>().color = HudTheme.Parchment;
            Label("Title", root.transform, Loc.T("เครื่องฟักไข่", "Incubator"), 40, TextAnchor.MiddleCenter,
                new Vector2(0f, -20f), new Vector2(560f, 60f));
            list = Node("List", root.transform, new Vector2(0.5f, 1f), new Vector2(0f, -100f), new Vector2(580f, 440f));
        }

        private void Refresh(HatcheryController h)
        {
            foreach (var r in rows) Destroy(r);
            rows.Clear();
            foreach (var e in h.Eggs)
            {
                if (!h.IsHatchable(e)) continue;
                // Rows are 80 tall and placed 90 apart from the list's top: the third row sits at
                // y = -180.
                var row = Node("Row", list, new Vector2(0.5f, 1f), new Vector2(0f, -rows.Count * 90f), new Vector2(580f, 80f));
                rows.Add(row.gameObject);
                Label("Name", row, h.SpeciesNameOf(e.memberId) + " – " + h.FeeOf(e) + Loc.T(" เหรียญ", " coins"), 30,
                    TextAnchor.MiddleLeft, new Vector2(-90f, 0f), new Vector2(400f, 80f));
                var img = Node("Hatch", row, new Vector2(1f, 0.5f), Vector2.zero, new Vector2(160f, 70f)).gameObject.AddComponent<Image>();
                img.color = HudTheme.Ember;
                var hatch = img.gameObject.AddComponent<Button>();
                hatch.targetGraphic = img;
                // Copied into a local so each button's lambda keeps its own egg id.
                string id = e.memberId;
                // Setting shown to -1 forces a rebuild next frame, including after a failed hatch,
                // which leaves the count unchanged.
                hatch.onClick.AddListener(() => h.HatchAtIncubator(id, ok => shown = -1));
                Label("Label", img.transform, Loc.T("ฟัก", "Hatch"), 30, TextAnchor.MiddleCenter, Vector2.zero, new Vector2(160f, 70f)).color = HudTheme.TextLight;
            }
            // This equals ReadyCapturedCount, since both count the eggs that IsHatchable accepts.
            shown = rows.Count;
        }
    }
}
