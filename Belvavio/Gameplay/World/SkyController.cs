/*
 * Each LateUpdate reads the world clock's hour and the weather system's blend weights, turns them
 * into daylight, golden-hour, night and overcast factors, and sets from them the sun and moon
 * lights, trilight ambient colours, linear fog, skybox parameters, night glow of registered
 * materials and lamps, particle emission rates and the fade of star, moon and aurora renderers.
 * Awake clones the skybox material, so per-frame SetFloat calls change the copy and not the asset,
 * and it fixes the ambient and fog modes. Configure fills references and captures each glow
 * material's emission colour and each lamp's intensity as full-night values, which OnDestroy
 * writes back. The lightning flash is advanced before any lighting is computed, so a strike
 * brightens sun, moon, ambient and skybox in the same frame.
 */
using Belvavio.Core.World;
using UnityEngine;

namespace Belvavio.Gameplay.World
{
    /// <summary>
    /// Drives the lighting, sky, fog and weather particles off the world clock
    /// and the weather system. Recomputed every frame — the scene builder only
    /// wires references.
    /// </summary>
    [DefaultExecutionOrder(-30)]
    public class SkyController : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only while it still points at this component, so
        /// the most recent Awake wins.
        /// </summary>
        public static SkyController Instance { get; private set; }

        /// <summary>1 at deep night — drives the glow of lamps and lit windows.</summary>
        public float NightFactor { get; private set; }

        [Header("Lights")]
        [SerializeField] private Light sun;
        [SerializeField] private Light moon;
        /// <summary>
        /// Also orients the moon, which sits 160 degrees of yaw away from the sun.
        /// </summary>
        [SerializeField] private float sunYaw = -35f;
        /// <summary>
        /// Sun intensity at full daylight before the overcast reduction and the lightning flash are
        /// applied.
        /// </summary>
        [SerializeField] private float sunMaxIntensity = 1.05f;
        [SerializeField] private float moonIntensity = 0.42f;

        [Header("Sky & fog")]
        [SerializeField] private Material skybox;
        /// <summary>
        /// Clear-weather fog distances; wetness or storm pull them toward 30 and 220.
        /// </summary>
        [SerializeField] private float fogStart = 190f;
        [SerializeField] private float fogEnd = 430f;

        [Header("Night glow (filled by the scene builder)")]
        [SerializeField] private Material[] nightMaterials = new Material[0];
        /// <summary>
        /// Full-night emission per material, scaled each frame between 12% and 100%.
        /// </summary>
        [SerializeField] private Color[] nightEmission = new Color[0];
        [SerializeField] private Light[] nightLights = new Light[0];
        /// <summary>
        /// Full-night intensity per lamp, multiplied by the glow factor each frame.
        /// </summary>
        [SerializeField] private float[] nightLightIntensity = new float[0];

        [Header("Particles")]
        [SerializeField] private ParticleSystem rain;
        [SerializeField] private ParticleSystem petals;
        [SerializeField] private ParticleSystem fireflies;
        [SerializeField] private ParticleSystem motes;

        [Header("Sky objects")]
        [SerializeField] private Renderer stars;
        [SerializeField] private Renderer[] moons = new Renderer[0];
        [SerializeField] private Renderer[] aurora = new Renderer[0];

        /// <summary>
        /// Used by Fade to set a per-renderer tint through the shared property block.
        /// </summary>
        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        private static readonly int EmissionId = Shader.PropertyToID("_EmissionColor");

        // day → golden → night palette
        private static readonly Color SunNoon = new Color(1f, 0.96f, 0.88f);
        private static readonly Color SunGold = new Color(1f, 0.64f, 0.38f);
        /// <summary>
        /// Sky, Eq and Gr colours feed the trilight ambient's sky, equator and ground slots.
        /// </summary>
        private static readonly Color SkyDay = new Color(0.50f, 0.60f, 0.80f);
        private static readonly Color EqDay = new Color(0.56f, 0.56f, 0.53f);
        private static readonly Color GrDay = new Color(0.34f, 0.32f, 0.28f);
        private static readonly Color SkyGold = new Color(0.78f, 0.58f, 0.66f);
        private static readonly Color EqGold = new Color(0.90f, 0.58f, 0.45f);
        private static readonly Color GrGold = new Color(0.36f, 0.28f, 0.26f);
        private static readonly Color SkyNight = new Color(0.20f, 0.22f, 0.46f);
        private static readonly Color EqNight = new Color(0.17f, 0.17f, 0.34f);
        private static readonly Color GrNight = new Color(0.09f, 0.09f, 0.16f);
        /// <summary>
        /// Target colour for overcast, dimmed to 35% at night and full at day.
        /// </summary>
        private static readonly Color Grey = new Color(0.50f, 0.53f, 0.57f);
        private static readonly Color FogDay = new Color(0.72f, 0.80f, 0.90f);
        private static readonly Color FogGold = new Color(0.94f, 0.68f, 0.58f);
        private static readonly Color FogNight = new Color(0.11f, 0.12f, 0.26f);

        // web and mobile can't afford full particle budgets
        private static readonly float FxScale = Application.platform == RuntimePlatform.WebGLPlayer ? 0.4f :
            Application.isMobilePlatform ? 0.6f : 1f;

        /// <summary>
        /// One block reused by every Fade call; GetPropertyBlock refills it from the renderer
        /// first, so no values carry over between renderers.
        /// </summary>
        private MaterialPropertyBlock block;
        /// <summary>
        /// Flash strength from 1 down to 0, decaying at 6 per second, so a strike fades in about a
        /// sixth of a second.
        /// </summary>
        private float flash;
        /// <summary>
        /// Seconds until the next strike; it counts down only while the storm weight is at least
        /// 0.5.
        /// </summary>
        private float nextFlash = 6f;

        private void Awake()
        {
            Instance = this;
            block = new MaterialPropertyBlock();
            if (skybox != null)
            {
                // Cloning here means the material changed every frame is a runtime copy that play
                // mode can discard.
                skybox = new Material(skybox);
                RenderSettings.skybox = skybox;
            }
            if (sun != null)
            {
                RenderSettings.sun = sun;
            }

            // Trilight is what makes the sky, equator and ground ambient colours set in LateUpdate
            // take effect.
            RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Trilight;
            RenderSettings.fog = true;
            RenderSettings.fogMode = FogMode.Linear;

            // Runs once; the petals' sideways velocity is overwritten every frame in LateUpdate,
            // while the upward 0.12 set here stays.
            GlowDustInsteadOfPetals();
        }

        /// <summary>
        /// The petals borrow the glowing dust material of the motes, recoloured
        /// cyan-to-violet, and drift slowly upward instead of tumbling.
        /// </summary>
        private void GlowDustInsteadOfPetals()
        {
            if (petals == null)
            {
                return;
            }
            ParticleSystemRenderer mine = petals.GetComponent<ParticleSystemRenderer>();
            if (motes != null && mine != null)
            {
                ParticleSystemRenderer theirs = motes.GetComponent<ParticleSystemRenderer>();
                if (theirs != null)
                {
                    // The same material instance is assigned, so petals and motes render with one
                    // shared material.
                    mine.sharedMaterial = theirs.sharedMaterial;
                }
            }

            var main = petals.main;
            main.startSize = new ParticleSystem.MinMaxCurve(0.16f, 0.36f);
            // Zero start rotation together with rotation over lifetime turned off keeps the dust
            // from spinning.
            main.startRotation = 0f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(7f, 11f);
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(0.45f, 1f, 0.90f, 0.9f), new Color(0.8f, 0.55f, 1f, 0.9f));
            var vel = petals.velocityOverLifetime;
            vel.y = new ParticleSystem.MinMaxCurve(0.12f);
            var rot = petals.rotationOverLifetime;
            rot.enabled = false;
        }

        private void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }
            // these materials are scene assets — don't leave them glowing in
            // the editor after play stops
            int count = Mathf.Min(nightMaterials.Length, nightEmission.Length);
            for (int i = 0; i < count; i++)
            {
                if (nightMaterials[i] != null)
                {
                    nightMaterials[i].SetColor(EmissionId, nightEmission[i]);
                }
            }
        }

        private void LateUpdate()
        {
            WorldClock clock = WorldClock.Instance;
            WeatherSystem weather = WeatherSystem.Instance;

            // Without a clock the sky holds at noon.
            float hours = clock != null ? clock.Hours : 12f;
            float day = WorldTime.Daylight(hours);
            float gold = WorldTime.GoldenHour(hours);
            // Night is the complement of daylight, so the day and night terms below always sum to
            // one.
            float night = 1f - day;

            float overcast = weather != null ? weather.Overcast : 0f;
            float wet = weather != null ? weather.Wetness : 0f;
            // With snow at 0, every snow term below reduces to its non-snow value, for example
            // Lerp(x, 2, 0) = x for the fog start.
            float snow = 0f; // no weather schedule makes snow
            float storm = weather != null ? weather.Weight(Weather.Storm) : 0f;
            float petalWeight = weather != null ? weather.Weight(Weather.PetalBreeze) : 0f;
            // Without a weather system the weather counts as fully clear, so the aurora can still
            // appear.
            float clearWeather = weather != null ? weather.Weight(Weather.Clear) : 1f;

            // Overcast adds up to a quarter at full day: noon with full overcast gives 0.25, and
            // deep night gives 1 whatever the weather.
            NightFactor = Mathf.Clamp01(night + overcast * 0.25f * day);

            UpdateLightning(storm);

            if (sun != null)
            {
                // Hour 6 maps to 0 degrees, 12 to 90 and 18 to 180; an hour of 0 gives -90, which
                // the clamp lifts to -20, just below the horizon.
                float sunAngle = (WorldTime.Wrap(hours) - 6f) / 12f * 180f;
                sun.transform.rotation = Quaternion.Euler(
                    Mathf.Clamp(sunAngle, -20f, 200f), sunYaw, 0f);
                sun.color = Color.Lerp(SunNoon, SunGold, gold);
                // Example: full day with full overcast gives 1.05 × 0.35 ≈ 0.37, and a full flash
                // adds 1.6 on top.
                sun.intensity = sunMaxIntensity * day * (1f - 0.65f * overcast)
                    + flash * 1.6f;
                sun.shadowStrength = Mathf.Lerp(0.85f, 0.35f, overcast);
                // Below 0.01 the light is switched off rather than left to render at near-zero
                // intensity.
                sun.enabled = sun.intensity > 0.01f;
            }
            if (moon != null)
            {
                moon.transform.rotation = Quaternion.Euler(42f, sunYaw + 160f, 0f);
                moon.intensity = moonIntensity * night * (1f - 0.55f * overcast)
                    + flash * 0.8f;
                moon.enabled = moon.intensity > 0.01f;
            }

            // Blends night to day by daylight, then pulls toward the golden colour by part of the
            // golden-hour weight.
            Color sky = Color.Lerp(Color.Lerp(SkyNight, SkyDay, day), SkyGold, gold * 0.55f);
            Color eq = Color.Lerp(Color.Lerp(EqNight, EqDay, day), EqGold, gold * 0.55f);
            Color gr = Color.Lerp(Color.Lerp(GrNight, GrDay, day), GrGold, gold * 0.6f);
            Color greyed = Grey * Mathf.Lerp(0.35f, 1f, day);
            sky = Color.Lerp(sky, greyed, overcast * 0.7f);
            Color eqFinal = Color.Lerp(eq, greyed * 0.95f, overcast * 0.6f);
            // The flash tints the sky and equator ambient but leaves the ground colour alone.
            Color lightning = flash * new Color(0.6f, 0.65f, 0.9f);

            RenderSettings.ambientSkyColor = sky + lightning;
            RenderSettings.ambientEquatorColor = eqFinal + lightning * 0.6f;
            RenderSettings.ambientGroundColor = gr;

            Color fog = Color.Lerp(Color.Lerp(FogNight, FogDay, day), FogGold, gold * 0.7f);
            fog = Color.Lerp(fog, greyed, Mathf.Max(overcast * 0.6f, snow * 0.8f));
            RenderSettings.fogColor = fog;
            // The heavier of wetness and storm sets the fog; at 1 the fog starts at 30 and ends at
            // 220.
            float fogK = Mathf.Max(wet, storm);
            RenderSettings.fogStartDistance = Mathf.Lerp(
                Mathf.Lerp(fogStart, 30f, fogK), 2f, snow);
            RenderSettings.fogEndDistance = Mathf.Lerp(
                Mathf.Lerp(fogEnd, 220f, fogK), 55f, snow);

            if (skybox != null)
            {
                // Exposure runs from 0.18 at night to 1.25 at day, loses up to 35% to overcast and
                // gains the whole flash.
                skybox.SetFloat("_Exposure", Mathf.Lerp(0.18f, 1.25f, day) * (1f - 0.35f * overcast) + flash);
                skybox.SetColor("_SkyTint", Color.Lerp(
                    new Color(0.30f, 0.18f, 0.55f),
                    Color.Lerp(new Color(0.52f, 0.55f, 0.62f), Grey, overcast), day));
                skybox.SetFloat("_AtmosphereThickness", Mathf.Lerp(0.9f, 1.9f, gold) + overcast * 0.6f);
                // Tying the skybox ground to the fog colour keeps the horizon in step with the
                // fog.
                skybox.SetColor("_GroundColor", fog * 0.8f);
            }

            // night glow: lamps, windows, villages, portal — blue-hour onset so
            // the scene already glows at sunset, and overcast brings it on earlier
            float glow = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((NightFactor - 0.15f) / 0.5f));
            int emissiveCount = Mathf.Min(nightMaterials.Length, nightEmission.Length);
            for (int i = 0; i < emissiveCount; i++)
            {
                if (nightMaterials[i] != null)
                {
                    // Emission never drops below 12% of the captured colour, even at noon.
                    nightMaterials[i].SetColor(EmissionId,
                        nightEmission[i] * Mathf.Lerp(0.12f, 1f, glow));
                }
            }
            int lightCount = Mathf.Min(nightLights.Length, nightLightIntensity.Length);
            for (int i = 0; i < lightCount; i++)
            {
                if (nightLights[i] == null)
                {
                    continue;
                }
                nightLights[i].intensity = nightLightIntensity[i] * glow;
                // Lamps turn off entirely once glow falls to 0.02 or below.
                nightLights[i].enabled = glow > 0.02f;
            }

            // wind follows the travelling front, weather by weather
            Vector3 wind = WindField.Direction * WindField.Base;
            // As the storm weight rises, light rain gives way to the storm rate: wet 1 with storm
            // 0 gives 650, and storm 1 gives 1500.
            SetRate(rain, 650f * Mathf.Clamp01(wet - storm) + 1500f * storm);
            if (rain != null)
            {
                var v = rain.velocityOverLifetime;
                v.x = new ParticleSystem.MinMaxCurve(wind.x * 9f);
                v.z = new ParticleSystem.MinMaxCurve(wind.z * 9f);
            }

            // 160 per unit of petal-breeze weight plus a daytime trickle of 4 that vanishes when
            // fully wet.
            SetRate(petals, 160f * petalWeight + 4f * day * (1f - wet));
            if (petals != null)
            {
                // wind carries the blossoms
                var v = petals.velocityOverLifetime;
                v.x = new ParticleSystem.MinMaxCurve(wind.x * 3.5f);
                v.z = new ParticleSystem.MinMaxCurve(wind.z * 3.5f);
            }
            // Fireflies begin once night passes about 0.21 and reach the full rate from about
            // 0.93.
            SetRate(fireflies, 22f * Mathf.Clamp01(night * 1.4f - 0.3f) * (1f - wet));
            // Dust all day, thicker at night, damped by rain
            SetRate(motes, (3f + 7f * night) * (1f - 0.8f * wet));

            // Stars appear once night passes about 0.15, are fully visible from about 0.92 and are
            // hidden by full overcast.
            float starAlpha = Mathf.Clamp01(night * 1.3f - 0.2f) * (1f - overcast) * (1f - snow);
            Fade(stars, starAlpha);
            foreach (Renderer q in moons)
            {
                // Overcast dims the moons to 35% instead of hiding them.
                Fade(q, Mathf.Clamp01(night * 1.2f - 0.1f)
                    * Mathf.Lerp(0.35f, 1f, (1f - overcast) * (1f - snow)));
            }
            // Aurora — deep night and clear weather only, faint and drifting.
            float auroraAlpha = Mathf.Clamp01(night * 1.5f - 0.6f) * clearWeather * 0.55f;
            for (int i = 0; i < aurora.Length; i++)
            {
                if (aurora[i] == null)
                {
                    continue;
                }
                // A ±25% pulse with a 1.7-radian phase step per index keeps the aurora quads from
                // pulsing together.
                Fade(aurora[i], auroraAlpha
                    * (0.75f + 0.25f * Mathf.Sin(Time.time * 0.4f + i * 1.7f)));
                // The height swings between 48 and 72, the width is kept and the depth is fixed at
                // 1.
                aurora[i].transform.localScale = new Vector3(
                    aurora[i].transform.localScale.x,
                    60f + 12f * Mathf.Sin(Time.time * 0.25f + i), 1f);
            }
        }

        private void UpdateLightning(float storm)
        {
            // The flash decays every frame, so it still fades out after the storm weight drops.
            flash = Mathf.MoveTowards(flash, 0f, Time.deltaTime * 6f);
            if (storm < 0.5f)
            {
                return;
            }
            nextFlash -= Time.deltaTime;
            if (nextFlash > 0f)
            {
                return;
            }
            // A strike sets full flash, then the timer restarts at 0.18 s (30% chance, a double
            // strike) or at 4–11 s.
            flash = 1f;
            // occasional double strike, otherwise a longer pause
            nextFlash = Random.value < 0.3f ? 0.18f : Random.Range(4f, 11f);
        }

        private static void SetRate(ParticleSystem ps, float rate)
        {
            if (ps == null)
            {
                return;
            }
            var emission = ps.emission;
            // FxScale shrinks rates on web and mobile, and negative inputs are clamped to 0.
            emission.rateOverTime = Mathf.Max(0f, rate * FxScale);
            // Only ever starts a system; a zero rate stops new emission but lets live particles
            // finish.
            if (rate > 0.01f && !ps.isPlaying)
            {
                ps.Play();
            }
        }

        private void Fade(Renderer r, float alpha)
        {
            if (r == null)
            {
                return;
            }
            // Below 0.01 the renderer is disabled and no block is written.
            r.enabled = alpha > 0.01f;
            if (!r.enabled)
            {
                return;
            }
            r.GetPropertyBlock(block);
            // The base colour is read from the shared material each call, so the alpha scales the
            // authored alpha and does not compound from frame to frame.
            Color c = r.sharedMaterial != null && r.sharedMaterial.HasProperty(BaseColorId)
                ? r.sharedMaterial.GetColor(BaseColorId)
                : Color.white;
            c.a *= alpha;
            block.SetColor(BaseColorId, c);
            r.SetPropertyBlock(block);
        }

        public void Configure(Light sunLight, Light moonLight, Material sky, ParticleSystem rainPs,
            ParticleSystem petalPs, ParticleSystem fireflyPs, ParticleSystem motePs,
            Renderer starField, Renderer[] moonQuads, Renderer[] auroraQuads,
            Material[] glowMats, Light[] lamps)
        {
            // The arrays are stored by reference; glowMats and lamps are read for their Length, so
            // passing null for either throws.
            sun = sunLight;
            moon = moonLight;
            skybox = sky;
            rain = rainPs;
            petals = petalPs;
            fireflies = fireflyPs;
            motes = motePs;
            stars = starField;
            moons = moonQuads;
            aurora = auroraQuads;
            nightMaterials = glowMats;
            // Captures each material's current emission as its full-night value; materials without
            // _EmissionColor get black and never glow.
            nightEmission = new Color[glowMats.Length];
            for (int i = 0; i < glowMats.Length; i++)
            {
                nightEmission[i] = glowMats[i] != null && glowMats[i].HasProperty(EmissionId)
                    ? glowMats[i].GetColor(EmissionId)
                    : Color.black;
            }
            nightLights = lamps;
            // Captures each lamp's intensity at the moment of the call as its full-night
            // intensity, with 0 for null entries.
            nightLightIntensity = new float[lamps.Length];
            for (int i = 0; i < lamps.Length; i++)
            {
                nightLightIntensity[i] = lamps[i] != null ? lamps[i].intensity : 0f;
            }
        }
    }
}
