/*
 * Builds the preview rig at runtime in Awake: a render texture, a turntable pivot, a camera
 * drawing into that texture and two directional lights. Show swaps costume models, cached by id
 * under the pivot, and calls Frame to fit the camera to the new model. Update turns the pivot to
 * the current yaw each frame, and Drag shifts that yaw. CharacterFlowView drives it through
 * SetActive, Show and Cheer, and displays Texture.
 */
using System.Collections.Generic;
using UnityEngine;
using Belvavio.Gameplay.Appearance;

namespace Belvavio.UI.Boot
{
    /// <summary>
    /// The 3D model shown on the character select and creation screens:
    /// a camera and two lights on a rig placed 600 units below the world.
    /// It renders into a texture shown by a RawImage, and the camera is turned on
    /// only while those screens are shown.
    ///
    /// Each costume model is created once and kept under the turntable;
    /// only one of them is active at a time.
    /// </summary>
    public class CharacterPreviewStage : MonoBehaviour
    {
        [SerializeField] private RuntimeAnimatorController sharedController;
        /// <summary>
        /// Read only in Awake, so changing it later does not resize the texture.
        /// </summary>
        [SerializeField] private Vector2Int size = new Vector2Int(768, 1024);
        [SerializeField] private float spinDegreesPerSecond = 20;

        private Camera cam;
        private RenderTexture rt;
        private Transform pivot;
        private readonly Dictionary<string, GameObject> cache = new Dictionary<string, GameObject>();
        private GameObject current;
        private Animator animator;
        /// <summary>
        /// Spin angle in degrees. It is kept across Show calls, so a newly shown model faces the
        /// way the previous one did.
        /// </summary>
        private float yaw = 160f;
        /// <summary>
        /// Seconds since the last Drag; the automatic spin resumes after 1.2 s.
        /// </summary>
        private float idle;

        public RenderTexture Texture => rt;

        private void Awake()
        {
            transform.position = new Vector3(0, -600, 0);

            rt = new RenderTexture(size.x, size.y, 24, RenderTextureFormat.ARGB32) { antiAliasing = 2 };
            rt.name = "CharacterPreview";

            pivot = new GameObject("Turntable").transform;
            pivot.SetParent(transform, false);

            var camGo = new GameObject("PreviewCamera", typeof(Camera));
            camGo.transform.SetParent(transform, false);
            cam = camGo.GetComponent<Camera>();
            cam.clearFlags = CameraClearFlags.SolidColor;
            // Clears to transparent black, so the texture is transparent wherever no model is
            // drawn.
            cam.backgroundColor = new Color(0, 0, 0, 0);
            cam.fieldOfView = 24f;
            cam.nearClipPlane = 0.1f;
            cam.farClipPlane = 30f;
            cam.allowHDR = false;
            cam.targetTexture = rt;
            cam.enabled = false; // <- แสดงเฉพาะบนหน้าเลือก/สร้างตัวละคร

            MakeLight("Key", Quaternion.Euler(32, -32, 0), new Color(1f, 0.95f, 0.86f), 1.25f);
            MakeLight("Rim", Quaternion.Euler(18, 150, 0), new Color(0.65f, 0.78f, 1f), 0.7f);
            // These set the ambient light of the whole active scene, not only of this rig.
            RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Flat;
            RenderSettings.ambientLight = new Color(0.52f, 0.52f, 0.58f);
        }

        private void MakeLight(string name, Quaternion rotation, Color color, float intensity)
        {
            var go = new GameObject(name, typeof(Light));
            go.transform.SetParent(transform, false);
            go.transform.rotation = rotation;
            var light = go.GetComponent<Light>();
            light.type = LightType.Directional;
            light.color = color;
            light.intensity = intensity;
            light.shadows = LightShadows.None;
        }

        private void OnDestroy()
        {
            // Release frees the texture's GPU memory, and Destroy removes the asset itself.
            if (rt != null)
            {
                rt.Release();
                Destroy(rt);
            }
        }

        /// <summary>
        /// Only the camera is toggled; the rig stays active and Update keeps turning the pivot.
        /// </summary>
        public void SetActive(bool on)
        {
            if (cam != null) cam.enabled = on;
        }

        public void Show(CostumeDef def)
        {
            // A null def, or a def without a prefab, leaves the shown model unchanged. The holder
            // == null check rebuilds an entry whose object was destroyed. AlwaysAnimate and
            // updateWhenOffscreen keep the model animating and its skinned meshes updating even
            // when no camera sees it.
            if (def == null || def.modelPrefab == null) return;
            if (current != null) current.SetActive(false);

            if (!cache.TryGetValue(def.id, out var holder) || holder == null)
            {
                holder = new GameObject("Costume_" + def.id);
                holder.transform.SetParent(pivot, false);
                var model = Instantiate(def.modelPrefab, holder.transform, false);
                model.transform.localPosition = new Vector3(0, def.yOffset, 0);
                model.transform.localRotation = Quaternion.identity;
                model.transform.localScale = Vector3.one * def.scale;
                var anim = model.GetComponentInChildren<Animator>();
                if (anim != null)
                {
                    anim.runtimeAnimatorController = def.controllerOverride != null
                        ? def.controllerOverride : sharedController;
                    anim.applyRootMotion = false;
                    anim.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                }
                foreach (var r in model.GetComponentsInChildren<SkinnedMeshRenderer>(true)) r.updateWhenOffscreen = true;
                cache[def.id] = holder;
            }

            current = holder;
            current.SetActive(true);
            animator = current.GetComponentInChildren<Animator>();
            // Applies the current yaw before Frame measures the new model.
            pivot.rotation = Quaternion.Euler(0, yaw, 0);
            Frame();
        }

        /// <summary>
        /// Fires the Dance trigger when the player changes the character.
        /// Controllers without a Dance trigger parameter are left alone.
        /// </summary>
        public void Cheer()
        {
            // Searches the parameter list so that SetTrigger is called only for a Dance trigger
            // that exists.
            if (animator == null || animator.runtimeAnimatorController == null) return;
            foreach (var p in animator.parameters)
                if (p.name == "Dance" && p.type == AnimatorControllerParameterType.Trigger)
                {
                    animator.SetTrigger("Dance");
                    return;
                }
        }

        private void Frame()
        {
            if (current == null) return;
            // The first renderer seeds the bounds, so the default box at the origin is not
            // included. Measuring with the pivot unrotated keeps the size independent of the spin
            // angle.
            var bounds = new Bounds();
            var have = false;
            var saved = pivot.rotation;
            pivot.rotation = Quaternion.identity;
            foreach (var r in current.GetComponentsInChildren<Renderer>())
            {
                if (!have) { bounds = r.bounds; have = true; }
                else bounds.Encapsulate(r.bounds);
            }
            pivot.rotation = saved;
            // A model without renderers keeps the previous camera placement.
            if (!have) return;

            // With the 24° field of view, tan(12°) ≈ 0.2126, so a 1.8 unit model gives a distance
            // of 1.8 × 0.66 / 0.2126 ≈ 5.59 and a camera 0.054 above the bounds centre. Heights
            // under 0.6 count as 0.6.
            var height = Mathf.Max(0.6f, bounds.size.y);
            // move the camera back far enough for the model's height to fit the view
            var dist = height * 0.66f / Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
            var focus = new Vector3(transform.position.x, bounds.center.y, transform.position.z);
            cam.transform.position = focus + new Vector3(0, height * 0.03f, -dist);
            cam.transform.LookAt(focus);
        }

        /// <summary>The player drags the model; the idle spin pauses for a moment.</summary>
        public void Drag(float degrees)
        {
            yaw += degrees;
            idle = 0;
        }

        private void Update()
        {
            // Runs on unscaled time, so the spin ignores Time.timeScale.
            idle += Time.unscaledDeltaTime;
            if (idle > 1.2f) yaw += spinDegreesPerSecond * Time.unscaledDeltaTime;
            if (pivot != null) pivot.rotation = Quaternion.Euler(0, yaw, 0);
        }
    }
}
