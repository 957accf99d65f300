using UnityEngine;
using Belvavio.Gameplay.Combat;

namespace Belvavio.Gameplay.Appearance
{
    /// <summary>
    /// Drives a creature's Animator from what the body does: its own movement
    /// speed feeds the "Speed" blend parameter (idle / walk / run), and every
    /// attack it makes fires an "Attack" trigger, every hit it takes a "Hit"
    /// trigger. Position stays with the movement scripts.
    /// </summary>
    public class MonsterAnimator : MonoBehaviour
    {
        public Animator Animator => animator;

        [SerializeField] Animator animator;
        [SerializeField] float response = 10f;

        static readonly int SpeedId = Animator.StringToHash("Speed");
        static readonly int AttackId = Animator.StringToHash("Attack");
        static readonly int HitId = Animator.StringToHash("Hit");

        Combatant self;
        Vector3 lastPosition;
        float speed;
        float nextAttackAllowed;

        [SerializeField, Tooltip("Minimum seconds between Attack triggers (multi-target skills hit several times)")]
        float attackRetrigger = 0.35f;

        void Awake()
        {
            // Searched upward so this component can sit on a child model below the Combatant.
            self = GetComponentInParent<Combatant>();
            lastPosition = transform.position;
        }

        void OnEnable()
        {
            Combatant.AnyDamaged += this.OnAnyDamaged;
            lastPosition = transform.position;
            // Speed is cleared on enable so a reused body starts idle instead of blending down
            // from its old speed.
            speed = 0f;
        }

        void OnDisable()
        {
            Combatant.AnyDamaged -= this.OnAnyDamaged;
        }

        void OnAnyDamaged(Combatant victim, Combatant source, int amount)
        {
            // Multi-target skills deliver one event per victim; the retrigger window
            // turns that burst into a single Attack animation.
            if (animator == null || !animator.isActiveAndEnabled) return;
            if (self == null) self = GetComponentInParent<Combatant>();
            // A body that damages itself gets Attack, not Hit, unless the retrigger window is
            // still open.
            if (source != null && source == self && Time.time >= nextAttackAllowed)
            {
                animator.SetTrigger(AttackId);
                // Measured in scaled Time.time, so slow motion stretches the window.
                nextAttackAllowed = Time.time + attackRetrigger;
            }
            else if (victim == self)
            {
                animator.SetTrigger(HitId);
            }
        }

        void Update()
        {
            float dt = Mathf.Max(Time.deltaTime, 1e-4f);
            var delta = transform.position - lastPosition;
            lastPosition = transform.position;
            delta.y = 0f;
            float instant = delta.magnitude / dt;
            if (instant > 20f) instant = 0f;    // blink / pool moves aren't running

            speed = Mathf.Lerp(speed, instant, 1f - Mathf.Exp(-response * dt));
            // Snapping to zero ends the exponential tail; otherwise the blend would hover slightly
            // off idle.
            if (speed < 0.03f) speed = 0f;

            // Position tracking above continues without an Animator. Parameters are written only
            // when a controller is assigned.
            if (animator != null && animator.isActiveAndEnabled && animator.runtimeAnimatorController != null)
            {
                animator.SetFloat(SpeedId, speed);
            }
        }
    }
}
