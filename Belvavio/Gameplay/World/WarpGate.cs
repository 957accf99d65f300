/*
 * A portal pad whose Update animates its rings and glow each frame, then checks the Tamer's
 * distance. When the Tamer is within range, it picks one outcome in this order: travel to another
 * scene, teleport to a point in this scene, or post a closed-gate notice. All three share one
 * cooldown.
 */
using UnityEngine;
using Belvavio.Gameplay.Movement;
using Belvavio.Gameplay.Save;

namespace Belvavio.Gameplay.World
{
    /// <summary>
    /// The East warp pad: a portal (spinning rings + glowing disc) that travels
    /// the Tamer to another map or to a point in this one. With no destination
    /// or travel switched off the pad stays closed and shows a notice instead.
    /// </summary>
    public class WarpGate : MonoBehaviour
    {
        /// <summary>
        /// Passed through SceneTextLocalizer.Translate when the closed-gate notice is posted.
        /// </summary>
        [SerializeField] private string gateName = "ประตูวาปตะวันออก";
        [SerializeField, Tooltip("Where the Tamer appears (a point outside the city). Leave empty to disable.")]
        private Transform destination;
        [SerializeField, Tooltip("Off: the gate only shows a notice")]
        private bool warpEnabled;
        [SerializeField] private float triggerRadius = 4.5f;
        [SerializeField] private float cooldownSeconds = 4f;

        [Header("Travel to another map (leave the scene name empty to teleport inside this one)")]
        [SerializeField] private string targetScene;
        [SerializeField, Tooltip("Id of the ArrivalPoint in the target scene")]
        private string arrivalId;
        [SerializeField, Tooltip("Name shown in the notice, e.g. the map's name")]
        private string destinationTitle;

        [Header("Look")]
        [SerializeField] private Transform[] spinners = new Transform[0];
        /// <summary>
        /// Paired with spinners by index; any spinner without a speed turns at 30 degrees per
        /// second.
        /// </summary>
        [SerializeField] private float[] spinSpeeds = new float[0];
        [SerializeField, ColorUsage(false, true)] private Color glowColor = new Color(0.40f, 0.16f, 0.85f);
        [SerializeField] private Renderer glow;

        /// <summary>
        /// Starting far in the past lets the first arrival trigger at once.
        /// </summary>
        private float lastNotice = -100f;
        private Transform tamer;
        /// <summary>
        /// Created on first use; the emission is set through the block so the shared material
        /// itself stays untouched.
        /// </summary>
        private MaterialPropertyBlock block;
        private static readonly int EmissionId = Shader.PropertyToID("_EmissionColor");

        public bool WarpEnabled { get => warpEnabled; set => warpEnabled = value; }
        public Transform Destination { get => destination; set => destination = value; }

        private void Update()
        {
            for (int i = 0; i < spinners.Length; i++)
            {
                if (spinners[i] == null) continue;
                spinners[i].Rotate(0f, 0f, (i < spinSpeeds.Length ? spinSpeeds[i] : 30f) * Time.deltaTime, Space.Self);
            }
            if (glow != null)
            {
                if (block == null) block = new MaterialPropertyBlock();
                // Emission factor swings between 0.5 and 1.0.
                float pulse = 0.75f + 0.25f * Mathf.Sin(Time.time * 2.2f);
                glow.GetPropertyBlock(block);
                block.SetColor(EmissionId, glowColor * pulse);
                glow.SetPropertyBlock(block);
            }

            if (tamer == null)
            {
                // Searched for each frame until found, then cached.
                var t = FindAnyObjectByType<TamerMotor>();
                if (t == null) return;
                tamer = t.transform;
            }
            if (SceneTravel.Busy) return;
            // Height is dropped, so only ground distance counts; a radius of 4.5 compares against
            // 20.25.
            var offset = tamer.position - transform.position; offset.y = 0f;
            if (offset.sqrMagnitude > triggerRadius * triggerRadius) return;
            // With a 4 s cooldown, a Tamer standing on the pad triggers once every 4 seconds, not
            // every frame.
            if (Time.time - lastNotice < cooldownSeconds) return;
            lastNotice = Time.time;

            // A target scene wins over a local destination; the raw scene name is used as the
            // title when none is set.
            if (warpEnabled && !string.IsNullOrEmpty(targetScene))
                SceneTravel.Go(targetScene, arrivalId,
                               string.IsNullOrEmpty(destinationTitle) ? targetScene : Localization.SceneTextLocalizer.Translate(destinationTitle));
            else if (warpEnabled && destination != null)
            {
                Warp(tamer, destination.position);
                GameMessages.Post(Loc.T("วาปออกนอกเมืองแล้ว", "Warped out of town"));
            }
            else
                GameMessages.Post(Localization.SceneTextLocalizer.Translate(gateName) + Loc.T(" — ยังไม่เปิดใช้งาน", " — not open yet"));
        }

        // NavMeshAgent must be warped explicitly; a plain position write would
        // leave the agent resuming from where it started.
        private static void Warp(Transform who, Vector3 position)
        {
            var agent = who.GetComponent<UnityEngine.AI.NavMeshAgent>();
            // An agent that is off the NavMesh cannot Warp, so the plain position write is used
            // instead.
            if (agent != null && agent.isOnNavMesh) agent.Warp(position);
            else who.position = position;
        }
    }
}
