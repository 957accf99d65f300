using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Belvavio.Gameplay.Save;

namespace Belvavio.UI.HUD
{
    /// <summary>
    /// The world map. A second camera looks straight down at the island and paints into
    /// a RenderTexture once, when the map is opened; between openings nothing renders.
    /// The little dot is the tamer's own position, projected through the same
    /// orthographic rectangle the camera covers, so the two cannot disagree.
    ///
    /// Clicking the map does what a click in the world would have done: it sends the
    /// tamer walking there, by the same mover the ground uses.
    /// </summary>
    public class WorldMapPanel : MonoBehaviour, IPointerClickHandler
    {
        [SerializeField] GameObject      window;
        [SerializeField] RawImage        mapImage;
        [SerializeField] RectTransform   playerMarker;
        [SerializeField] Button          closeButton;
        [SerializeField] Button          openButton;
        [SerializeField] Camera          mapCamera;
        [SerializeField] Transform       tamer;
        [SerializeField] Belvavio.Gameplay.Movement.TamerMotor motor;

        [Tooltip("World size covered by the square map (metres)")]
        [SerializeField] float           size = 300f;
        [Tooltip("World centre (x, z) of the map")]
        [SerializeField] Vector2         center = Vector2.zero;

        RenderTexture rt;

        // Objects the map must not photograph: skies and weather have no place on a
        // chart and would only drown what is there. They are toggled off just for the
        // one frame the map is painted.
        [SerializeField] string[] hideWhileRendering = { "SkyFX", "WeatherFX", "Sky" };

        void Awake()
        {
            if (closeButton != null) closeButton.onClick.AddListener(Close);
            if (openButton  != null) openButton.onClick.AddListener(Open);
            if (window != null) window.SetActive(false);
            // With the camera disabled it paints only through the explicit Render call, never per
            // frame.
            if (mapCamera != null) mapCamera.enabled = false;          // renders on demand
        }

        void OnDestroy()
        {
            if (rt != null) rt.Release();
        }

        public void Open()
        {
            if (window != null) window.SetActive(true);
            // The map is repainted on every opening, so it reflects the world as it is then.
            Render();
        }

        public void Close()
        {
            if (window != null) window.SetActive(false);
        }

        void Render()
        {
            if (mapCamera == null || mapImage == null) return;

            if (rt == null)
            {
                // Created once and reused on every opening; released in OnDestroy.
                rt = new RenderTexture(1024, 1024, 16) { name = "WorldMap" };
                mapImage.texture = rt;
            }

            mapCamera.orthographic     = true;
            // orthographicSize is half the vertical extent, so size 300 gives 150. The texture is
            // square, so the width matches.
            mapCamera.orthographicSize = size * 0.5f;
            mapCamera.transform.SetPositionAndRotation(
                new Vector3(center.x, 400f, center.y), Quaternion.Euler(90f, 0f, 0f));
            // From 400 m up, an 800 m far plane reaches down to y = -400.
            mapCamera.farClipPlane     = 800f;
            mapCamera.targetTexture    = rt;

            // A chart has no horizon: the sky and weather objects are turned off for
            // the one frame it is painted, plus distance fog, which would wash the whole
            // map out to grey.
            bool wasFog = RenderSettings.fog;
            RenderSettings.fog = false;
            List<GameObject> suspended = new List<GameObject>();
            foreach (var name in hideWhileRendering)
            {
                var go = GameObject.Find(name);
                // Only objects that were active are recorded, so ones already off stay off
                // afterwards.
                if (go != null && go.activeSelf) { go.SetActive(false); suspended.Add(go); }
            }

            mapCamera.Render();

            // Restores fog and objects immediately after the single render, so the main view never
            // sees them missing.
            foreach (var go in suspended) go.SetActive(true);
            RenderSettings.fog = wasFog;
        }

        void Update()
        {
            if (window == null || !window.activeSelf || tamer == null ||
                playerMarker == null || mapImage == null) return;

            Rect r = mapImage.rectTransform.rect;
            Vector2 uv = WorldToUv(tamer.position);
            // With centred anchors, uv (0.5, 0.5) puts the marker in the middle of the image.
            playerMarker.anchoredPosition = new Vector2((uv.x - 0.5f) * r.width, (uv.y - 0.5f) * r.height);
            // World yaw turns clockwise seen from above, and UI z rotation turns
            // counter-clockwise, hence the sign flip.
            playerMarker.localRotation    = Quaternion.Euler(0f, 0f, -tamer.eulerAngles.y);
        }

        /// <summary>World (x, z) → 0..1 across the map's square; 0.5 is the centre.</summary>
        public Vector2 WorldToUv(Vector3 world)
        {
            // With size 300 and centre (0, 0), world x = 75 gives u = 0.75.
            return new Vector2((world.x - center.x) / size + 0.5f,
                               (world.z - center.y) / size + 0.5f);
        }

        public void OnPointerClick(PointerEventData e)
        {
            if (mapImage == null || motor == null) return;

            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    mapImage.rectTransform, e.position, e.pressEventCamera, out var local)) return;
            Rect r = mapImage.rectTransform.rect;
            // Measured from the rect's min corner, so the result is 0..1 whatever the pivot.
            float u = (local.x - r.xMin) / r.width;
            float v = (local.y - r.yMin) / r.height;
            // Clicks outside the image area are ignored.
            if (u < 0f || u > 1f || v < 0f || v > 1f) return;

            // Inverse of WorldToUv. The height is provisional until the ground is found.
            Vector3 target = new Vector3(center.x + (u - 0.5f) * size, tamer != null ? tamer.position.y : 0f, center.y + (v - 0.5f) * size);
            // Casts from 200 m above over 400 m to land on the ground. If nothing is hit, the
            // tamer's height is kept.
            if (Physics.Raycast(target + Vector3.up * 200f, Vector3.down, out var hit, 400f)) target = hit.point;

            // The control switcher's current mover takes precedence; motor is used only when no
            // switcher exists.
            var mover = Belvavio.Gameplay.Party.ControlSwitcher.Instance != null ? Belvavio.Gameplay.Party.ControlSwitcher.Instance.Mover : (Belvavio.Gameplay.Movement.IMover)motor;
            // Only an accepted move posts the toast and closes the map. A refused one leaves the
            // map open.
            if (mover.MoveTo(target, out _))
            {
                GameMessages.Post(Loc.T("กำลังเดินไปยังจุดที่เลือก", "Walking to the selected spot"));
                Close();
            }
        }
    }
}
