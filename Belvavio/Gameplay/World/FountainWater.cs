using UnityEngine;

namespace Belvavio.Gameplay.World
{
    /// <summary>
    /// The Moon Fountain pool.
    ///
    /// This feeds the water shader its glow and rain values, so its ripples reflect
    /// the weather: rain feeds the ripple, and the fountain lights as night comes on.
    /// Wind-blown particles are swept by the wind.
    /// </summary>
    public class FountainWater : MonoBehaviour
    {
        static readonly int GlowId = Shader.PropertyToID("_Glow");
        static readonly int RainId = Shader.PropertyToID("_Rain");
        static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");

        /// <summary>
        /// Renderer.material gives each renderer its own material copy. Those copies are destroyed
        /// in OnDestroy.
        /// </summary>
        [SerializeField] Renderer[] water = new Renderer[0];
        [SerializeField] ParticleSystem[] windBlown = new ParticleSystem[0];
        [SerializeField] float windPush = 1.6f;

        [SerializeField] ParticleSystem rainRipples;
        [SerializeField] ParticleSystem nightWisps;

        [SerializeField] ParticleSystemRenderer[] droplets = new ParticleSystemRenderer[0];
        // Held back so the blue of a pale drop still reads against a lit sky rather than
        // washing out to white while the ground around it is in night.
        [SerializeField] Color nightTint = new Color(0.42f, 0.55f, 0.75f, 1f);
        [SerializeField] Color glowColor = new Color(0.3f, 0.85f, 1f, 1f);

        [SerializeField] Light glowLight;
        [SerializeField] float glowLightIntensity = 2.5f;

        Material[] waterMats;
        Material[] dropMats;
        Color[] dropBase;

        void Awake()
        {
            // The index matches water, and a slot stays null for a missing renderer.
            waterMats = new Material[water.Length];
            for (int i = 0; i < water.Length; i++)
                if (water[i] != null) waterMats[i] = water[i].material;

            dropMats = new Material[droplets.Length];
            dropBase = new Color[droplets.Length];
            for (int i = 0; i < droplets.Length; i++)
            {
                if (droplets[i] == null) continue;
                dropMats[i] = droplets[i].material;
                // A shader without _BaseColor gets white as its base, so the tint acts on white.
                dropBase[i] = dropMats[i].HasProperty(BaseColorId)
                    ? dropMats[i].GetColor(BaseColorId) : Color.white;
            }
        }

        void OnDestroy()
        {
            if (waterMats != null)
                foreach (var m in waterMats) if (m != null) Destroy(m);
            if (dropMats != null)
                foreach (var m in dropMats) if (m != null) Destroy(m);
        }

        void Update()
        {
            float night = WorldClock.Instance != null ? WorldClock.Instance.Night : 0f;
            float wetness = WeatherSystem.Instance != null ? WeatherSystem.Instance.Wetness : 0f;

            // Glow and rain pass straight through from 0 to 1.
            for (int i = 0; i < waterMats.Length; i++)
            {
                if (waterMats[i] == null) continue;
                waterMats[i].SetFloat(GlowId, night);
                waterMats[i].SetFloat(RainId, wetness);
            }

            // Droplets come up with night (their base colour is modulated, not the
            // particle colour, because the shader's own tint lives in the material).
            Color dropTint = Color.Lerp(Color.white, nightTint, night);
            for (int i = 0; i < dropMats.Length; i++)
            {
                if (dropMats[i] == null) continue;
                // At full night a drop takes nightTint over its base colour plus a quarter of
                // glowColor. Alpha is then reset so the added glow does not make drops more
                // opaque.
                Color c = dropBase[i] * dropTint + glowColor * (night * 0.25f);
                c.a = dropBase[i].a;   // keep the drops translucent
                dropMats[i].SetColor(BaseColorId, c);
            }

            if (glowLight != null)
            {
                // The light is switched off below 0.03 night rather than left on at near-zero
                // intensity.
                glowLight.enabled = night > 0.03f;
                glowLight.intensity = glowLightIntensity * night;
            }

            Vector3 dir = WindField.Direction * (WindField.Strength(transform.position) * windPush);
            for (int i = 0; i < windBlown.Length; i++)
            {
                if (windBlown[i] == null) continue;
                var force = windBlown[i].forceOverLifetime;
                force.enabled = true;
                // Y is zeroed and the space is world, so the wind pushes only sideways, however
                // the fountain is turned.
                force.space = ParticleSystemSimulationSpace.World;
                force.x = dir.x;
                force.y = 0f;
                force.z = dir.z;
            }

            // Rain is there, it is just otherwise invisible: a light rain's per-drop
            // spots are too small on screen to carry the scene on their own.
            if (rainRipples != null)
            {
                var e = rainRipples.emission;
                // Full wetness gives 45 ripples per second, and dry weather gives none.
                e.rateOverTime = wetness * 45f;
            }
            if (nightWisps != null)
            {
                var e = nightWisps.emission;
                // Full night gives 7 wisps per second.
                e.rateOverTime = night * 7f;
            }
        }
    }
}
