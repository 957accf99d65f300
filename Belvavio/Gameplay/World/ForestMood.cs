using UnityEngine;

namespace Belvavio.Gameplay.World
{
    /// <summary>
    /// What the Belvavio Forest feels like, layered over every surface the scene
    /// shares instead of being baked per material.
    ///
    /// Haze fogs the whole scene with one colour so distance, the ground and the
    /// mountains all read as being inside the same air. Light shifts the ambient and
    /// the sun toward cool cyan so the cool-hearted mood carries across the world, not
    /// just the foreground. Night is when the glowing things come alight: it raises
    /// their emission and dims the general light, which is what makes a lit window
    /// stand out instead of the whole scene glowing.
    ///
    /// The scene's own moss, lichen and fiber tints are left exactly as authored, with
    /// their day and night pair; this only adds the cyan on top of them and reads the
    /// clock, so the two never fight over the same colour.
    /// </summary>
    [DefaultExecutionOrder(-20)]
    public sealed class ForestMood : MonoBehaviour
    {
        /// <summary>
        /// The material's emission colour property.
        /// </summary>
        static readonly int EmissionId = Shader.PropertyToID("_EmissionColor");

        [Header("Haze")]
        [SerializeField] Color fogTint = new Color(0.1f, 0.30f, 0.30f);
        [SerializeField, Range(0f, 1f)] float fogTintAmount = 0.65f;
        [SerializeField] float fogStart = 30f;
        [SerializeField] float fogEnd = 215f;

        [Header("Light")]
        [SerializeField] Color ambientTint = new Color(0.62f, 1f, 0.88f);
        [SerializeField] float ambientMul = 1.35f;
        [SerializeField] float sunMul = 0.95f;

        [Header("Glowing materials (their emission is driven here)")]
        [SerializeField] Material[] lumeMaterials = System.Array.Empty<Material>();
        [SerializeField] Color[] lumeBase = System.Array.Empty<Color>();
        [SerializeField] float lumeDay = 0.55f;
        [SerializeField] float lumeNight = 1.7f;
        [SerializeField, Range(0f, 1f)] float pulse = 0.12f;

        /// <summary>
        /// Captures each material's current emission as its base. A material that is null or has no
        /// emission property gets black, so it stays unlit. Call this before the first frame that
        /// drives the lights.
        /// </summary>
        public void Configure(Material[] mats)
        {
            lumeMaterials = mats;
            lumeBase = new Color[mats.Length];
            for (int i = 0; i < mats.Length; i++)
                lumeBase[i] = mats[i] != null && mats[i].HasProperty(EmissionId)
                    ? mats[i].GetColor(EmissionId) : Color.black;
        }

        /// <summary>
        /// Puts the captured emission back on the materials. They are the project's shared assets,
        /// so changes made to them in the editor stay in the asset after play.
        /// </summary>
        void OnDestroy()
        {
            // Both loops stop at the shorter array if the materials and base colours ever differ
            // in length.
            int n = Mathf.Min(lumeMaterials.Length, lumeBase.Length);
            for (int i = 0; i < n; i++)
                if (lumeMaterials[i] != null) lumeMaterials[i].SetColor(EmissionId, lumeBase[i]);
        }

        void LateUpdate()
        {
            float night = SkyController.Instance != null ? SkyController.Instance.NightFactor : 0f;

            // At full night the fog tint drops to 32% of its daytime brightness.
            Color fog = fogTint * Mathf.Lerp(1f, 0.32f, night);
            RenderSettings.fogColor = Color.Lerp(RenderSettings.fogColor, fog, fogTintAmount);
            RenderSettings.fogStartDistance = fogStart;
            RenderSettings.fogEndDistance = fogEnd;

            RenderSettings.ambientSkyColor = Tint(RenderSettings.ambientSkyColor);
            RenderSettings.ambientEquatorColor = Tint(RenderSettings.ambientEquatorColor);
            RenderSettings.ambientGroundColor = Tint(RenderSettings.ambientGroundColor);
            if (RenderSettings.sun != null) RenderSettings.sun.intensity *= sunMul;

            // SmoothStep keeps the glow slow at dusk and dawn. Worked example: from 0.55× at day
            // to 1.7× at full night.
            float lume = Mathf.Lerp(lumeDay, lumeNight, Mathf.SmoothStep(0f, 1f, night));
            // With a pulse of 0.12 the glow swings between 0.88× and 1.12× over about 4.5 seconds.
            float flicker = 1f + pulse * Mathf.Sin(Time.time * 1.4f);
            int count = Mathf.Min(lumeMaterials.Length, lumeBase.Length);
            for (int i = 0; i < count; i++)
                if (lumeMaterials[i] != null)
                    lumeMaterials[i].SetColor(EmissionId, lumeBase[i] * (lume * flicker));
        }

        Color Tint(Color c) => new Color(c.r * ambientTint.r, c.g * ambientTint.g, c.b * ambientTint.b, c.a)
                               * ambientMul;
    }
}
