using Belvavio.Gameplay.Appearance;
using Belvavio.Gameplay.Save;
using System.Text;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Belvavio.UI.Menus
{
    /// Camera renders the tamer into a RenderTexture; drag to spin it. The copy is rebuilt
    /// whenever the look changes so the preview only ever wears what's on.
    [RequireComponent(typeof(RawImage))]
    public sealed class TamerPreview : MonoBehaviour, IDragHandler
    {
        static SaveSession Session => SaveSession.Instance;

        /// <summary>
        /// Searched again on every call and only among active objects, so a tamer that is inactive
        /// or gone counts as none.
        /// </summary>
        static TamerAppearance Look { get => UnityEngine.Object.FindAnyObjectByType<TamerAppearance>(); }

        RawImage view;
        GameObject rig, holder;
        Camera cam;
        RenderTexture rt;
        bool rebuildNext = true, frameNext;
        string shownLook;
        float nextCheck;
        /// <summary>
        /// Read only when the rig is first built, so a later change does not resize the texture.
        /// </summary>
        public int width = 448;       // matches the 7:16 viewport, so the tamer fills it
        public int height = 1024;
        float yaw = -18f;

        /// <summary>
        /// 0.45 degrees per pixel of drag: a 100-pixel drag to the right turns the tamer by -45
        /// degrees.
        /// </summary>
        public void OnDrag(PointerEventData e) { yaw -= e.delta.x * 0.45f; }

        // what's on the tamer right now, so the preview redresses itself when that changes
        public static string LookKey()
        {
            TamerAppearance look = Look;
            // The key is the appearance id followed by each equipped item, as "id|a|b"; with no
            // appearance it starts with "-".
            StringBuilder k = new StringBuilder(look != null && look.Current != null ? look.Current.id : "-");
            if (Session != null)
                foreach (string s in Session.Bag.Equipped) k.Append('|').Append(s);
            return k.ToString();
        }

        void Awake()
        {
            view = GetComponent<RawImage>();
            view.raycastTarget = true;   // so drag can spin it
            view.color = Color.white;
        }
        void OnEnable()
        {
            // the look may have changed while hidden, so rebuild the copy
            rebuildNext = true;
            // The rig outlives a hide, and deactivating it stops its camera from rendering into
            // the texture in the meantime.
            if (rig != null) rig.SetActive(true);
        }
        void OnDisable() { if (rig != null) rig.SetActive(false); }

        void OnDestroy()
        {
            // The rig is a root object and not a child of this one, so it has to be destroyed here
            // or it stays in the scene.
            if (rig != null) Destroy(rig);
            if (rt != null) { rt.Release(); Destroy(rt); }
        }

        void EnsureRig()
        {
            if (rig != null) return;
            rig = new GameObject("TamerPreviewRig");
            // With the far clip at 30, the camera sees only what lies within 30 units of the rig,
            // so at y = -1000 it frames the copy alone unless something else sits that low.
            rig.transform.position = RigPosition;

            holder = new GameObject("Holder");
            holder.transform.SetParent(rig.transform, false);

            GameObject camGo = new GameObject("Camera");
            camGo.transform.SetParent(rig.transform, false);
            cam = camGo.AddComponent<Camera>();
            cam.clearFlags = CameraClearFlags.SolidColor;
            // A transparent clear means only the tamer covers what lies behind the RawImage.
            cam.backgroundColor = new Color(0, 0, 0, 0);
            cam.fieldOfView = 22f;
            cam.nearClipPlane = 0.1f; cam.farClipPlane = 30f;
            cam.allowHDR = false; cam.allowMSAA = true;
            cam.depth = -50;
            // antiAliasing 4 takes effect only with allowMSAA set above.
            rt = new RenderTexture(width, height, 24, RenderTextureFormat.ARGB32) { antiAliasing = 4, name = "TamerPreview" };
            cam.targetTexture = rt;
            view.texture = rt;

            Light(rig.transform, new Vector3(-1.4f, 2.6f, 2.6f), 2.6f, new Color(1f, 0.95f, 0.86f));
            Light(rig.transform, new Vector3(1.8f, 1.6f, 2.2f), 1.3f, new Color(0.8f, 0.88f, 1f));
            Light(rig.transform, new Vector3(0f, 2.4f, -2.2f), 1.6f, new Color(1f, 0.9f, 0.75f));
        }
        static void Light(Transform parent, Vector3 pos, float intensity, Color color)
        {
            GameObject g = new GameObject("Light");
            g.transform.SetParent(parent, false); g.transform.localPosition = pos;
            Light l = g.AddComponent<Light>();
            l.type = LightType.Point; l.range = 8f; l.intensity = intensity; l.color = color;
            l.shadows = LightShadows.None;
        }

        void Rebuild()
        {
            EnsureRig();
            for (int i = holder.transform.childCount - 1; i >= 0; i--) Destroy(holder.transform.GetChild(i).gameObject);
            // Recorded before the copy is tried, so a failed copy is not retried every 0.3 s; only
            // a change of look or OnEnable tries again.
            shownLook = LookKey();

            GameObject copy = CopyTamer(holder.transform);
            if (copy == null) return;
            // Framing waits for the next LateUpdate because the Destroy above is deferred to the
            // end of the frame, so the old copy would still count in MeshBounds now.
            frameNext = true;
        }

        /// A copy of the tamer that's on the map, stripped of its scripts and colliders, so the
        /// preview is the character itself and not a drawing of him.
        public static GameObject CopyTamer(Transform parent)
        {
            TamerAppearance look = Look;
            if (look == null || look.CurrentAnimator == null) return null;

            // a dressed tamer is a graft under its skeleton: that is the part that's him
            Transform p = look.CurrentAnimator.transform;
            while (p.parent != null && !p.name.StartsWith("Costume_") && p.parent != look.transform) p = p.parent;

            GameObject dock = new GameObject("Parked"); dock.SetActive(false);   // inactive so the clone's scripts don't wake before they're stripped
            dock.transform.SetParent(parent, false);
            GameObject copy = Instantiate(p.gameObject, dock.transform, false);
            // Position and scale follow the original, but rotation is cleared so only the holder's
            // yaw turns the copy.
            copy.transform.localPosition = p.localPosition;
            copy.transform.localRotation = Quaternion.identity;
            copy.transform.localScale = p.localScale;

            // nothing in the copy may steer, react or collide - it only has to drape the mesh
            foreach (MonoBehaviour m in copy.GetComponentsInChildren<MonoBehaviour>(true)) DestroyImmediate(m);
            foreach (Collider c in copy.GetComponentsInChildren<Collider>(true)) Destroy(c);
            foreach (SkinnedMeshRenderer r in copy.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                // Keeps the skinned mesh animating and its bounds current even when Unity judges
                // it off screen.
                r.updateWhenOffscreen = true;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            dock.SetActive(true);
            // and moves on its own - the preview idles, it doesn't run
            Animator a = copy.GetComponentInChildren<Animator>();
            if (a != null)
            {
                a.applyRootMotion = false;
                a.cullingMode = AnimatorCullingMode.AlwaysAnimate;   // rendering from a camera the animator can't see, so don't let it cull itself
                foreach (AnimatorControllerParameter q in a.parameters)
                    if (q.name == "Speed" && q.type == AnimatorControllerParameterType.Float) a.SetFloat("Speed", 0f);
            }
            return copy;
        }

        [Tooltip("Share of the picture height left empty under the feet (0 = feet on the bottom edge)")]
        public float feetMargin = 0.03f;   // gap between the picture's bottom edge and the feet
        [Tooltip("Share of the picture height left empty above the head")]
        public float headMargin = 0.05f;   // gap between the crown and the top edge

        void FrameCamera()
        {
            if (holder == null || cam == null) return;
            if (!MeshBounds(holder, out Bounds b)) return;
            // aim past the feet, not into them: what's framed is what's on the tamer, and a little
            // more of the floor than that
            float frameHeight = Mathf.Max(0.5f, b.size.y) / Mathf.Max(0.3f, 1f - feetMargin - headMargin);
            float halfH = Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
            // tan(11°) ≈ 0.194, so for a frame of 1.96 the distance is 0.98 / 0.194 ≈ 5.0 plus
            // half the mesh's depth, measured from the rig's z.
            float dist = frameHeight * 0.5f / halfH + b.extents.z;
            // The bottom of the frame sits feetMargin of its height below the feet, and the centre
            // is half a frame above that.
            float frameCenterY = b.min.y - feetMargin * frameHeight + frameHeight * 0.5f;
            Vector3 target = new Vector3(RigPosition.x, frameCenterY, RigPosition.z);
            cam.transform.position = target + new Vector3(0, 0, dist);
            // The camera sits on +z and looks down -z back at the rig.
            cam.transform.rotation = Quaternion.LookRotation(Vector3.back);
        }

        /// Bounds of whatever mesh is on the tamer, skinned or not.
        public static bool MeshBounds(GameObject root, out Bounds b)
        {
            b = new Bounds(); bool any = false;

            // A skinned mesh at its bind-pose bounds is in the wrong place once it's posed, so
            // ask it where its vertices really are after it's been deformed.
            Mesh baked = new Mesh();
            System.Collections.Generic.List<Vector3> verts = new System.Collections.Generic.List<Vector3>();
            foreach (SkinnedMeshRenderer smr in root.GetComponentsInChildren<SkinnedMeshRenderer>())
            {
                smr.BakeMesh(baked, false);
                baked.GetVertices(verts);
                Matrix4x4 m = smr.transform.localToWorldMatrix;
                // Only every third vertex is read, to cut the cost, so the box can come out
                // slightly smaller than the full mesh.
                for (int i = 0; i < verts.Count; i += 3)
                {
                    Vector3 p = m.MultiplyPoint3x4(verts[i]);
                    if (!any) { b = new Bounds(p, Vector3.zero); any = true; } else b.Encapsulate(p);
                }
            }
            foreach (MeshFilter mf in root.GetComponentsInChildren<MeshFilter>())
            {
                if (mf.sharedMesh == null) continue;
                Bounds wb = mf.GetComponent<Renderer>() != null ? mf.GetComponent<Renderer>().bounds : new Bounds();
                if (!any) { b = wb; any = true; } else b.Encapsulate(wb);
            }
            // The temporary mesh is a Unity object and is not collected on its own.
            Destroy(baked);
            return any;
        }

        void LateUpdate()
        {
            // Unscaled time keeps the preview following the look even while the game is paused
            // with timeScale 0.
            if (!rebuildNext && Time.unscaledTime >= nextCheck)
            {
                nextCheck = Time.unscaledTime + 0.3f;
                if (LookKey() != shownLook) rebuildNext = true;
            }
            // Returning here makes spin and framing start on the frame after a rebuild, once the
            // new copy is in place.
            if (rebuildNext) { rebuildNext = false; Rebuild(); return; }
            if (holder != null) holder.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
            if (frameNext) { frameNext = false; FrameCamera(); }
        }

        static readonly Vector3 RigPosition = new Vector3(0f, -1000f, 0f);
    }
}
