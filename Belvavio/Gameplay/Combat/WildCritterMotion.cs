/*
 * Animates the model's local transform each frame around the position, rotation and scale stored
 * in Awake, in one of four styles set in the inspector or through Configure. Speed read from the
 * nearest parent NavMeshAgent raises the pace and size of the motion. A random phase keeps
 * critters out of step with one another.
 */
using UnityEngine;
using UnityEngine.AI;

namespace Belvavio.Gameplay.Combat
{
    /// <summary>
    /// Makes stand-in battle models read as living creatures instead of frozen
    /// statues: they sway, hop, float or stomp while idle and kick up the pace
    /// when moving. Animates this transform locally; the Combatant body never
    /// moves. The baseline is stored once in Awake so later motion never
    /// drifts from the resting posture.
    /// </summary>
    public sealed class WildCritterMotion : MonoBehaviour
    {
        public enum Style { Sway, Hop, Float, Stomp }

        [SerializeField] private Style style;
        [SerializeField] private float amount = 1f;
        [SerializeField] private float hoverHeight;

        private NavMeshAgent agent;
        private Vector3 basePos;
        private Quaternion baseRot;
        private Vector3 baseScale;
        private float phase;

        private void Awake()
        {
            agent = GetComponentInParent<NavMeshAgent>();
            basePos = transform.localPosition;
            baseRot = transform.localRotation;
            baseScale = transform.localScale;
            // A random offset of up to 20 s in time keeps identical critters from moving in sync.
            phase = Random.value * 20f;
        }

        /// <summary>
        /// Only the style and its sizes change; the baseline stored in Awake stays, and hoverHeight
        /// is added on top of it every frame.
        /// </summary>
        public void Configure(Style s, float amt, float hover)
        {
            style = s;
            amount = amt;
            hoverHeight = hover;
        }

        private void Update()
        {
            // Moving = walking/chasing pace; standing still = idle life.
            float speed = Mathf.Clamp01((agent != null && agent.enabled && agent.isOnNavMesh
                ? agent.velocity.magnitude : 0f) / 2.2f);
            // speed above is the agent's velocity over 2.2, clamped to 0..1: 1.1 gives 0.5, and
            // anything at 2.2 or faster gives 1.
            float t = Time.time + phase;

            Vector3 pos = basePos + Vector3.up * hoverHeight;
            Quaternion rot = baseRot;
            Vector3 scale = baseScale;

            switch (style)
            {
                case Style.Hop:
                {
                    float hop = Mathf.Abs(Mathf.Sin(t * (2.2f + speed * 3.2f)));
                    pos.y += hop * 0.28f * amount * (0.35f + speed);
                    // Squash keeps volume roughly constant: at 0.96, y shrinks to 0.96 while x and
                    // z grow by 1/√0.96 ≈ 1.02.
                    float squash = 1f - 0.1f * (1f - hop) * (0.4f + speed) * amount;
                    scale = new Vector3(baseScale.x / Mathf.Sqrt(squash), baseScale.y * squash,
                        baseScale.z / Mathf.Sqrt(squash));
                    break;
                }
                case Style.Float:
                {
                    pos.y += (Mathf.Sin(t * 2.1f) * 0.13f + Mathf.Sin(t * 3.7f) * 0.04f) * amount;
                    rot = baseRot * Quaternion.Euler(
                        Mathf.Sin(t * 1.3f) * 4f + speed * 12f,
                        0f,
                        Mathf.Sin(t * 1.7f) * 6f);
                    break;
                }
                case Style.Stomp:
                {
                    float step = Mathf.Sin(t * (3.2f + speed * 4.5f));
                    // Every Stomp term is scaled by speed, so a standing critter doesn't move at
                    // all.
                    pos.y += Mathf.Abs(step) * 0.07f * speed * amount;
                    rot = baseRot * Quaternion.Euler(step * 5f * speed * amount, 0f, step * 3f * speed * amount);
                    break;
                }
                default: // Sway
                {
                    // Lean and bob share one frequency, so the bob peaks whenever the lean is at
                    // its widest.
                    float lean = Mathf.Sin(t * (1.4f + speed * 3.4f)) * (2f + 6f * speed) * amount;
                    pos.y += Mathf.Abs(Mathf.Sin(t * (1.4f + speed * 3.4f))) * 0.05f * amount;
                    rot = baseRot * Quaternion.Euler(0f, 0f, lean);
                    break;
                }
            }

            // Every frame writes all three values from the stored baseline, so motion never builds
            // up.
            transform.localPosition = pos;
            transform.localRotation = rot;
            transform.localScale = scale;
        }
    }
}
