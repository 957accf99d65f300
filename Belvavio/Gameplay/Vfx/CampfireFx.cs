/*
 * Builds a layered campfire effect at runtime and flickers a warm point light over it. Start
 * creates six particle systems under an inactive child holder, using the library's glow and smoke
 * assets, and adds a log pile. It then activates the holder, plays the systems and keeps them in
 * `systems`. It reuses or creates a child point light, and Update drives that light's intensity
 * and offset from Perlin noise shifted by a random seed. OnDisable stops and clears the stored
 * systems and OnEnable replays them; both do nothing until Start has filled the array. If the
 * library is missing, nothing is built and no light is set, so Update returns at once.
 */
using UnityEngine;

namespace Belvavio.Gameplay.Vfx
{
    /// <summary>
    /// Animated campfire combining: layered flame particles (core glow,
    /// main blaze, tongue licks), ash smoke, rising embers, a ground glow
    /// and a flickering warm point light — on logs and smoldering coals.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class CampfireFx : MonoBehaviour
    {
        /// <summary>
        /// Multiplies the sizes, speeds and offsets of every particle layer, the log dimensions and
        /// the light height. The ground glow's fixed 0.08 height is not scaled.
        /// </summary>
        [SerializeField]
        private float scale = 1.5f;

        /// <summary>
        /// Base intensity. Update multiplies it by 0.72 to 1.18, so the default 2.6 swings between
        /// about 1.87 and 3.07.
        /// </summary>
        [SerializeField]
        private float lightIntensity = 2.6f;

        /// <summary>
        /// Applied only once in Start, so later edits do not reach the light.
        /// </summary>
        [SerializeField]
        private float lightRange = 17f;

        /// <summary>
        /// Either a reused child light or one created in Start. It stays null when Start returns
        /// early, which makes Update skip.
        /// </summary>
        private Light fireLight;
        /// <summary>
        /// A random offset in 0 to 100 added to time so that several campfires don't flicker in
        /// step.
        /// </summary>
        private float seed;
        /// <summary>
        /// The six systems that OnEnable and OnDisable replay and clear. It is null until Start
        /// finishes building.
        /// </summary>
        private ParticleSystem[] systems;

        /// <summary>
        /// Color is a struct, so this returns a modified copy and the caller's color keeps its
        /// alpha.
        /// </summary>
        private static Color Al(Color c, float a)
        {
            c.a = a;
            return c;
        }

        private void Start()
        {
            seed = Random.value * 100f;
            var lib = VfxLibrary.Instance;
            // Returns before anything is created, leaving fireLight and systems null.
            if (lib == null || lib.glow == null || lib.smoke == null)
            {
                Debug.LogWarning("CampfireFx: VfxLibrary missing");
                return;
            }

            // Build inside an inactive holder so systems can't play before
            // they are fully configured.
            var holder = new GameObject("Fx");
            holder.SetActive(false);
            // Passing false keeps the holder at the campfire's local origin, so every At offset
            // below is relative to the campfire.
            holder.transform.SetParent(transform, false);
            Transform t = holder.transform;

            float s = scale;

            // --- Core glow: a small hot yellow-white lump in the middle ---
            var hot = new Color(1f, 0.95f, 0.65f);
            var flame = new Color(1f, 0.55f, 0.12f);
            var base0 = new Color(0.55f, 0.1f, 0.02f);

            var core = new Ps(t, "core", lib.glow)
                .Looping().Duration(1f).Rate(18f)
                .Life(0.35f, 0.5f).Speed(0f, 0.15f)
                .Size(1.1f * s, 1.5f * s)
                .Tint(Al(hot, 0.55f)).Max(20)
                .Sphere(0.12f * s, false)
                .LocalSpace()
                .SizeOver(1f, 0.6f)
                .FadeOut(0.1f, 0.5f);
            core.At(0f, 0.35f * s, 0f);

            // --- Main flames, tongues tapering from a rounded base ---
            var fl = new Ps(t, "flames", lib.glow)
                .Looping().Duration(1f).Rate(70f)
                .Life(0.45f, 0.8f).Speed(0.9f * s, 1.7f * s)
                .Size(0.5f * s, 0.8f * s)
                .Tint(Color.white).Max(90)
                .Up(5f, 0.3f * s)
                .Ramp(Al(hot, 0.9f), Al(flame, 0.75f), Al(base0, 0f))
                .SizeOver(1f, 0.2f)
                .Stretch(1.6f, 0.45f);
            fl.At(0f, 0.2f * s, 0f);

            // --- Tongue licks: thin, fast, reaching higher ---
            var tips = new Ps(t, "licks", lib.glow)
                .Looping().Duration(1f).Rate(14f)
                .Life(0.5f, 0.9f).Speed(1.6f * s, 2.6f * s)
                .Size(0.35f * s, 0.6f * s)
                .Tint(Color.white).Max(24)
                .Up(4f, 0.12f * s)
                .Ramp(Al(new Color(1f, 0.85f, 0.4f), 0.9f),
                    Al(flame, 0.6f), Al(base0, 0f))
                .SizeOver(1f, 0.1f)
                .Stretch(2.4f, 0.6f);
            tips.At(0f, 0.4f * s, 0f);

            // --- Embers: sparks leaping with turbulence ---
            var embers = new Ps(t, "embers", lib.glow)
                .Looping().Duration(1f).Rate(13f)
                .Life(1.6f, 3.2f).Speed(0.8f * s, 2f * s)
                .Size(0.045f * s, 0.1f * s)
                .Tint(new Color(1f, 0.75f, 0.3f, 1f),
                    new Color(1f, 0.5f, 0.15f, 1f)).Max(60)
                .Up(20f, 0.25f * s).Gravity(-0.08f)
                .FadeOut(0.03f, 0.5f);
            embers.At(0f, 0.5f * s, 0f);

            // The noise module is a struct that writes through to its particle system, so setting
            // its fields changes the embers without reassigning it.
            var noise = embers.system.noise;
            noise.enabled = true;
            noise.strength = 0.9f;
            noise.frequency = 0.7f;
            noise.scrollSpeed = 0.5f;

            // --- Ash smoke: soft, translucent, dark ---
            var sm = new Ps(t, "smoke", lib.smoke)
                .Looping().Duration(1f).Rate(5f)
                .Life(3.5f, 5.5f).Speed(0.6f * s, 1f * s)
                .Size(0.9f * s, 1.4f * s)
                .Tint(new Color(0.32f, 0.3f, 0.3f, 0.32f)).Max(30)
                .Up(9f, 0.3f * s)
                .SizeOver(0.5f, 2.6f)
                .SpinRate(-12f, 12f)
                .FadeOut(0.15f, 0.45f);
            sm.At(0f, 1.6f * s, 0f);

            // Weaker and slower than the embers' noise (strength 0.5 vs 0.9, frequency 0.25 vs
            // 0.7), so the smoke drifts instead of jittering.
            var sn = sm.system.noise;
            sn.enabled = true;
            sn.strength = 0.5f;
            sn.frequency = 0.25f;

            // --- Warm light bleed onto the ground ---
            var gg = new Ps(t, "groundGlow", lib.glow)
                .Looping().Duration(1f).Rate(3f)
                .Life(1.4f).Speed(0f, 0f)
                .Size(4.2f * s)
                .Tint(new Color(1f, 0.45f, 0.1f, 0.2f)).Max(6)
                .Horizontal()
                .FadeOut(0.3f, 0.5f);
            gg.At(0f, 0.08f, 0f);

            // Logs go under the still-inactive holder, so they appear in the same frame as the
            // particles.
            BuildLogs(t, s);

            systems = new[]
            {
                core.system, fl.system, tips.system, embers.system,
                sm.system, gg.system
            };

            // The holder is activated before Play is called, so the systems start from a live
            // hierarchy.
            holder.SetActive(true);
            foreach (var ps in systems)
            {
                ps.Play();
            }

            // Light
            var existing = transform.Find("~FireLight");
            // Only a direct child named "~FireLight" is found. If it has no Light component, a new
            // light object is created anyway.
            if (existing != null)
            {
                fireLight = existing.GetComponent<Light>();
            }
            if (fireLight == null)
            {
                var lgo = new GameObject("~FireLight");
                lgo.transform.SetParent(transform, false);
                // This is only the starting height. Update overwrites the position every frame
                // using the same 1.3 × scale height.
                lgo.transform.localPosition = new Vector3(0f, 1.3f * s, 0f);
                fireLight = lgo.AddComponent<Light>();
                fireLight.type = LightType.Point;
                // Warm orange campfire color.
                fireLight.color = new Color(1f, 0.6f, 0.28f);
                fireLight.shadows = LightShadows.None;
            }
            // Range is set on a reused light too, while type, color and shadows are set only on a
            // newly created one.
            fireLight.range = lightRange;
        }

        // Burning wood: a small stack of dark log cylinders with an
        // emissive coal lump smoldering between them.
        private static void BuildLogs(Transform parent, float s)
        {
            // Without the URP Lit shader no logs or coals are built, but the particles and light
            // still run.
            var lit = Shader.Find("Universal Render Pipeline/Lit");
            if (lit == null)
            {
                return;
            }

            // Each campfire creates its own two materials on every Start.
            var wood = new Material(lit) { name = "CampfireWood" };
            wood.SetColor("_BaseColor", new Color(0.22f, 0.13f, 0.07f));
            wood.SetFloat("_Smoothness", 0.1f);

            // Emissive coals that stay out of global illumination.
            var coal = new Material(lit) { name = "CampfireCoal" };
            coal.SetColor("_BaseColor", new Color(0.05f, 0.03f, 0.03f));
            // URP Lit only renders _EmissionColor with this keyword enabled. Channels above 1 give
            // an HDR glow.
            coal.EnableKeyword("_EMISSION");
            coal.SetColor("_EmissionColor", new Color(1.6f, 0.45f, 0.08f));
            coal.globalIlluminationFlags =
                MaterialGlobalIlluminationFlags.None;

            var logs = new GameObject("Logs").transform;
            logs.SetParent(parent, false);

            // Five logs spaced 72° apart (360/5) and offset by 15°; for example, log 2 sits at
            // 159°.
            for (int i = 0; i < 5; i++)
            {
                var log = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                log.name = "Log" + i;
                // Destroy takes effect at the end of the frame. It leaves the logs without
                // colliders.
                Destroy(log.GetComponent<Collider>());
                log.transform.SetParent(logs, false);
                float ang = i * 72f + 15f;
                // Lean each log outward so the pile stands open.
                log.transform.localRotation =
                    Quaternion.Euler(0f, ang, 0f) *
                    Quaternion.Euler(0f, 0f, 68f);
                // The offset is rotated with the log, so each log is pushed 0.55 × s × 0.6 = 0.33
                // × s along its own tilted axis, which is 0.495 units at s = 1.5.
                log.transform.localPosition =
                    log.transform.localRotation *
                    new Vector3(0f, 0.55f * s, 0f) * 0.6f;
                log.transform.localScale = new Vector3(
                    0.16f * s, 0.5f * s, 0.16f * s);
                log.GetComponent<Renderer>().sharedMaterial = wood;
                log.GetComponent<Renderer>().shadowCastingMode =
                    UnityEngine.Rendering.ShadowCastingMode.Off;
            }

            var c = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            c.name = "Coals";
            Destroy(c.GetComponent<Collider>());
            c.transform.SetParent(logs, false);
            c.transform.localPosition = new Vector3(0f, 0.06f, 0f);
            // A sphere squashed to 0.18 of its width, so the coals form a flat disc under the
            // logs.
            c.transform.localScale = new Vector3(1f * s, 0.18f * s, 1f * s);
            c.GetComponent<Renderer>().sharedMaterial = coal;
            c.GetComponent<Renderer>().shadowCastingMode =
                UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        private void Update()
        {
            if (fireLight == null)
            {
                return;
            }
            // Layered noise flicker: a slow swell plus fast crackle.
            float t = Time.time + seed;
            float slow = Mathf.PerlinNoise(t * 5.5f, 0.3f);
            float fast = Mathf.PerlinNoise(t * 13f, 7.1f);
            // Both noise samples are roughly 0 to 1, so f is too. At f = 0.5 the factor is 0.95,
            // giving 2.47 at the default intensity. The same f also shifts the light up to about
            // ±0.125 sideways and ±0.1 vertically.
            float f = slow * 0.6f + fast * 0.4f;
            fireLight.intensity = lightIntensity * Mathf.Lerp(0.72f, 1.18f, f);

            // Flickering flame = flickering light source itself.
            fireLight.transform.localPosition = new Vector3(
                (f - 0.5f) * 0.25f, 1.3f * scale + (f - 0.5f) * 0.2f, 0f);
        }

        /// <summary>
        /// StopEmittingAndClear with children removes live particles at once, so a re-enabled fire
        /// does not show stale sparks.
        /// </summary>
        private void OnDisable()
        {
            if (systems == null)
            {
                return;
            }
            foreach (var ps in systems)
            {
                if (ps != null)
                {
                    ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                }
            }
        }

        /// <summary>
        /// Runs before Start on first enable, when systems is still null; it replays the systems
        /// only on later enables.
        /// </summary>
        private void OnEnable()
        {
            if (systems == null)
            {
                return;
            }
            foreach (var ps in systems)
            {
                if (ps != null)
                {
                    ps.Play();
                }
            }
        }
    }
}
