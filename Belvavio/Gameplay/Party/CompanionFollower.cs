using UnityEngine;
using UnityEngine.AI;

namespace Belvavio.Gameplay.Party
{
    /// <summary>
    /// The active creature walking beside the leader.
    ///
    /// A party is people, so it walks with you instead of staying put.
    ///
    /// It reads the same NavMesh the Tamer walks, and reappears beside the leader when it
    /// falls too far behind.
    ///
    /// It does not follow while the player is steering the creature directly: the stick moves
    /// that body, and a follow, catch-up or warp here would fight that control. It takes over
    /// again when the player lets go.
    /// </summary>
    [RequireComponent(typeof(NavMeshAgent))]
    public class CompanionFollower : MonoBehaviour
    {
        /// <summary>Where to stand, in the leader's own space. Nudged off-centre so the
        /// creature walks behind and beside rather than through the Tamer.</summary>
        [SerializeField] Vector3 followOffset = new(0.9f, 0f, -1.1f);

        /// <summary>The leader has to move this far before the destination is rewritten —
        /// keeps the agent from re-solving its path every frame for a 0.3 m drift.</summary>
        [SerializeField] float repathDistance = 0.4f;

        /// <summary>Fallback speeds for a leader without a <see cref="Movement.TamerMotor"/>.</summary>
        [Tooltip("Used when the leader has no TamerMotor")]
        [SerializeField] float walkSpeed = 1.4f;
        [SerializeField] float runSpeed = 4.4f;

        [Tooltip("Gap (m) beyond which it runs to catch up even if the Tamer walks")]
        [SerializeField] float catchUpDistance = 4f;

        /// <summary>Beyond this it does not run across the map — it reappears beside the leader.</summary>
        [SerializeField] float warpDistance = 15f;

        /// <summary>Who it walks with.</summary>
        [SerializeField] Transform leader;

        NavMeshAgent agent;
        Combat.Combatant self;
        Movement.TamerMotor leaderMotor;
        Vector3 lastGoal;
        Vector3 lastLeaderPos;
        Vector3 leaderVelocity;            // smoothed, so a sideways flick doesn't jerk it

        public Transform Leader
        {
            get => leader;
            // Clearing the cached motor makes LeaderMotor look it up again on the new leader.
            set { leader = value; leaderMotor = null; }   // the gait is per leader
        }

        void Awake()
        {
            agent = GetComponent<NavMeshAgent>();
            self  = GetComponent<Combat.Combatant>();
            agent.stoppingDistance = 0.2f;
            agent.acceleration     = 30f;     // starting and stopping belong to the Tamer, not the agent
            agent.angularSpeed     = 720f;    // turns steeply into the leader's direction of travel
            agent.avoidancePriority = 60;     // yield to the player rather than fight them for the space
        }

        void OnEnable()
        {
            // Forces a fresh SetDestination on the first frame this is back in a
            // scene, rather than trusting a goal computed against a leader position
            // that has not loaded yet.
            lastGoal = new Vector3(float.MaxValue, 0f, 0f);
            if (leader != null) lastLeaderPos = leader.position;
            leaderVelocity = Vector3.zero;
        }

        /// <summary>
        /// Put the creature beside the leader right now, facing the way the Tamer faces —
        /// a creature stepping out after a battle should not walk across the battlefield to get
        /// there. Falls back to the raw position for the one frame before the NavMesh exists.
        /// </summary>
        public void AppearBesideLeader()
        {
            if (leader == null) return;
            Vector3 goal = GoalPoint();
            if (NavMesh.SamplePosition(goal, out NavMeshHit hit, 2f, NavMesh.AllAreas))
                goal = hit.position;

            // Warp needs the agent on the NavMesh. Before that, only the transform can be placed.
            if (agent.isOnNavMesh) agent.Warp(goal);
            else transform.position = goal;
            transform.rotation = Quaternion.LookRotation(Flat(leader.forward), Vector3.up);
            lastGoal = goal;
        }

        /// <summary>
        /// A missing motor stays null, so the lookup repeats on every access for a leader without
        /// one.
        /// </summary>
        Movement.TamerMotor LeaderMotor =>
            leaderMotor != null || leader == null
                ? leaderMotor
                : leaderMotor = leader.GetComponent<Movement.TamerMotor>();

        void Update()
        {
            if (leader == null || !agent.isOnNavMesh) return;

            Vector3 goal = GoalPoint();
            float toGoal = Vector3.Distance(transform.position, goal);
            // The warp returns before lastLeaderPos is sampled this frame.
            if (Vector3.Distance(transform.position, leader.position) > warpDistance)
            {
                AppearBesideLeader();
                return;
            }

            // How the Tamer is actually moving — measured, so it covers the keyboard, the pad and
            // a tap-to-move walk alike, and stops being followed the same instant the Tamer stops.
            // Clamped: a multi-metre jump means the leader was teleported rather than ran.
            float dt = Mathf.Max(Time.deltaTime, 1e-4f);
            Vector3 raw = (leader.position - lastLeaderPos) / dt;
            lastLeaderPos = leader.position;
            raw.y = 0f;
            // 20 m/s is about 0.33 m in one frame at 60 fps. Anything faster counts as a teleport
            // and reads as standing still.
            if (raw.sqrMagnitude > 20f * 20f) raw = Vector3.zero;
            // Exponential smoothing that holds at any frame rate. At dt = 1/60 the step is 1 -
            // e^-0.2, about 0.18 of the way to the new sample.
            leaderVelocity = Vector3.Lerp(leaderVelocity, raw, 1f - Mathf.Exp(-12f * dt));
            // Below 0.3 m/s the leader counts as stopped. This picks both the steering mode and
            // auto-braking.
            bool leaderMoving = leaderVelocity.sqrMagnitude > 0.3f * 0.3f;

            // Chase the Tamer's own speed rather than crawl — and run when it strays,
            // so catching up never takes longer than the Tamer spent getting away from it.
            var tamer = LeaderMotor;
            float gaitWalk = tamer != null ? tamer.WalkSpeed : walkSpeed;
            float gaitRun  = tamer != null ? tamer.MoveSpeed : runSpeed;
            float scale    = self != null ? self.SpeedMultiplier : 1f;   // fatigue/exhaust

            Vector3 toPoint = goal - transform.position;
            toPoint.y = 0f;
            // Lead it along the leader's motion whenever it is already close.
            if (leaderMoving && toPoint.magnitude < catchUpDistance &&
                !NavMesh.Raycast(transform.position, goal, out _, NavMesh.AllAreas))
            {
                // The leader's velocity plus 2.5 times the offset pulls the creature onto its mark
                // while matching pace. With run speed 4.4 and scale 1, it is capped at 5.5 m/s.
                Vector3 desired = Vector3.ClampMagnitude(leaderVelocity + toPoint * 2.5f, gaitRun * 1.25f * scale);
                // A leftover path would pull against Move.
                if (agent.hasPath) agent.ResetPath();
                agent.Move(desired * dt);
                // 0.04 is 0.2 m/s squared. Slower than that, it keeps its heading instead of
                // snapping to a near-zero direction.
                if (desired.sqrMagnitude > 0.04f)
                    transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(desired.normalized, Vector3.up), 720f * dt);
                lastGoal = new Vector3(float.MaxValue, 0f, 0f);
                return;
            }

            float wanted = (tamer != null && (tamer.Running || tamer.CatchUp)) ? gaitRun : gaitWalk;
            // Far behind, it runs at 1.1 times the run speed whatever the Tamer is doing.
            if (toGoal > catchUpDistance) wanted = gaitRun * 1.1f;
            else if (toGoal > 1.5f)       wanted *= 1.2f;              // closing a small gap quickly
            agent.speed = wanted * scale;
            agent.autoBraking = !leaderMoving;                        // keep stride at speed, stop cleanly

            // Aim where the Tamer is going, not where it is — a follower steering for a point the
            // leader has just left circles around it. The point ahead is short, so a corner is cut
            // rather than chased.
            Vector3 target = leaderMoving ? goal + leaderVelocity * 0.4f : goal;
            // Compared squared. At 0.4 m that is 0.16.
            if ((target - lastGoal).sqrMagnitude > repathDistance * repathDistance)
            {
                agent.SetDestination(target);
                lastGoal = target;
            }

            // At its mark, face the same way the Tamer does rather than spinning towards it.
            if (!agent.pathPending && agent.remainingDistance <= agent.stoppingDistance)
            {
                Quaternion face = Quaternion.LookRotation(Flat(leader.forward), Vector3.up);
                transform.rotation = Quaternion.RotateTowards(transform.rotation, face, 360f * Time.deltaTime);
            }
        }

        /// <summary>A point behind and to the side of the leader, relative to where it is facing.</summary>
        Vector3 GoalPoint()
        {
            Vector3 fwd   = Flat(leader.forward);
            // In Unity's left-handed axes, up × forward points to the leader's right, so a
            // positive offset x stands to its right. The offset's y is ignored.
            Vector3 right = Vector3.Cross(Vector3.up, fwd);
            return leader.position
                 + right * followOffset.x
                 + fwd   * followOffset.z;
        }

        static Vector3 Flat(Vector3 v)
        {
            v.y = 0f;
            // A forward pointing straight up or down flattens to near zero. World forward stands
            // in, so LookRotation is never handed a zero vector.
            return v.sqrMagnitude < 1e-4f ? Vector3.forward : v.normalized;
        }
    }
}
