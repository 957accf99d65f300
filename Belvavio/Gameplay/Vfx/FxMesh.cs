using UnityEngine;
using UnityEngine.Rendering;

namespace Belvavio.Gameplay.Vfx
{
    /// <summary>
    /// A one-shot mesh effect. After delay, over life seconds, it scales from scaleFrom to scaleTo,
    /// spins and fades its tint, and it stays hidden outside that window. Enabling it restarts the
    /// clock, so a reused object replays from the start.
    /// </summary>
    public sealed class FxMesh : MonoBehaviour
    {
        public float delay;
        public float life = 1f;
        public Vector3 scaleFrom = Vector3.one;
        public Vector3 scaleTo = Vector3.one;
        public Color color = Color.white;
        [Range(0.001f, 1f)] public float fadeInFrac = 0.12f;
        [Range(0f, 1f)] public float fadeOutFrac = 0.5f;
        public bool easeOutScale = true;
        public Vector3 spin;
        public Vector3 baseEuler;

        public float TotalTime
        {
            get { return delay + life; }
        }

        /// <summary>
        /// AddComponent runs Awake immediately, and Awake already finds the MeshRenderer added just
        /// before. The later assignment sets the same renderer again.
        /// </summary>
        public static FxMesh Create(Transform parent, string name, Mesh mesh, Material mat)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;
            mr.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            mr.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            var fx = go.AddComponent<FxMesh>();
            fx.mr = mr;
            return fx;
        }

        private MeshRenderer mr;
        private MaterialPropertyBlock mpb;
        private float t;
        private static readonly int TintId = Shader.PropertyToID("_TintColor");

        private void Awake()
        {
            if (mr == null) mr = GetComponent<MeshRenderer>();
            mpb = new MaterialPropertyBlock();
        }

        private void OnEnable()
        {
            if (mpb == null) mpb = new MaterialPropertyBlock();
            // Restarting at 0 and evaluating at once means a re-enabled object does not show its
            // last frame.
            t = 0f;
            Evaluate();
        }

        private void Update()
        {
            t += Time.deltaTime;
            Evaluate();
        }

        private void Evaluate()
        {
            if (mr == null) return;
            float local = t - delay;
            // Before delay or after delay+life the renderer is turned off instead of drawn at zero
            // alpha.
            if (local < 0f || local > life)
            {
                if (mr.enabled) mr.enabled = false;
                return;
            }
            if (!mr.enabled) mr.enabled = true;

            float u = local / Mathf.Max(0.0001f, life);
            // Ease-out scale: at u=0.5 the scale is 75% of the way to scaleTo.
            float scaleT = easeOutScale ? 1f - (1f - u) * (1f - u) : u;
            transform.localScale = Vector3.LerpUnclamped(scaleFrom, scaleTo, scaleT);
            // spin is in degrees per second and is applied after baseEuler.
            transform.localRotation = Quaternion.Euler(baseEuler) * Quaternion.Euler(spin * local);

            // With the defaults (0.12 in, 0.5 out), u=0.06 gives alpha 0.5, it is full from 0.12
            // to 0.5, and u=0.75 gives 0.5 again.
            float a = Mathf.Clamp01(u / fadeInFrac);
            if (u > fadeOutFrac) a *= 1f - (u - fadeOutFrac) / Mathf.Max(0.0001f, 1f - fadeOutFrac);
            // All four channels are scaled by alpha and then halved.
            var c = new Color(color.r * a, color.g * a, color.b * a, color.a * a) * 0.5f;
            // A property block tints this renderer alone and leaves the shared material unchanged.
            mr.GetPropertyBlock(mpb);
            mpb.SetColor(TintId, c);
            mr.SetPropertyBlock(mpb);
        }
    }
}
