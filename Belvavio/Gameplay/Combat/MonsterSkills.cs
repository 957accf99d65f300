/*
 * Gives a monster a small set of active skills picked by its current growth form and fires them on
 * demand. Slots() maps slot numbers to indices in the skills array, and every public query and Use
 * go through it, while cooldowns stay keyed by skill index. Use picks a target, pays SP from an
 * optional SpPool, starts the cooldown, may warp the NavMeshAgent next to the target, then lets
 * SkillVfx present the hit and damages enemies around the target. A scaled burst sphere is
 * animated by a coroutine when SkillVfx reports that nothing was shown.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;
using Belvavio.Core.Forms;
using Belvavio.Gameplay.Party;
using Belvavio.Gameplay.Vfx;

namespace Belvavio.Gameplay.Combat
{
    /// <summary>
    /// The monster's own attacks, one set per growth form. A skill unlocks once the monster has
    /// reached its <see cref="Skill.requiresForm"/>, up to 2 at a time (<see cref="Slots"/>), and
    /// fires on the tamer's current combat target, or the nearest enemy in range.
    /// </summary>
    [RequireComponent(typeof(Combatant))]
    public class MonsterSkills : MonoBehaviour
    {
        public const int MaxSlots = 2;

        [System.Serializable]
        public class Skill
        {
            [Tooltip("The form this skill belongs to (Sprout = Baby, Bloom = Rookie, ...). " +
                     "Only usable in that form.")]
            public FormStage requiresForm;
            public string name = "Skill";
            public float power = 2f;
            public float radius = 2f;
            public float cooldownSeconds = 6f;
            [Tooltip("Monster SP spent per use")] public int spCost = 10;
            public bool dashToTarget;
        }

        [SerializeField] private Skill[] skills =
        {
            new Skill(),
        };
        [SerializeField] private float maxRange = 8f;
        [Tooltip("Inactive emissive sphere used as the burst effect")]
        [SerializeField] private Transform burstFx;

        private Combatant self;
        private MonsterForms forms;
        private CompanionCombatAI ai;
        private NavMeshAgent agent;
        /// <summary>
        /// Time.time at which each skill is usable again, indexed like the skills array rather than
        /// by slot, so a cooldown stays with its skill when the slot mapping changes; 0 means ready
        /// at once.
        /// </summary>
        private float[] readyAt;
        private SpPool sp;

        private void Awake()
        {
            self = GetComponent<Combatant>();
            forms = GetComponent<MonsterForms>();
            ai = GetComponent<CompanionCombatAI>();
            agent = GetComponent<NavMeshAgent>();
            sp = GetComponent<SpPool>();
            // Sized once here, so it matches the length the skills array has when Awake runs.
            readyAt = new float[skills.Length];
            // No real stage is -1, so the first Slots() call always rebuilds the mapping.
            slotsStage = -1;
            if (burstFx != null) burstFx.gameObject.SetActive(false);
        }

        /// <summary>
        /// A monster without MonsterForms is treated as being in the Sprout stage.
        /// </summary>
        private FormStage CurrentStage => forms != null ? forms.Stage : FormStage.Sprout;

        private int[] slots = new int[0];
        private int slotsStage = -1;

        public int Count => Slots().Length;

        // Up to 2 skills at a time (MaxSlots): the skills of the current stage, falling back to the
        // latest earlier stage that has any. Recomputed only when the stage changes.
        private int[] Slots()
        {
            int stage = (int)CurrentStage;
            if (stage == slotsStage) return slots;
            slotsStage = stage;
            var list = new System.Collections.Generic.List<int>();
            // The outer loop stops at the first stage that yields any skill; for example, at stage
            // 2 with no stage-2 skills but skills 0, 1 and 3 at stage 1, the slots become [0, 1].
            for (int want = stage; want >= 0 && list.Count == 0; want--)
                for (int i = 0; i < skills.Length && list.Count < MaxSlots; i++)
                    if ((int)skills[i].requiresForm == want) list.Add(i);
            slots = list.ToArray();
            return slots;
        }

        private bool Valid(int slot) => slot >= 0 && slot < Slots().Length;
        private Skill At(int slot) => skills[Slots()[slot]];

        public string NameOf(int i) => Valid(i) ? At(i).name : "-";
        public float CooldownOf(int i) => Valid(i) ? At(i).cooldownSeconds : 0f;
        public float CooldownRemaining(int i) => Valid(i) ? Mathf.Max(0f, readyAt[Slots()[i]] - Time.time) : 0f;

        public bool FormAllows(int i) => Valid(i);

        /// <summary>Hint shown on a locked slot — the form that unlocks it.</summary>
        public string LockedHint(int slot)
        {
            // Returns the display name of the first later stage that has a skill at position slot
            // among its skills in array order; for example, for slot 1, a next stage with one
            // skill is passed over and a stage after it with two skills is named.
            for (int s = (int)CurrentStage + 1; s <= (int)FormStage.Ascended; s++)
            {
                int seen = 0;
                for (int i = 0; i < skills.Length; i++)
                {
                    if ((int)skills[i].requiresForm != s) continue;
                    if (seen++ == slot) return FormStageNames.Display((FormStage)s);
                }
            }
            return "-";
        }

        public int SpCostOf(int i) => Valid(i) ? At(i).spCost : 0;

        // Without an SP pool every skill is affordable.
        public bool HasSpFor(int i) => sp == null || sp.Has(SpCostOf(i));

        public bool IsReady(int i) => Valid(i) && CooldownRemaining(i) <= 0f && HasSpFor(i) && !self.IsDead;

        public bool Use(int i)
        {
            // Every check that can fail without side effects runs first; SP is then spent before
            // the cooldown starts, so a failed spend never costs a cooldown.
            if (!IsReady(i) || !isActiveAndEnabled) return false;
            var target = PickTarget();
            if (target == null) return false;
            int s = Slots()[i];
            var skill = skills[s];
            if (sp != null && !sp.TrySpend(skill.spCost)) return false;
            readyAt[s] = Time.time + skill.cooldownSeconds;

            // Captured before any warp, so the VFX travels from where the monster stood.
            Vector3 origin = transform.position;
            if (skill.dashToTarget && agent != null && agent.isOnNavMesh)
            {
                // Offset from target toward the monster, flattened; when the two are within 0.1
                // units the fixed Vector3.back direction is used instead of normalizing a
                // near-zero vector.
                Vector3 back = transform.position - target.transform.position;
                back.y = 0f;
                // Lands 1.2 units from the target on the monster's side, snapped to the NavMesh
                // within 1.5 units; if no NavMesh point is found, the monster stays put but the
                // skill still fires.
                if (NavMesh.SamplePosition(target.transform.position + (back.sqrMagnitude > 0.01f ? back.normalized : Vector3.back) * 1.2f, out var hit, 1.5f, NavMesh.AllAreas))
                    agent.Warp(hit.position);
            }

            Vector3 center = target.transform.position;
            // Play the skill's VFX; every enemy within the skill's radius, and the target itself,
            // takes the hit. The fallback burst only shows when no VFX was played.
            bool presented = SkillVfx.Play(self, skill.name, origin, center, skill.radius, skill.dashToTarget);
            // Squared distances avoid a square root per combatant; radius 2 gives 4.
            float rSqr = skill.radius * skill.radius;
            var all = Combatant.All;
            // Walking from the end keeps the remaining indices valid should the list shrink while
            // hits are applied.
            for (int k = all.Count - 1; k >= 0; k--)
            {
                var other = all[k];
                if (self.IsEnemyOf(other) && !other.IsDead && (((other.transform.position - center).sqrMagnitude <= rSqr) || other == target))
                {
                    other.TakeHit(self, skill.power);
                    // Reported once for each enemy hit, so an area skill striking three enemies
                    // reports three hits.
                    if (forms != null) forms.NotifyHitDealt();
                }
            }
            if (!presented && burstFx != null) StartCoroutine(Burst(center, skill.radius));
            return true;
        }

        public bool UseAnyReady()
        {
            int n = Count;
            // Tries slots in order; a ready slot can still fail in Use, for example with no target
            // in range, and then the next slot is tried.
            for (int i = 0; i < n; i++)
                if (IsReady(i) && Use(i)) return true;
            return false;
        }

        /// <summary>The tamer's current enemy if it is targetable and in range, otherwise the nearest
        /// enemy in range.</summary>
        private Combatant PickTarget()
        {
            var fromTamer = ai != null && ai.Tamer != null ? ai.Tamer.Target : null;
            // Compared as squared distances; the default maxRange of 8 gives 64.
            if (fromTamer != null && fromTamer.IsTargetable &&
                ((fromTamer.transform.position - transform.position).sqrMagnitude <= maxRange * maxRange))
                return fromTamer;
            return Combatant.FindNearestEnemy(transform.position, self.Faction, maxRange);
        }

        private IEnumerator Burst(Vector3 at, float radius)
        {
            burstFx.position = at + Vector3.up * 0.4f;
            burstFx.gameObject.SetActive(true);
            float size = Mathf.Max(0.5f, radius * 2f);
            // t runs from 0 to 1 over about 0.3 seconds, growing the sphere from 0.3 to twice the
            // radius (at least 0.5); radius 2 ends at size 4.
            for (float t = 0f; t < 1f; t += Time.deltaTime / 0.3f)
            {
                burstFx.localScale = Vector3.one * Mathf.Lerp(0.3f, size, t);
                yield return null;
            }
            burstFx.gameObject.SetActive(false);
        }
    }
}
