#nullable enable

using System.Collections;
using UnityEngine;

namespace Belvavio.Gameplay.Story
{
    /// <summary>
    /// The Guardian of Light itself: a breathing, winged, glowing figure.
    ///
    /// Everything that makes it look alive is driven from script: a slow drift in
    /// height and tilt, a flap of the four wing bones with the tips lagging the
    /// hinges, gesture poses the arms ease into, and an emissive pulse.
    /// </summary>
    public class GuardianOfLight : MonoBehaviour
    {
        [Header("Rig")]
        [SerializeField] Transform model;
        // Arm and wing bones; each keeps its rest pose and the motion is layered on top of it.
        [SerializeField] Transform armR1;
        [SerializeField] Transform armR2;
        [SerializeField] Transform armL1;
        [SerializeField] Transform armL2;
        [SerializeField] Transform wingR1;
        [SerializeField] Transform wingR2;
        [SerializeField] Transform wingL1;
        [SerializeField] Transform wingL2;
        [SerializeField] Vector3 faceLocal = new Vector3(0f, 0.76f, 0.1f);
        [SerializeField] float bobHeight = .10f;
        [SerializeField] float bobSpeed = 1.1f;
        [Tooltip("Wings are drawn small in the model; the wing bones are scaled up from the hinge")]
        [SerializeField] float wingScale = 1.2f; Vector3 baseScale = Vector3.one; // authored size of the model
        [Header("Light")]
        [SerializeField] Light glow;
        [Header("Effects")]
        [SerializeField] ParticleSystem sparkles;
        [SerializeField] ParticleSystem[] wingSparks;
        [SerializeField] ParticleSystem[] feathers;
        [SerializeField] Renderer aura;
        [SerializeField] Renderer flare;
        [SerializeField] Renderer pillar;
        [SerializeField] Renderer circle;
        [SerializeField] Renderer ripple;
        [SerializeField] float glowIntensity = 1.6f;

        float rippleT = 1f;
        float pillarLevel;
        float circleLevel;

        static readonly int EmissionId = Shader.PropertyToID("_EmissionColor");
        static readonly int TintId = Shader.PropertyToID("_TintColor");
        MaterialPropertyBlock block;
        /// <summary>
        /// Emission level once the figure is fully formed. Apply adds the forming and flourish
        /// terms on top.
        /// </summary>
        float tintBase = .04f;

        Vector3 basePosition;
        float appear;
        float seed;

        SkinnedMeshRenderer[] skins;
        Material[] materials;
        Quaternion[] rest;
        Transform[] bones;

        /// <summary>
        /// Same threshold Apply uses to switch the skins and glow off.
        /// </summary>
        public bool Visible => appear > .01f;

        /// <summary>Where the Hero should look: the Guardian's face.</summary>
        public Vector3 FacePoint => model != null
            ? model.TransformPoint(faceLocal)
            : transform.position;

        void Awake()
        {
            if (model == null) model = transform;

            baseScale = model.localScale;
            basePosition = model.localPosition;
            // A per-figure time offset of 0–10 s, so two figures never bob or breathe in step.
            seed = Random.value * 10f;

            skins = GetComponentsInChildren<SkinnedMeshRenderer>(true);
            materials = new Material[skins.Length];
            for (int i = 0; i < skins.Length; i++)
                materials[i] = skins[i].material;  // instanced, so the emission pulse stays on this figure

            // The order fixes the indices Bone uses: arms 0–3, wings 4–7. A missing bone gets an
            // identity rest and Bone skips it.
            bones = new[] { armR1, armR2, armL1, armL2, wingR1, wingR2, wingL1, wingL2 };
            rest = new Quaternion[bones.Length];
            for (int i = 0; i < bones.Length; i++)
                rest[i] = bones[i] != null ? bones[i].localRotation : Quaternion.identity;

            // Snap to Idle without easing, so the first frame doesn't ease in from all-zero
            // levels. Apply(0) adds no easing or decay.
            SetGestureImmediate(GuardianGesture.Idle);
            Apply(0f);
        }

        void OnDestroy()
        {
            // The materials came from Renderer.material, which makes per-renderer copies, so they
            // are destroyed here with the figure.
            if (materials == null) return;
            foreach (var m in materials)
                if (m != null) Destroy(m);
        }

        // Runs after animation, so the procedural pose is applied last.
        void LateUpdate() => Apply(Time.deltaTime);

        // A gesture is a target level along each of these rigs' own axes, never a
        // timed clip: whatever the pose is, the next one starts from it.
        float armLift, foreLift, spread, sweep;
        float targetArm, targetFore, targetSpread, targetSweep;

        public void SetGesture(GuardianGesture g)
        {
            switch (g)
            {
                case GuardianGesture.Welcome:
                    // Arms raised a little, wings opening.
                    (targetArm, targetFore, targetSpread, targetSweep) = (4f, 2f, 14f, 6f);
                    break;

                case GuardianGesture.Present:
                    // Arms lifted toward the hero, wings spread wide.
                    (targetArm, targetFore, targetSpread, targetSweep) = (24f, 12f, 26f, 10f);
                    break;

                default:
                    // Arms at his sides; the wings resting and folded in.
                    targetArm = -13f; targetFore = -7f; targetSpread = 0f; targetSweep = 0f;
                    break;
            }
        }

        void SetGestureImmediate(GuardianGesture g)
        {
            SetGesture(g);
            armLift = targetArm; foreLift = targetFore;
            spread = targetSpread; sweep = targetSweep;
        }

        void Apply(float dt)
        {
            if (model == null) return;

            float t = Time.time + seed;

            // Ease exponentially toward the current gesture's targets.
            float ease = 1f - Mathf.Exp(-2.4f * dt);
            armLift = Mathf.Lerp(armLift, targetArm, ease);
            foreLift = Mathf.Lerp(foreLift, targetFore, ease);
            spread = Mathf.Lerp(spread, targetSpread, ease);
            sweep = Mathf.Lerp(sweep, targetSweep, ease);

            // A flourish boosts the flap, then decays over about three seconds.
            flapBoost = Mathf.Max(0f, flapBoost - dt * .33f);

            model.localPosition = basePosition + Vector3.up * (Mathf.Sin(t * bobSpeed) * bobHeight);
            model.localRotation = Quaternion.Euler(
                Mathf.Sin(t * .7f) * 1.2f, 0f, Mathf.Sin(t * bobSpeed * .6f) * 2.2f);

            // Appearing grows from nothing; otherwise the asset's own size stands.
            model.localScale = baseScale * Mathf.Lerp(.04f, 1f, appear);

            // ---- the rigs, one at a time -------------------------------------
            float f1 = 1.5f + 2.4f * flapBoost;
            // The phase is accumulated rather than computed as t * f1, so a change in frequency
            // never makes the wings jump. Wrapping keeps it in [0, 2π).
            flapPhase = Mathf.Repeat(flapPhase + dt * f1, 2f * Mathf.PI);
            // s1b trails s1 by 0.9 rad, which drives the lag of the outer wing bones.
            float s1 = Mathf.Sin(flapPhase), s1b = Mathf.Sin(flapPhase - .9f);

            // The hanging arms ride the breathing.
            float s3 = Mathf.Sin(t * .9f), s4 = Mathf.Sin(t * .9f - .7f);
            float arm = armLift + s3 * 3f;
            float fore = foreLift + s4 * 5f;

            float flap = spread + s1 * (6f + 14f * flapBoost);
            float droop = spread * .5f + s1b * (9f + 20f * flapBoost);   // the tip lags the hinge
            float sweepB = sweep + s1 * (2.5f + 6f * flapBoost);

            // The wings are drawn small in the model, so the hinge bones are scaled up.
            if (wingR1 != null) wingR1.localScale = Vector3.one * wingScale;
            if (wingL1 != null) wingL1.localScale = Vector3.one * wingScale;

            // The left side mirrors the right by negating sweep and roll.
            Bone(wingR1, 4, Quaternion.Euler(0f,  sweepB, -flap));
            Bone(wingR2, 5, Quaternion.Euler(0f,  sweepB * .6f, -droop));
            Bone(wingL1, 6, Quaternion.Euler(0f, -sweepB,  flap));
            Bone(wingL2, 7, Quaternion.Euler(0f, -sweepB * .6f,  droop));

            Bone(armR1, 0, Quaternion.Euler(s4 * 2f,  0f,  arm));
            Bone(armR2, 1, Quaternion.Euler(0f, 0f, fore));
            Bone(armL1, 2, Quaternion.Euler(s4 * 2f,  0f, -arm));
            Bone(armL2, 3, Quaternion.Euler(0f, 0f, -fore));

            // ---- the light ---------------------------------------------------
            bool visible = appear > .01f;

            foreach (var skin in skins)
                if (skin != null) skin.enabled = visible;

            // Ranges 0.7–1.0.
            float pulse = .85f + .15f * Mathf.Sin(t * 2.3f);   // the pulse lives here, not in the clip

            if (glow != null)
            {
                glow.enabled = visible;
                // Example: appear 1, pulse 1, no flourish or pillar gives 1.6. A full flourish
                // gives 1.6 × 1.8 = 2.88.
                glow.intensity = glowIntensity * appear * pulse * (1f + .8f * flapBoost + pillarLevel);
            }

            // Emission on top of the base colour: brighter while the figure is still
            // forming and during a flourish.
            Color emission = new Color(1f, .82f, .45f)
                * (tintBase + .9f * (1f - appear) + .25f * flapBoost) * pulse;
            if (materials != null)
                foreach (var m in materials)
                    if (m != null) m.SetColor(EmissionId, emission);

            Effects(dt, t, pulse, visible);
        }

        void Bone(Transform b, int index, Quaternion r)
        {
            // The offset is applied in the bone's rest frame, so the authored pose stays
            // underneath.
            if (b != null) b.localRotation = rest[index] * r;
        }

        void Tint(Renderer r, Color c)
        {
            if (r == null) return;
            // Near-zero alpha disables the renderer and skips the property-block write.
            r.enabled = c.a > .004f;
            if (!r.enabled) return;

            // One block is shared by all five renderers. Reading each renderer's block first keeps
            // its other overrides.
            if (block == null) block = new MaterialPropertyBlock();
            r.GetPropertyBlock(block);
            block.SetColor(TintId, c);
            r.SetPropertyBlock(block);
        }

        // The ground is sampled by raycast rather than taken to be y = 0, so the
        // effects sit on whatever floor is under the figure.
        float groundY;
        float nextGround;
        bool haveGround;

        void Effects(float dt, float t, float pulse, bool show)
        {
            Camera cam = Camera.main;

            // --- aura: a soft billboarded halo that swells during a flourish -----
            if (aura != null)
            {
                aura.transform.localScale = Vector3.one * (3f + .25f * Mathf.Sin(t * 1.3f));
                if (cam != null)
                    aura.transform.rotation = Quaternion.LookRotation(aura.transform.position - cam.transform.position);
                Tint(aura, new Color(1f, .84f, .5f, (.20f + .05f * pulse + .12f * flapBoost) * appear));
            }

            // A slowly spinning billboarded flare.
            if (flare != null)
            {
                flare.transform.localScale = Vector3.one * (.95f + .08f * Mathf.Sin(t * 2.1f));
                if (cam != null)
                    flare.transform.rotation = Quaternion.LookRotation(flare.transform.position - cam.transform.position)
                        * Quaternion.Euler(0f, 0f, t * 12f);
                Tint(flare, new Color(1f, .92f, .65f, (.55f + .20f * pulse) * appear));
            }

            // The floor is re-sampled a few times a second.
            if ((circle != null || pillar != null) && Time.time > nextGround)
            {
                SampleGround();
                nextGround = Time.time + .2f;
            }

            // The pillar stands on the floor and turns slowly.
            if (pillar != null)
            {
                pillar.transform.position = new Vector3(transform.position.x, groundY, transform.position.z);
                pillar.transform.Rotate(0f, 22f * dt, 0f, Space.World);
                Tint(pillar, new Color(1f, .90f, .62f, .55f * pillarLevel));
            }

            if (circle != null)
            {
                var c = circle.transform;
                c.position = new Vector3(transform.position.x, groundY + .06f, transform.position.z);
                c.rotation = Quaternion.Euler(90f, t * 14f, 0f);
                Tint(circle, new Color(1f, .88f, .55f, (.55f + .20f * pulse) * circleLevel));
            }

            // An expanding ring on the floor that fades as it grows.
            if (ripple != null)
            {
                var r = ripple.transform;
                r.position = new Vector3(transform.position.x, groundY + .08f, transform.position.z);
                r.rotation = Quaternion.Euler(90f, 0f, 0f);
                // Ease-out growth: rippleT 0 → 1, 0.5 → 12.25, 1 → 16. Alpha falls from 0.8 to 0
                // over the same span.
                float size = Mathf.Lerp(1f, 16f, 1f - Mathf.Pow(1f - rippleT, 2f));
                r.localScale = new Vector3(size, size, 1f);
                Tint(ripple, new Color(1f, .92f, .65f, .8f * (1f - rippleT)));
            }
        }

        // --- narrative acts ---------------------------------

        // Highest floor under the figure, ignoring its own colliders and the
        // Ignore Raycast layer.
        void SampleGround()
        {
            Vector3 from = transform.position + Vector3.up * 2f;
            // Starts 2 above the pivot and reaches 40 down. The mask drops layer 2.
            var hits = Physics.RaycastAll(from, Vector3.down, 40f, ~(1 << 2), QueryTriggerInteraction.Ignore);

            float best = float.MinValue;
            foreach (var h in hits)
                if (!h.collider.transform.IsChildOf(transform) && h.point.y > best && h.point.y < from.y)
                    best = h.point.y;

            if (best > float.MinValue) { groundY = best; haveGround = true; }
            else if (!haveGround) groundY = transform.position.y - 1.15f;  // fallback until a floor is found
        }

        /// <summary>
        /// Fades the figure in with a flourish, a pillar of light that rises and thins
        /// away, a ground circle and an expanding ripple.
        /// </summary>
        public IEnumerator Appear(float seconds)
        {
            // Sample now so the pillar and circle are placed correctly on the very first frame.
            SampleGround();
            Play(true);
            Flourish();
            // The ripple runs its own 2.2 s whatever the length of the appearance.
            StartCoroutine(Ripple(2.2f));

            // With seconds ≤ 0 the loop is skipped and the end values below apply at once.
            for (float t = 0f; t < seconds; t += Time.deltaTime)
            {
                float u = t / seconds;
                appear = Mathf.SmoothStep(0f, 1f, u);
                // sin·1.5 clamps to 1 from about u = 0.23 to 0.77, so the pillar holds full before
                // thinning to 0.
                pillarLevel = Mathf.Clamp01(Mathf.Sin(u * Mathf.PI) * 1.5f);   // rises, then thins away
                // The circle fades in only between 15% and 75% of the appearance.
                circleLevel = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(.15f, .75f, u));
                yield return null;
            }
            appear = 1f; pillarLevel = 0f; circleLevel = 1f;
        }

        /// <summary>Ending: dissolves and goes out, taking the light with him.</summary>
        public IEnumerator Vanish(float seconds)
        {
            Flourish();

            for (float t = 0f; t < seconds; t += Time.deltaTime)
            {
                float u = t / seconds;
                appear = 1f - Mathf.SmoothStep(0f, 1f, u);
                // Peaks at 0.8, dimmer than on appearing.
                pillarLevel = Mathf.Clamp01(Mathf.Sin(u * Mathf.PI) * 1.2f) * .8f;
                circleLevel = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0f, .7f, u));
                yield return null;
            }

            appear = 0f; pillarLevel = 0f; circleLevel = 0f;

            Play(false);
            // A zero-step Apply shows the hidden state this frame without advancing any easing.
            Apply(0f);
        }

        IEnumerator Ripple(float seconds)
        {
            for (float t = 0f; t < seconds; t += Time.deltaTime) { rippleT = t / seconds; yield return null; }
            rippleT = 1f;
        }

        void Play(bool on)
        {
            if (sparkles != null) { if (on) sparkles.Play(); else sparkles.Stop(); }
            if (wingSparks != null) foreach (var p in wingSparks) if (p != null) { if (on) p.Play(); else p.Stop(); }
            if (feathers != null) foreach (var p in feathers) if (p != null) { if (on) p.Play(); else p.Stop(); }
        }

        /// <summary>Hides the figure and its effects at once.</summary>
        public void Hide()
        {
            // rippleT = 1 gives the ripple zero alpha, so Tint switches it off.
            appear = 0f; pillarLevel = circleLevel = 0f; rippleT = 1f;
            Play(false);
            Apply(0f);
        }

        /// <summary>Turns on the horizontal plane to face a point.</summary>
        public IEnumerator FaceTo(Vector3 point, float seconds)
        {
            Vector3 d = point - transform.position;
            d.y = 0f;
            // Points closer than 0.1 horizontally are ignored, since LookRotation needs a usable
            // direction.
            if (d.sqrMagnitude < .01f) yield break;

            Quaternion from = transform.rotation;
            Quaternion to = Quaternion.LookRotation(d.normalized, Vector3.up);

            for (float t = 0f; t < seconds; t += Time.deltaTime)
            {
                transform.rotation = Quaternion.Slerp(from, to, Mathf.SmoothStep(0f, 1f, t / seconds));
                yield return null;
            }
            // Land exactly on the target, since the loop ends short of t = seconds.
            transform.rotation = to;
        }

        /// <summary>
        /// The wings beat harder and reach further and the glow brightens, then
        /// everything settles back.
        /// </summary>
        public void Flourish() => flapBoost = 1f;

        float flapBoost;   // set by a flourish, decays back to 0
        float flapPhase;   // wing-beat phase, advanced each frame by the current frequency
    }
}
