/*
 * Runs a per-frame state machine for a wild monster on a NavMeshAgent. It does nothing while dead
 * or off the NavMesh. While returning home it waits for arrival and then heals fully. Otherwise it
 * keeps or finds a target, gives up past the leash distance, chases until in range, and then hits
 * on a timer. With no target it wanders around home. Home is recorded in OnEnable, so each
 * reactivation, such as a spawner respawn at a new point, sets a new home.
 */
using Belvavio.Gameplay.Save;
using UnityEngine;
using UnityEngine.AI;

namespace Belvavio.Gameplay.Combat
{
    /// <summary>
    /// AI ของมอนสเตอร์ป่า: ยืน/เดินเล่นรอบ ๆ จุดเกิด · เห็นศัตรูใน aggroRadius (หรือโดนตี) แล้วเดินไล่
    /// ถึงรัศมี attackRange → ตีเป็นจังหวะ · ไล่ไกลจากจุดเกิดเกิน leashRadius → กลับบ้านแล้วฟื้นเลือดเต็ม
    /// </summary>
    [RequireComponent(typeof(NavMeshAgent), typeof(Combatant))]
    public class WildMonsterAI : MonoBehaviour
    {
        private NavMeshAgent agent;
        private Combatant self;
        private Combatant target;
        private Vector3 home;
        private bool returningHome;
        private float nextAttackTime;
        private float nextWanderTime;

        private void Awake()
        {
            agent = GetComponent<NavMeshAgent>();
            self = GetComponent<Combatant>();
            // A tight stopping distance with fast turning and acceleration lets the agent close
            // right up on its destination.
            agent.stoppingDistance = 0.1f;
            agent.angularSpeed = 540f;
            agent.acceleration = 20f;
            // Subscribed in Awake and removed in OnDestroy, so the handler stays attached across
            // disable and enable cycles.
            self.Damaged += OnDamaged;
        }

        private void OnDestroy()
        {
            if (self != null) self.Damaged -= OnDamaged;
        }

        public Combatant Target => target;
        public bool IsAggro => target != null;

        private void OnEnable()
        {
            home = transform.position;
            target = null;
            returningHome = false;
            // A random first delay keeps monsters enabled together from all starting to wander on
            // the same frame.
            nextWanderTime = Time.time + Random.Range(0.5f, 2.5f);
        }

        private void OnDamaged(Combatant source, int damage)
        {
            // The latest attacker replaces any current target. Hits are ignored while walking
            // home, so a leashed monster cannot be pulled back before it arrives.
            if (!returningHome && source != null && source.IsTargetable) target = source;
        }

        [SerializeField] private float wanderRadius = 5f;
        [SerializeField] private float aggroRadius = 5f;
        [SerializeField] private float leashRadius = 14f;
        [SerializeField] private float attackRange = 1.5f;
        [SerializeField] private float attackInterval = 1.6f;
        [SerializeField] private float attackPower = 1f;
        [SerializeField] private float wanderSpeed = 2.4f;
        [SerializeField] private float chaseSpeed = 4.2f;

        private void Update()
        {
            if (self.IsDead || !agent.isOnNavMesh) return;

            if (returningHome)
            {
                // The pathPending check keeps remainingDistance from being read before a path
                // exists. Arriving within 0.6 m ends the return and restores full health.
                if (!agent.pathPending && agent.remainingDistance <= 0.6f)
                {
                    returningHome = false;
                    self.HealFull();
                }
                return;
            }

            // An untargetable target is dropped first, so the search below can pick the nearest
            // enemy faction within aggroRadius in the same frame.
            if (target != null && !target.IsTargetable) target = null;
            if (target == null) target = Combatant.FindNearestEnemy(transform.position, self.Faction, aggroRadius);

            if (target != null)
            {
                float offHome = (transform.position - home).sqrMagnitude;
                // The leash is measured from the monster's own position to home and compared
                // squared. A leashRadius of 14 means more than 196.
                if (offHome > leashRadius * leashRadius)
                {
                    // ไล่ไกลจากจุดเกิดเกิน leashRadius → เลิกไล่แล้วกลับบ้าน
                    target = null;
                    returningHome = true;
                    // Heads home at chase speed, and the next frames run only the returning
                    // branch.
                    agent.speed = chaseSpeed * self.SpeedMultiplier;
                    agent.SetDestination(home);
                    return;
                }

                Vector3 toTarget = target.transform.position - transform.position;
                // Height is flattened so a target above or below does not count toward the attack
                // range.
                toTarget.y = 0f;
                float dist = toTarget.magnitude;
                if (dist > attackRange)
                {
                    agent.speed = chaseSpeed * self.SpeedMultiplier;
                    // The destination is reissued every frame so the chase follows a moving
                    // target.
                    agent.SetDestination(target.transform.position);
                }
                else
                {
                    // Clears the path so the monster stands still, then turns toward the target at
                    // up to 540° per second.
                    if (agent.hasPath) agent.ResetPath();
                    if (toTarget.sqrMagnitude > 0.001f)
                        transform.rotation = Quaternion.RotateTowards(transform.rotation,
                            Quaternion.LookRotation(toTarget.normalized, Vector3.up), 540f * Time.deltaTime);
                    // nextAttackTime starts at zero, so the first hit lands as soon as the monster
                    // is in range, then once per attackInterval.
                    if (Time.time >= nextAttackTime)
                    {
                        nextAttackTime = Time.time + attackInterval;
                        target.TakeHit(self, attackPower);
                    }
                }
                return;
            }

            if (Time.time >= nextWanderTime)
            {
                nextWanderTime = Time.time + Random.Range(2.5f, 5f);
                Vector2 circle = Random.insideUnitCircle * wanderRadius;
                // The wander point lies within wanderRadius of home and is snapped to the NavMesh
                // within 2 m. If no point is found, the monster waits for the next interval.
                if (NavMesh.SamplePosition(home + new Vector3(circle.x, 0f, circle.y), out NavMeshHit hit, 2f, NavMesh.AllAreas))
                {
                    agent.speed = wanderSpeed * self.SpeedMultiplier;
                    agent.SetDestination(hit.position);
                }
            }
        }
    }
}
