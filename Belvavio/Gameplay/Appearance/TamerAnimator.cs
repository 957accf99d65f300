using UnityEngine;
using UnityEngine.InputSystem;

namespace Belvavio.Gameplay.Appearance
{
    /// <summary>
    /// Drives the Locomotion state machine on the tamer's Animator.
    ///
    /// The machine blends Idle / Walk / Run by a single float "Speed", which is
    /// MEASURED from actual travel: distance covered this frame over time
    /// elapsed. Driving it from input alone would leave the tamer "running in
    /// place" while she is actually held off by a wall.
    ///
    /// The measured value is low-pass filtered (<see cref="response"/>) so a
    /// frame hitch cannot flick Run → Idle → Run and fire the transitions'
    /// blends as a stutter.
    /// </summary>
    public class TamerAnimator : MonoBehaviour
    {
        [SerializeField] private TamerAppearance appearance;

        [Tooltip("How fast the measured speed follows the real one (1/s)")]
        [SerializeField] private float response = 12f;

        [Tooltip("Ignore jumps above this (teleports / respawn)")]
        [SerializeField] private float maxSpeed = 10f;

        private InputAction danceKey;

        private static readonly int SpeedId = Animator.StringToHash("Speed");
        private static readonly int DanceId = Animator.StringToHash("Dance");

        private Vector3 lastPosition;
        private float speed;

        /// <summary>Current blend-tree input, m/s. For tests.</summary>
        public float Speed => speed;

        private void Awake()
        {
            // G triggers a dance.
            danceKey = new InputAction("Dance", InputActionType.Button, "<Keyboard>/g");
            danceKey.performed += _ => Dance();
            
            // Seeded here so the first Update measures from the spawn point, not the world origin.
            lastPosition = transform.position;
        }

        private void OnEnable() => danceKey.Enable();
        private void OnDisable() => danceKey.Disable();
        private void OnDestroy() => danceKey.Dispose();

        /// <summary>Play a dance. Ignored while moving.</summary>
        public void Dance()
        {
            var anim = appearance != null ? appearance.CurrentAnimator : null;
            // After stopping from 1 m/s, speed falls below 0.1 in about 0.19 s (e^(-12t) = 0.1),
            // so a dance is accepted shortly after a stop.
            if (anim == null || speed >= 0.1f)
                return;
            anim.SetTrigger(DanceId);
        }

        private void Update()
        {
            float dt = Mathf.Max(Time.deltaTime, 0.0001f);
            Vector3 delta = transform.position - lastPosition;
            lastPosition = transform.position;
            delta.y = 0f;
            
            float instant = delta.magnitude / dt;
            if (instant > maxSpeed) instant = 0f;      // teleport, not a real step
            
            // Frame-rate independent: at 60 fps each frame closes about 18% of the gap (1 -
            // e^(-0.2)).
            speed = Mathf.Lerp(speed, instant, 1f - Mathf.Exp(-response * dt));
            // The exponential only approaches zero, so without this snap Speed would never reach
            // exactly 0.
            if (speed < 0.02f) speed = 0f;             // settle fully into Idle
            
            var anim = appearance != null ? appearance.CurrentAnimator : null;
            // Speed is still measured while no animator is set, so the value is current when one
            // appears.
            if (anim == null || anim.runtimeAnimatorController == null)
                return;
            anim.SetFloat(SpeedId, speed);
        }
    }
}
