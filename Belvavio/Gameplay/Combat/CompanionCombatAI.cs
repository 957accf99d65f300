using UnityEngine;
using UnityEngine.AI;
using Belvavio.Gameplay.Party;

namespace Belvavio.Gameplay.Combat
{
    /// <summary>
    /// Companion behaviour: follow the tamer, engage enemies within defendRadius
    /// of the tamer, auto-attack within melee range while engaged, and go back
    /// to following when no targets remain.
    /// </summary>
    [RequireComponent(typeof(NavMeshAgent))]
    [RequireComponent(typeof(Combatant))]
    [RequireComponent(typeof(CompanionFollower))]
    public class CompanionCombatAI : MonoBehaviour
    {
        [SerializeField] TamerCombat tamer;
        [SerializeField] float defendRadius = 5f;
        [SerializeField] float attackRange = 1.5f;
        [SerializeField] float attackInterval = 1f;
        [SerializeField] float attackPower = 1.2f;
        [SerializeField] float chaseSpeed = 7f;
        [SerializeField] float maxDistanceFromTamer = 14f;
        [SerializeField, Tooltip("Full Auto evolves once EE reaches this")]
        float fullAutoEvolveAt = 60f;

        public TamerCombat Tamer { get => tamer; set => tamer = value; }

        /// <summary>While true the player steers this companion: it only engages
        /// the tamer's target and leaves its follower alone.</summary>
        public bool PlayerControlled { get; set; }

        NavMeshAgent agent;
        Combatant self;
        CompanionFollower follower;
        Combatant target;
        MonsterForms forms;
        MonsterSkills skills;
        float nextAttackTime;

        void Awake()
        {
            agent = GetComponent<NavMeshAgent>();
            self = GetComponent<Combatant>();
            follower = GetComponent<CompanionFollower>();
            forms = GetComponent<MonsterForms>();
            skills = GetComponent<MonsterSkills>();
        }

        void OnDisable()
        {
            // Clearing the target makes Engaged false at once. The follower is re-enabled because
            // Update may have switched it off.
            target = null;
            if (follower != null) follower.enabled = true;
        }

        /// <summary>True while attacking an enemy.</summary>
        public bool Engaged => target != null;

        void Update()
        {
            // Agent calls like SetDestination and ResetPath need an agent placed on a NavMesh, so
            // nothing runs until it has been placed.
            if (tamer == null || self.IsDead || !agent.isOnNavMesh) return;

            // EXHAUSTION: out on their feet - no following, no moving, no attacks.
            if (self.IsExhausted)
            {
                // OnDisable turns the follower back on, so exhaustion never leaves it disabled for
                // good.
                if (follower.enabled) follower.enabled = false;
                if (agent.hasPath) agent.ResetPath();
                return;
            }

            // Player-controlled companions leave the follower as it is - the
            // player steers directly.
            target = PickTarget();
            bool engaged = target != null;
            // The follower is toggled only when its state disagrees with engagement, so it runs
            // exactly while there is no target.
            if (!PlayerControlled && follower.enabled == engaged)
                follower.enabled = !engaged;
            if (!engaged) return;

            // Full Auto also drives the fight: evolves a child form once EE is
            // high enough and fires any ready skill.
            if (BattleSettings.Mode == AutoMode.FullAuto)
            {
                // Only a Sprout evolves here, and the check repeats every engaged frame until EE
                // reaches fullAutoEvolveAt.
                if (forms != null && forms.Stage == Belvavio.Core.Forms.FormStage.Sprout &&
                    forms.Energy.Value >= fullAutoEvolveAt)
                    forms.TryEvolve();
                if (skills != null) skills.UseAnyReady();
            }

            var toTarget = target.transform.position - transform.position;
            // Height is ignored so a target standing above or below can still come within
            // attackRange.
            toTarget.y = 0f;

            if (toTarget.magnitude > attackRange)
            {
                // Speed is reapplied every frame so changes to SpeedMultiplier take effect
                // mid-chase.
                agent.speed = chaseSpeed * self.SpeedMultiplier;
                agent.SetDestination(target.transform.position);
                return;
            }
            if (agent.hasPath) agent.ResetPath();
            if (toTarget.sqrMagnitude > 0.001f)
                transform.rotation = Quaternion.RotateTowards(
                    transform.rotation, Quaternion.LookRotation(toTarget.normalized, Vector3.up),
                    720f * Time.deltaTime);

            if (Time.time >= nextAttackTime)
            {
                // With attackInterval 1 and multiplier 2 the next hit comes 0.5 s later. The 0.1
                // floor caps the wait at 10 s and avoids dividing by zero.
                nextAttackTime = Time.time + attackInterval / Mathf.Max(0.1f, self.AttackRateMultiplier);
                target.TakeHit(self, attackPower);
                if (forms != null) forms.NotifyHitDealt();
            }
        }

        Combatant PickTarget()
        {
            // Player control: only what the tamer is focused on gets engaged -
            // no leash, no area defence (the player is the brain).
            if (PlayerControlled)
            {
                var focused = tamer.Target;
                return focused != null && focused.IsTargetable ? focused : null;
            }

            Vector3 tamerPos = tamer.transform.position;
            // This is the leash. Past maxDistanceFromTamer the companion drops every target, so
            // the follower pulls it back.
            if ((transform.position - tamerPos).sqrMagnitude > maxDistanceFromTamer * maxDistanceFromTamer)
                return null;

            Combatant tamerTarget = tamer.Target;
            if (tamerTarget != null && tamerTarget.IsTargetable) return tamerTarget;
            // The current target is kept while it stays within the leash of the tamer, so the
            // companion does not hop between nearest enemies.
            if (target != null && target.IsTargetable &&
                (target.transform.position - tamerPos).sqrMagnitude <= maxDistanceFromTamer * maxDistanceFromTamer)
                return target;

            // Manual mode never engages on its own - it follows until the player
            // picks something. Semi Auto / Full Auto defend.
            if (BattleSettings.Mode == AutoMode.Manual) return null;

            // Defend: the nearest enemy within defendRadius of the tamer.
            return Combatant.FindNearestEnemy(tamerPos, self.Faction, defendRadius);
        }
    }
}
