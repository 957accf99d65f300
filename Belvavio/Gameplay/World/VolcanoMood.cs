using UnityEngine;

namespace Belvavio.Gameplay.World
{
    /// <summary>
    /// The volcano's way of being volcanic without a line of terrain shader work:
    /// a deep ember fog and a grade that quietly turns the whole palette hot. It
    /// runs late (LateUpdate) on top of <see cref="SkyController"/>'s day colors,
    /// tints toward embers, pulses the lava emission, and restores the lava
    /// materials' emission when this map goes.
    /// </summary>
    [DefaultExecutionOrder(-20)]
    public sealed class VolcanoMood : MonoBehaviour
    {
        // Fog: how hot it is at your feet. At night it settles but never
        // vanishes — a lit crater is the point.
        [SerializeField] private Color fogTint = new Color(0.34f, 0.14f, 0.08f);
        /// <summary>
        /// 0 keeps the fog color that is already set; 1 replaces it entirely with the ember tint.
        /// </summary>
        [SerializeField, Range(0f, 1f)] private float fogTintAmount = 0.7f;
        [SerializeField] private float fogStart = 30f;
        [SerializeField] private float fogEnd = 260f;

        // Ambient grade: red up, blue down, then brightened back, so it reads as
        // a warmer light rather than a darker, dirtier one.
        [SerializeField] private Color ambientTint = new Color(1.18f, 0.85f, 0.75f);
        [SerializeField] private float ambientMul = 1.45f;
        [SerializeField] private float sunMul = 0.95f;

        // The lava pools: dimmer in daylight, their emission rising once it is
        // actually dark.
        [SerializeField] private Material[] lumeMaterials = new Material[0];
        [SerializeField] private Color[] lumeBase = new Color[0];
        [SerializeField] private float lumeDay = 0.8f;
        [SerializeField] private float lumeNight = 1.8f;
        [SerializeField, Range(0f, 1f)] private float pulse = 0.14f;

        private static readonly int EmissionId = Shader.PropertyToID("_EmissionColor");

        /// <summary>
        /// Takes the current emission as the baseline to scale and later restore. It must run
        /// before LateUpdate has scaled these materials, or the baseline would include that
        /// scaling. Materials without _EmissionColor get black, which stays black at any scale.
        /// </summary>
        public void Configure(Material[] mats)
        {
            lumeMaterials = mats;
            lumeBase = new Color[mats.Length];
            for (int i = 0; i < mats.Length; i++)
                lumeBase[i] = mats[i] != null && mats[i].HasProperty(EmissionId)
                    ? mats[i].GetColor(EmissionId) : Color.black;
        }

        // Shared materials keep edits after play, so put the original emission back.
        private void OnDestroy()
        {
            // The shorter length guards against inspector arrays of different sizes.
            int n = Mathf.Min(lumeMaterials.Length, lumeBase.Length);
            for (int i = 0; i < n; i++)
                if (lumeMaterials[i] != null)
                    lumeMaterials[i].SetColor(EmissionId, lumeBase[i]);
        }

        private void LateUpdate()
        {
            float night = SkyController.Instance != null ? SkyController.Instance.NightFactor : 0f;

            // Fog
            Color fog = fogTint * Mathf.Lerp(1f, 0.4f, night);
            RenderSettings.fogColor = Color.Lerp(RenderSettings.fogColor, fog, fogTintAmount);
            RenderSettings.fogStartDistance = fogStart;
            RenderSettings.fogEndDistance = fogEnd;

            // Ambient and sun — multiply the SkyController's fresh values, so
            // this never compounds from frame to frame.
            RenderSettings.ambientSkyColor = Tint(RenderSettings.ambientSkyColor);
            RenderSettings.ambientEquatorColor = Tint(RenderSettings.ambientEquatorColor);
            RenderSettings.ambientGroundColor = Tint(RenderSettings.ambientGroundColor);
            if (RenderSettings.sun != null) RenderSettings.sun.intensity *= sunMul;

            // Lava emission: night level, plus a slow heartbeat so the crater
            // looks alive rather than merely lit.
            float k = Mathf.Lerp(lumeDay, lumeNight, Mathf.SmoothStep(0f, 1f, night));
            // Ranges over about 0.81..1.19 with pulse 0.14. Uses scaled time, so the heartbeat
            // freezes when the time scale is 0.
            float beat = 1f + pulse * Mathf.Sin(Time.time * 1.1f) + 0.05f * Mathf.Sin(Time.time * 3.3f);

            int n = Mathf.Min(lumeMaterials.Length, lumeBase.Length);
            for (int i = 0; i < n; i++)
                if (lumeMaterials[i] != null)
                    lumeMaterials[i].SetColor(EmissionId, lumeBase[i] * (k * beat));
        }

        /// <summary>
        /// With the defaults, channels are scaled by red 1.711, green 1.2325 and blue 1.0875, so
        /// every channel still ends up brighter.
        /// </summary>
        private Color Tint(Color c)
            => new Color(c.r * ambientTint.r, c.g * ambientTint.g, c.b * ambientTint.b, c.a) * ambientMul;
    }
}
