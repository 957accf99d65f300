using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using Belvavio.UI.Menus;

namespace Belvavio.UI.HUD
{
    /// <summary>The portrait card's interior — the pawn as you dressed it.
    /// A private rig with its own little camera shoots a copy of the pawn into
    /// a RenderTexture shown inside the card's portrait window, masked by the
    /// paper behind it.
    ///
    /// The look is checked a few times a second and re-shot whenever it
    /// changes. The frame is cut from the bone stance (neck bone if there is
    /// one, else the head bone). Falls back to the drawn art if the render
    /// ever produces nothing.</summary>
    public sealed class LivePortrait : MonoBehaviour
    {
        /// <summary>
        /// Square 256×256 render target with a 24-bit depth buffer, created once in EnsureRig.
        /// </summary>
        private const int Size = 256;
        // Far away from the playable scene.
        private static readonly Vector3 RigPosition = new Vector3(40f, -1100f, 0f);

        private Image drawn;
        private RawImage live;
        private GameObject rig, holder;
        private Camera cam;
        private RenderTexture rt;
        /// <summary>
        /// Null until the first successful shot, so the first look key always triggers one. It only
        /// updates on success, so a failed shot is retried on the next check.
        /// </summary>
        private string shownLook;
        private float nextCheck;
        /// <summary>
        /// Set for the whole Shoot coroutine, including its three waited frames, so checks can't
        /// start a second shot that would clear the holder mid-shot.
        /// </summary>
        private bool busy;

        private void Start()
        {
            drawn = GetComponent<Image>();
            BuildView();
        }

        private void OnDestroy()
        {
            // The rig is a root object, not a child of this one, so it has to be destroyed by
            // hand. The texture is released before it is destroyed.
            if (rig != null) Object.Destroy(rig);
            if (rt != null) { rt.Release(); Object.Destroy(rt); }
        }

        private void BuildView()
        {
            // Take the paper's own rect so the render sits exactly where the
            // illustration was.
            RectTransform paper = transform.parent != null
                ? transform.parent.Find("PortraitBack") as RectTransform : null;
            RectTransform host = (RectTransform)transform;

            GameObject win = new GameObject("LivePortrait",
                typeof(RectTransform), typeof(Image), typeof(Mask));
            var winRect = (RectTransform)win.transform;
            winRect.SetParent(transform.parent, false);
            // Placed directly after this object among its siblings.
            winRect.SetSiblingIndex(transform.GetSiblingIndex() + 1);   // on the paper, under the overlay
            winRect.anchorMin = host.anchorMin; winRect.anchorMax = host.anchorMax;
            winRect.pivot = host.pivot;
            winRect.anchoredPosition = paper != null ? paper.anchoredPosition : host.anchoredPosition;
            // Without a PortraitBack the window is 92% of this object's size.
            winRect.sizeDelta = paper != null ? paper.sizeDelta : host.sizeDelta * 0.92f;

            Image img = win.GetComponent<Image>();
            img.sprite = paper != null ? paper.GetComponent<Image>().sprite : null;
            img.raycastTarget = false;
            // The paper sprite only shapes the clip and is not drawn itself.
            win.GetComponent<Mask>().showMaskGraphic = false;

            GameObject face = new GameObject("Face", typeof(RectTransform), typeof(RawImage));
            var ft = (RectTransform)face.transform;
            ft.SetParent(winRect, false);
            ft.anchorMin = Vector2.zero; ft.anchorMax = Vector2.one;
            ft.offsetMin = ft.offsetMax = Vector2.zero;
            live = face.GetComponent<RawImage>();
            live.raycastTarget = false;
            // Stays hidden until a shot succeeds, so the drawn art shows until then.
            live.enabled = false;
        }

        private void Update()
        {
            // Uses unscaled time, so checks go on while the game is paused. One check every 0.75
            // s.
            if (busy || Time.unscaledTime < nextCheck) return;
            nextCheck = Time.unscaledTime + 0.75f;
            string key = TamerPreview.LookKey();
            // Keys starting with "-" are never shot, and neither is the look already shown.
            if (key != shownLook && !key.StartsWith("-"))
                StartCoroutine(Shoot(key));
        }

        private void EnsureRig()
        {
            if (rig != null) return;
            rig = new GameObject("TamerPortraitRig");
            rig.transform.position = RigPosition;

            holder = new GameObject("Holder");
            holder.transform.SetParent(rig.transform, false);

            GameObject camGo = new GameObject("Camera");
            camGo.transform.SetParent(rig.transform, false);
            cam = camGo.AddComponent<Camera>();
            // A disabled camera draws only on cam.Render(), so each look costs one render.
            cam.enabled = false;                       // rendered by hand, one frame at a time
            cam.clearFlags = CameraClearFlags.SolidColor;
            // Alpha 0 in an ARGB32 target leaves everything around the pawn transparent over the
            // paper.
            cam.backgroundColor = new Color(0, 0, 0, 0);
            cam.fieldOfView = 18f;
            cam.nearClipPlane = 0.05f;
            cam.farClipPlane = 20f;
            cam.allowHDR = false;
            cam.allowMSAA = true;
            rt = new RenderTexture(Size, Size, 24, RenderTextureFormat.ARGB32)
            { name = "TamerPortrait", antiAliasing = 4 };
            cam.targetTexture = rt;
            // A key from the upper front, a cool fill, a warm rim behind.
            Light(new Vector3(-0.9f, 1.9f, 1.6f), 2.2f, new Color(1f, 0.95f, 0.86f));
            Light(new Vector3( 1.1f, 1.4f, 1.4f), 1.1f, new Color(0.82f, 0.9f, 1f));
            Light(new Vector3( 0f,   2.2f, -1.4f), 1.2f, new Color(1f, 0.9f, 0.75f));
        }

        private void Light(Vector3 pos, float intensity, Color color)
        {
            var go = new GameObject("Light");
            go.transform.SetParent(rig.transform, false);
            go.transform.localPosition = pos;
            var l = go.AddComponent<Light>();
            l.type = LightType.Point;
            l.range = 6f;
            l.intensity = intensity;
            l.color = color;
            l.shadows = LightShadows.None;
        }

        private IEnumerator Shoot(string key)
        {
            busy = true;
            EnsureRig();
            rig.SetActive(true);
            // Destroy takes effect at the end of the frame, so the old copy is still present
            // alongside the new one for now.
            for (int i = holder.transform.childCount - 1; i >= 0; i--)
                Object.Destroy(holder.transform.GetChild(i).gameObject);

            GameObject copy = TamerPreview.CopyTamer(holder.transform);
            // No copy means no change: the live image and shownLook stay as they were.
            if (copy == null) { rig.SetActive(false); busy = false; yield break; }

            // Turn the pawn slightly toward three quarters to give the head a
            // shape rather than the flat front.
            holder.transform.localRotation = Quaternion.Euler(0f, -14f, 0f);
            // Waits three frames so the destroys above have taken effect before the copy is
            // measured and rendered.
            for (int i = 0; i < 3; i++) yield return null;     // settle

            if (Frame(copy))
            {
                cam.Render();
                live.texture = rt;
                live.enabled = true;
                if (drawn != null) drawn.enabled = false;      // the paper's art stays if we fail
                shownLook = key;
            }
            // The rig is deactivated whether or not framing worked, so its copy and lights sit
            // idle between shots.
            rig.SetActive(false);
            busy = false;
        }

        /// <summary>Frame by the bone stance: mesh top down to the neck bone
        /// (or the head bone when there is no neck).</summary>
        private bool Frame(GameObject copy)
        {
            if (!TamerPreview.MeshBounds(copy, out Bounds b)) return false;

            Transform head = null, neck = null;
            // Case-insensitive suffix match in hierarchy order, so the first matching transform
            // wins.
            foreach (Transform t in copy.GetComponentsInChildren<Transform>(true))
            {
                string n = t.name.ToLowerInvariant();
                if (neck == null && n.EndsWith("neck")) neck = t;
                if (head == null && n.EndsWith("head")) head = t;
            }
            // The neck is the stable anchor where there is one.
            if (neck != null) head = neck;
            float topY = b.max.y;
            // Without a head bone, the face line sits at 63% of the bounds height.
            float faceY = head != null ? head.position.y : b.min.y + b.size.y * 0.63f;
            // Example: bounds height 2, top 2, head bone at 1.9. The gap of 0.1 is under 0.3, so
            // faceY becomes 2 − 0.74 = 1.26.
            if (neck == null && topY - faceY < b.size.y * 0.15f)
                faceY = topY - b.size.y * 0.37f;     // rigs whose head bone stands visibly upright
            // The 0.12 floor keeps the span from collapsing when the bone sits at or above the
            // mesh top.
            float fitH = Mathf.Max(0.12f, topY - faceY);  // ears may sit above the head node
            float span = fitH * 1.15f;
            float centerY = faceY + fitH * 0.45f;    // visual head centre: above the bone
            // x and z come from the anchor bone (the neck if one exists), else from the bounds
            // centre.
            Vector3 at = head != null ? head.position : b.center;
            Vector3 target = new Vector3(at.x, centerY - span * 0.07f, at.z);
            float half = Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
            // Distance at which span fills the vertical field of view. Example: fitH 0.5 gives
            // span 0.575 and half = tan 9° ≈ 0.158, so dist ≈ 0.2875 / 0.158 ≈ 1.82.
            float dist = (span * 0.5f) / half;
            // The camera sits on +z looking back at the pawn, pushed out by a further fitH × 0.5
            // and raised fitH × 0.08. With fitH 0.5 that is z +2.07 and y +0.04.
            cam.transform.position = target + new Vector3(0f, fitH * 0.08f, dist + fitH * 0.5f);
            cam.transform.LookAt(target);
            return true;
        }
    }
}
