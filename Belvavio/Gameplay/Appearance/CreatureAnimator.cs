using UnityEngine;
using Belvavio.Gameplay.Combat;

namespace Belvavio.Gameplay.Appearance
{
    /// <summary>
    /// Puts a little life into the creatures in the world: hop and lean while they
    /// move, breathe while they wait, lunge when they hit, flinch when they are hit.
    /// Animates only a child pivot around the authored transform - positions and
    /// targeting stay on the parent, so combat math is untouched.
    /// </summary>
    public class CreatureAnimator : MonoBehaviour
    {
        [SerializeField, Tooltip("Parent of the model; this is the transform that moves")]
        Transform pivot;

        [Header("Idle")]
        [SerializeField] float breathe = 0.035f;    // vertical bob, fraction of height
        [SerializeField] float breatheRate = 2.2f;
        [SerializeField] float lookAroundDegrees = 7f;

        [Header("Move")]
        [SerializeField, Tooltip("Hop height at full speed (m)")] float hopHeight = 0.09f;
        [SerializeField, Tooltip("Hops per metre travelled")] float hopsPerMetre = 1.4f;
        [SerializeField] float leanDegrees = 12f;
        [SerializeField] float rollDegrees = 5f;
        [SerializeField] float fullSpeed = 5f;

        [Header("Combat")]
        [SerializeField] float lungeDistance = 0.3f;
        [SerializeField] float lungeSeconds = 0.28f;
        [SerializeField] float flinchSeconds = 0.25f;

        Combatant self;
        Vector3 basePos, baseScale;
        Quaternion baseRot;
        Vector3 lastPosition;
        float speed, hopPhase;
        float lunge, flinch;

        /// <summary>
        /// The pivot's authored pose is captured once here. Every frame rebuilds the pivot from it,
        /// so the pivot must be at rest when Awake runs.
        /// </summary>
        void Awake()
        {
            self = GetComponent<Combatant>();
            if (pivot)
            {
                basePos = pivot.localPosition;
                baseRot = pivot.localRotation;
                baseScale = pivot.localScale;
            }
            lastPosition = transform.position;
        }

        void OnEnable()
        {
            Combatant.AnyDamaged += OnAnyDamaged;
            lastPosition = transform.position;   // no phantom sprint after being re-enabled elsewhere
        }

        void OnDisable()
        {
            Combatant.AnyDamaged -= OnAnyDamaged;
            // Laid back to rest so a pooled body never comes back mid-hop; the next
            // enable resyncs from current position with no hop spike.
            if (pivot) { pivot.localPosition = basePos; pivot.localRotation = baseRot; pivot.localScale = baseScale; }
            speed = lunge = flinch = 0f;
        }

        /// <summary>
        /// Each event restarts the effect at full strength. A body that damages itself both lunges
        /// and flinches.
        /// </summary>
        void OnAnyDamaged(Combatant victim, Combatant source, int amount)
        {
            if (self == null) self = GetComponent<Combatant>();
            if (source != null && source == self) lunge = 1f;
            if (victim == self) flinch = 1f;
        }

        void LateUpdate()
        {
            if (pivot == null) return;

            // Floored so a zero-length frame (for example while paused) cannot divide by zero.
            float dt = Mathf.Max(Time.deltaTime, 1e-4f);
            float t = Time.time;

            // Speed comes from what the body actually did this tick, so the
            // movement scripts animate without knowing this script exists.
            Vector3 delta = transform.position - lastPosition;
            lastPosition = transform.position;
            delta.y = 0f;
            float instant = delta.magnitude / dt;
            if (instant > 20f) instant = 0f;    // pool reuse teleport
            // Frame-rate independent smoothing. At 60 fps (dt ≈ 0.0167), speed closes about 15% of
            // the gap each frame.
            speed = Mathf.Lerp(speed, instant, 1f - Mathf.Exp(-10f * dt));

            float moving = Mathf.Clamp01(speed / fullSpeed);

            // Phase advances with distance, not time. |sin| repeats every π, so adding
            // hopsPerMetre·π per metre gives exactly hopsPerMetre hops: 1 m at 1.4 gives 1.4 hops.
            hopPhase += delta.magnitude * hopsPerMetre * Mathf.PI;
            float hop = Mathf.Abs(Mathf.Sin(hopPhase));
            // Hop height reaches full at 1.5 m/s, not at fullSpeed.
            float offsetY = hop * hopHeight * Mathf.Clamp01(speed / 1.5f);
            // Above 0.2 m/s the squash follows the hop, ranging from -0.063 on landing to +0.117
            // at the top. Below that speed it switches to the idle breathing bob.
            float scaleBob = speed > 0.2f ? (hop - 0.35f) * 0.18f * Mathf.Clamp01(speed / 1.5f)
                                          : breathe * Mathf.Sin(t * breatheRate);

            float pitch = leanDegrees * moving;
            float roll = Mathf.Sin(hopPhase) * rollDegrees * moving;
            float yaw = (1f - moving) * Mathf.Sin(t * 0.6f) * lookAroundDegrees;

            // Stretching y while thinning x and z by half as much keeps the silhouette from
            // visibly growing.
            Vector3 squash = new Vector3(1f - scaleBob * 0.5f, 1f + scaleBob, 1f - scaleBob * 0.5f);
            float offsetZ = 0f;

            if (lunge > 0f)
            {
                // lunge falls from 1 to 0, so sin(lunge·π) rises from 0 to a peak halfway through
                // and back to 0. The body thrusts forward and returns within lungeSeconds.
                float k = Mathf.Sin(lunge * Mathf.PI);
                offsetZ += k * lungeDistance;
                pitch += k * 15f;
                lunge = Mathf.Max(0f, lunge - dt / lungeSeconds);
            }
            float offsetX = 0f;
            if (flinch > 0f)
            {
                // The shake amplitude fades with flinch, from 0.03 m down to nothing over
                // flinchSeconds.
                offsetX = Mathf.Sin(t * 70f) * 0.03f * flinch;   // small shake
                pitch -= 12f * flinch;
                squash *= 1f - 0.08f * flinch;
                flinch = Mathf.Max(0f, flinch - dt / flinchSeconds);
            }

            pivot.localPosition = basePos + new Vector3(offsetX, offsetY, offsetZ);
            pivot.localRotation = baseRot * Quaternion.Euler(pitch, yaw, roll);
            pivot.localScale = Vector3.Scale(baseScale, squash);
        }
    }
}
