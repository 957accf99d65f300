namespace Belvavio.Gameplay.Boss
{
    using System.Collections;
    using UnityEngine;
    using UnityEngine.AI;
    using UnityEngine.InputSystem;
    using Belvavio.Gameplay.Combat;
    using Belvavio.Gameplay.Party;
    using Belvavio.Gameplay.Save;

    /// <summary>
    /// Lets the player control the partner during the boss fight: dodge roll and close-range attack,
    /// both paid from a stamina bar that regenerates after a short pause.
    /// </summary>
    public sealed class PartnerBossControl : MonoBehaviour
    {
        public SpermCellBoss Boss;

        private Combatant self;
        private NavMeshAgent agent;
        private Transform visual;
        private MonsterForms forms;
        private float lastSpend;
        private float attackReadyAt;
        private Vector3 lastPos;
        private Vector3 moveDir;

        public const float MaxStamina = 100f;
        /// <summary>
        /// A full bar pays for three dodges (84) or eleven attacks (99); the fourth dodge is
        /// refused with 16 left.
        /// </summary>
        public const float DodgeCost = 28f;
        public const float AttackCost = 9f;
        private const float RegenPerSecond = 32f;
        private const float RegenDelay = 0.7f;
        private const float AttackCooldown = 0.55f;
        private const float AttackPower = 1.3f;

        private void Awake()
        {
            this.self = this.GetComponent<Combatant>();
            this.agent = this.GetComponent<NavMeshAgent>();
            this.visual = this.transform.Find("Visual");
            this.forms = this.GetComponent<MonsterForms>();
            // Seeded so the first frame's step is zero rather than the distance from the origin.
            this.lastPos = this.transform.position;
        }

        /// <summary>
        /// Clears what RollRoutine resets at its end. If the roll coroutine is cut off, the partner
        /// would otherwise stay invulnerable, flagged as rolling and drawn mid-spin.
        /// </summary>
        private void OnDisable()
        {
            this.Rolling = false;
            if (this.self != null)
            {
                this.self.Invulnerable = false;
            }

            if (this.visual != null)
            {
                this.visual.localRotation = Quaternion.identity;
            }
        }

        /// <summary>
        /// Tracks the movement direction, regenerates stamina and reads the dodge keys.
        /// </summary>
        private void Update()
        {
            // movement since last frame on the ground plane, smoothed into moveDir
            var step = this.transform.position - this.lastPos;
            step.y = 0f;
            // Steps under 0.02 units per frame are ignored, so jitter while standing does not turn
            // moveDir.
            if (step.sqrMagnitude > 0.0004f)
            {
                this.moveDir = Vector3.Lerp(this.moveDir, step.normalized, 0.5f);
            }

            this.lastPos = this.transform.position;

            // Regen waits 0.7 s after the last spend and pauses during a roll. At 32 per second an
            // empty bar then refills in about 3.1 s.
            if (!this.Rolling && Time.time - this.lastSpend > RegenDelay)
            {
                this.Stamina = Mathf.Min(MaxStamina, this.Stamina + (RegenPerSecond * Time.deltaTime));
            }

            if (Keyboard.current is not null)
            {
                if (Keyboard.current.leftShiftKey.wasPressedThisFrame
                    || Keyboard.current.leftCtrlKey.wasPressedThisFrame)
                {
                    this.TryDodge();
                }
            }
        }

        /// <summary>
        /// Starts a dodge roll along the movement direction (backwards when standing still).
        /// Returns false when the roll could not start.
        /// </summary>
        public bool TryDodge()
        {
            if (this.Rolling || this.self == null || this.self.IsDead || this.self.IsExhausted)
            {
                return false;
            }

            if (this.Stamina < DodgeCost)
            {
                this.EmptyFlashUntil = Time.time + 0.4f;
                return false;
            }

            this.Stamina -= DodgeCost;
            this.lastSpend = Time.time;
            // moveDir is smoothed, not normalized. Below a length of about 0.32, for example right
            // after reversing, the roll goes backwards instead.
            var dir = this.moveDir.sqrMagnitude > 0.1f ? this.moveDir.normalized : -this.transform.forward;
            this.StartCoroutine(this.RollRoutine(dir));
            return true;
        }

        /// <summary>
        /// Partner attack: turns to the boss, steps in when slightly out of reach and swings.
        /// Returns false only when attacking is not possible at all.
        /// </summary>
        public bool TryAttack()
        {
            if (this.Rolling || this.Boss == null || this.Boss.Self == null || this.Boss.Self.IsDead
                || this.self == null || this.self.IsExhausted || this.self.IsDead)
            {
                return false;
            }

            // From here on the method returns true: true means the input was taken, not that a
            // swing happened.
            if (Time.time < this.attackReadyAt)
            {
                return true;
            }

            if (this.Stamina < AttackCost)
            {
                this.EmptyFlashUntil = Time.time + 0.4f;
                return true;
            }

            var delta = this.Boss.transform.position - this.transform.position;
            delta.y = 0f;
            // gap is the flat distance to the boss's surface, using the boss's Radius rather than
            // a collider.
            var gap = delta.magnitude - this.Boss.Radius;
            if (gap > 3.4f)
            {
                GameMessages.Post(Loc.T("บอสอยู่ไกลเกินไป เข้าไปใกล้อีกหน่อย", "The boss is too far away. Move a bit closer"));
                // Repeated presses within 0.3 s do not post the message again.
                this.attackReadyAt = Time.time + 0.3f;
                return true;
            }

            this.Stamina -= AttackCost;
            this.lastSpend = Time.time;
            this.attackReadyAt = Time.time + AttackCooldown;

            if (delta.sqrMagnitude > 0.01f)
            {
                this.transform.rotation = Quaternion.LookRotation(delta.normalized, Vector3.up);
            }

            // step into the engage range
            if (gap > 1.5f && this.agent != null && this.agent.isOnNavMesh)
            {
                // Steps to about 1.3 from the surface, at most 2.2 at once. A gap of 3.4 steps 2.1
                // and ends at 1.3, within the 2.7 the swing checks.
                this.agent.Move(delta.normalized * Mathf.Min(gap - 1.3f, 2.2f));
            }

            this.StartCoroutine(this.SwingRoutine());
            return true;
        }

        private IEnumerator RollRoutine(Vector3 dir)
        {
            this.Rolling = true;
            this.self.Invulnerable = true; // invulnerable for the first 0.36s of the roll
            if (dir.sqrMagnitude > 0.01f)
            {
                this.transform.rotation = Quaternion.LookRotation(dir, Vector3.up);
            }

            for (var t = 0f; t < 0.45f; t += Time.deltaTime)
            {
                var u = t / 0.45f;

                if (t > 0.36f)
                {
                    this.self.Invulnerable = false;
                }

                if (this.agent != null && this.agent.isOnNavMesh)
                {
                    // 15.555556 units per second over the 0.45 s roll is a travel of 7 units.
                    this.agent.Move(dir * (15.555556f * Time.deltaTime));
                }

                if (this.visual != null)
                {
                    this.visual.localRotation = Quaternion.Euler(u * 360f, 0f, 0f);
                }

                yield return null;
            }

            this.self.Invulnerable = false;
            if (this.visual != null)
            {
                this.visual.localRotation = Quaternion.identity;
            }

            this.Rolling = false;
        }

        /// <summary>
        /// Short visual push on the punch; damage lands after 0.09s if the boss is still in reach.
        /// </summary>
        private IEnumerator SwingRoutine()
        {
            // The 0.55 s cooldown outlasts this 0.19 s swing, so a new swing never captures
            // basePos while the visual is still pushed forward.
            var basePos = this.visual != null ? this.visual.localPosition : Vector3.zero;
            if (this.visual != null)
            {
                this.visual.localPosition = basePos + (Vector3.forward * 0.55f);
            }

            yield return new WaitForSeconds(0.09f);
            if (this.Boss != null && this.Boss.Self != null && !this.Boss.Self.IsDead)
            {
                var delta = this.Boss.transform.position - this.transform.position;
                delta.y = 0f;
                // Reach is checked again when the hit lands, since either side may have moved
                // during the 0.09 s.
                if (delta.magnitude - this.Boss.Radius <= 2.7f)
                {
                    this.Boss.Self.TakeHit(this.self, AttackPower);
                    if (this.forms != null)
                    {
                        this.forms.NotifyHitDealt();
                    }
                }
            }

            yield return new WaitForSeconds(0.1f);
            if (this.visual != null)
            {
                this.visual.localPosition = basePos;
            }
        }

        /// <summary>Bar value 0–100.</summary>
        public float Stamina { get; private set; } = MaxStamina;

        public bool Rolling { get; private set; }

        /// <summary>Time until which the UI flashes the bar after an action was blocked by low stamina.</summary>
        public float EmptyFlashUntil { get; private set; }
    }
}
