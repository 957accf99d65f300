using UnityEngine;
using UnityEngine.AI;

namespace Belvavio.Gameplay.World
{
    /// <summary>
    /// A townsperson — wanders a little around its spot on the NavMesh, stops to
    /// idle, and can start out facing a set direction. This only steers it and
    /// feeds the locomotion state its speed. Out of view its animator culls
    /// completely.
    /// </summary>
    [RequireComponent(typeof(NavMeshAgent))]
    public sealed class TownNpc : MonoBehaviour
    {
        /// <summary>
        /// Hashed once, so each frame's SetFloat skips the string lookup.
        /// </summary>
        private static readonly int SpeedHash = Animator.StringToHash("Speed");

        [SerializeField] private Animator animator;

        [Tooltip("0 = stands still (guards, shopkeepers)")]
        [SerializeField] private float wanderRadius;
        [SerializeField] private float walkSpeed = 1.1f;
        [SerializeField] private Vector2 idleSeconds = new Vector2(3f, 9f);

        /// <summary>Initial yaw in degrees — guards watching the road, etc.</summary>
        [SerializeField] private float faceYaw = float.NaN;

        private NavMeshAgent agent;
        private Vector3 home;
        private float waitUntil;
        private float smoothSpeed;

        private void Awake()
        {
            agent = GetComponent<NavMeshAgent>();
            agent.speed = walkSpeed;
            agent.angularSpeed = 240f;
            agent.acceleration = 4f;
            agent.stoppingDistance = 0.1f;
            agent.avoidancePriority = 60;
            home = transform.position;
            // The first wait is drawn from 0 up to the longest idle, so NPCs spawned together
            // don't all set off on the same frame.
            waitUntil = Time.time + Random.Range(0f, idleSeconds.y);
            if (animator != null)
            {
                animator.cullingMode = AnimatorCullingMode.CullCompletely;
            }
        }

        private void Start()
        {
            // so the crowd doesn't idle in lockstep
            if (animator != null)
            {
                // The third argument is normalized time, so Random.value starts each NPC somewhere
                // between the clip's start and end.
                animator.Play("Idle", 0, Random.value);
            }
            // NaN marks "no preset facing" because 0 is itself a valid yaw.
            if (!float.IsNaN(faceYaw))
            {
                transform.rotation = Quaternion.Euler(0f, faceYaw, 0f);
            }
        }

        private void Update()
        {
            // Skips everything, the speed feed included, until the agent stands on a NavMesh,
            // where path queries are valid.
            if (agent == null || !agent.isOnNavMesh)
            {
                return;
            }

            // Any radius up to 0.5 counts as standing still. Arrival waits for pathPending to
            // clear, since remainingDistance is not meaningful while a path is still being
            // computed.
            if (wanderRadius > 0.5f && (!agent.hasPath || (!agent.pathPending
                && agent.remainingDistance <= agent.stoppingDistance + 0.05f)))
            {
                if (Time.time >= waitUntil)
                {
                    // insideUnitSphere also offsets height, and SamplePosition snaps the spot back
                    // onto the mesh within 3 units. If no point is found, the NPC simply idles
                    // another round.
                    Vector3 spot = home + Random.insideUnitSphere * wanderRadius;
                    if (NavMesh.SamplePosition(spot, out NavMeshHit hit, 3f, NavMesh.AllAreas))
                    {
                        agent.SetDestination(hit.position);
                    }
                    waitUntil = Time.time + Random.Range(idleSeconds.x, idleSeconds.y);
                }
            }

            const float SpeedBlendRate = 4f;
            float target = agent.velocity.magnitude;
            // Speed ramps at 4 units per second, so 0 to a walkSpeed of 1.1 takes about 0.28 s.
            smoothSpeed = Mathf.MoveTowards(smoothSpeed, target, Time.deltaTime * SpeedBlendRate);
            if (animator != null)
            {
                animator.SetFloat(SpeedHash, smoothSpeed);
            }
        }
    }
}
