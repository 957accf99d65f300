using UnityEngine;
using Belvavio.Gameplay.Combat;

namespace Belvavio.Gameplay.Appearance
{
    /// <summary>
    /// Lifts the partner clear of the ground while she is on the move, so she
    /// reads as FLYING rather than gliding across with her feet in the grass.
    ///
    /// After a short run-up she takes off, rises to hover height (a little
    /// higher when moving fast) with a gentle bob, and settles back down once
    /// she has stood still for a moment or is downed.
    ///
    /// The lift is applied to the model pivot's local Y, which moves the MODEL
    /// while leaving the body transform itself alone.
    /// </summary>
    public class PartnerFlight : MonoBehaviour
    {
        // ---------------------------------------------------------- config

        [Header("When to fly")]
        [SerializeField, Tooltip("m/s that counts as moving")] private float moveThreshold = 0.35f;
        [SerializeField, Tooltip("Seconds of walking before take-off")] private float takeOffDelay = 0.45f;
        [SerializeField, Tooltip("Seconds standing still before landing")] private float landDelay = 0.35f;

        [Header("Height")]
        [SerializeField] private float hoverHeight = 0.85f;
        [SerializeField, Tooltip("Extra height at full run")] private float fastExtra = 0.2f;
        [SerializeField, Tooltip("Seconds into the take-off clip before the feet leave the ground")] private float liftDelay = 0.22f;
        [SerializeField] private float riseTime = 0.45f;
        [SerializeField, Tooltip("Seconds from hover to touchdown (matches the Land clip)")] private float landTime = 0.42f;

        [SerializeField] private float bobAmplitude = 0.05f;
        [SerializeField] private float bobHz = 1.6f;

        // ---------------------------------------------------------- refs

        [SerializeField] private Transform pivot;
        [SerializeField] private Animator animator;

        private static readonly int FlyingId = Animator.StringToHash("Flying");

        private Transform body;
        private Combatant self;
        private Vector3 lastPos;
        private float speed;
        private float movingFor, stillFor, flyingFor;
        private float height, heightVel;
        private float landFrom, landingFor;

        public bool Flying { get; private set; }

        /// <summary>Current lift above the feet (metres). For tests.</summary>
        public float Height => height;

        private void Awake()
        {
            self = GetComponentInParent<Combatant>();
            body = self != null ? self.transform : transform;
        }

        private void OnEnable()
        {
            lastPos = body.position;
            speed = movingFor = stillFor = flyingFor = 0f;
            SetFlying(false);
            height = heightVel = 0f;
            ApplyHeight(0f);
        }

        private void OnDisable()
        {
            // Set directly rather than through SetFlying, so there is no landing ease and no
            // Animator write; the model drops straight to the ground.
            Flying = false;
            height = landFrom = 0f;
            ApplyHeight(0f);
        }

        private void Update()
        {
            // Floored so the division below never sees zero when time is paused.
            float dt = Mathf.Max(Time.deltaTime, 0.0001f);

            // ---------------------------------------------------- speed
            // Real displacement rather than a Rigidbody read, so this stays true
            // however she is moved.
            Vector3 d = body.position - lastPos;
            lastPos = body.position;
            d.y = 0f;
            float instant = d.magnitude / dt;
            if (instant > 20f) instant = 0f;            // respawn / zone teleport
            // Frame-rate independent smoothing: at 60 fps each frame closes about 15% of the gap
            // (1 - e^(-10/60)), so speed settles within a few tenths of a second.
            speed = Mathf.Lerp(speed, instant, 1f - Mathf.Exp(-10f * dt));

            bool downed = self != null && (self.IsDead || self.IsExhausted);
            bool moving = speed > moveThreshold && !downed;

            // ---------------------------------------------------- state machine
            if (moving) { movingFor += dt; stillFor = 0f; }
            else { stillFor += dt; movingFor = 0f; }

            // Take-off needs an unbroken run of movingFor; any still frame resets it, and being
            // downed counts as still.
            if (!Flying && moving && movingFor >= takeOffDelay)
                SetFlying(true);
            else if (Flying && (downed || stillFor >= landDelay))
                SetFlying(false);

            // Reset on landing, so every take-off waits liftDelay again before the feet leave the
            // ground.
            flyingFor = Flying ? flyingFor + dt : 0f;

            // ---------------------------------------------------- height
            if (Flying)
            {
                // Hold the ground until the take-off clip has launched.
                bool airborne = flyingFor >= liftDelay;
                // Speed above 1.5 m/s adds lift, reaching full at 4.5 m/s: with defaults, 3 m/s
                // gives 0.85 + 0.2 × 0.5 = 0.95 m.
                float want = airborne ? hoverHeight + fastExtra * Mathf.Clamp01((speed - 1.5f) / 3f) : 0f;
                height = Mathf.SmoothDamp(height, want, ref heightVel, riseTime, Mathf.Infinity, dt);
            }
            else if (height > 0f)
            {
                // Touchdown: ease to the ground over the Land clip and stop there
                // (SmoothStep, no overshoot — a bounce would read as stepping up).
                landingFor += dt;
                float f = Mathf.Clamp01(landingFor / Mathf.Max(0.05f, landTime));
                // Smoothstep 3f² - 2f³: at half the landing time she is at half of landFrom.
                height = landFrom * (1f - f * f * (3f - 2f * f));
                heightVel = 0f;
                // Snapping to exactly zero ends this branch, so landingFor stops growing.
                if (f >= 1f) height = 0f;
            }

            // Bob scales with height, so none shows on the ground; above hoverHeight it stays at
            // full amplitude.
            float factor = Mathf.Clamp01(height / Mathf.Max(0.01f, hoverHeight));
            float bob = Mathf.Sin(Time.time * bobHz * Mathf.PI * 2f) * bobAmplitude * factor;
            ApplyHeight(height + bob);
        }

        // ---------------------------------------------------------- apply

        private void SetFlying(bool on)
        {
            // The start height is captured only on a real true-to-false change, so the descent
            // begins where she was.
            if (!on && Flying) { landFrom = height; landingFor = 0f; }
            Flying = on;
            // Only drive an animator that is active and has a controller.
            if (animator != null && animator.isActiveAndEnabled && animator.runtimeAnimatorController != null)
                animator.SetBool(FlyingId, on);
        }

        /// <summary>
        /// Nudges the MODEL pivot's local Y, leaving its local X/Z, rotation and
        /// scale untouched.
        /// </summary>
        private void ApplyHeight(float h)
        {
            if (pivot == null) return;
            Vector3 p = pivot.localPosition;
            p.y = h;
            pivot.localPosition = p;
        }
    }
}
