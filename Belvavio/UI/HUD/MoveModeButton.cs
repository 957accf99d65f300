/*
 * A walk/run toggle for the HUD. Toggle flips the flag, saves it to player prefs, then pushes it
 * to the motor and the visuals through Apply. Update forces the motor to match the flag every
 * frame and pulses the glow while running.
 */
using UnityEngine;
using UnityEngine.UI;
using Belvavio.Gameplay.Movement;

namespace Belvavio.UI.HUD
{
    public class MoveModeButton : MonoBehaviour
    {
        private const string PrefKey = "belvavio.moveMode.run";

        [SerializeField] private TamerMotor motor;
        [SerializeField] private Button button;
        [SerializeField] private Image icon;
        [SerializeField] private Image glow;
        [SerializeField] private Text label;
        [SerializeField] private Sprite walkIcon;
        [SerializeField] private Sprite runIcon;

        private bool running;

        private void Awake()
        {
            running = true;                       // default: run
            if (motor != null) motor.Running = true;
            // The button starts hidden until something else activates its game object.
            gameObject.SetActive(false);
        }

        private void OnDestroy()
        {
            if (button != null) button.onClick.RemoveListener(Toggle);
        }

        public void Toggle()
        {
            running = !running;
            // Saving is best-effort: any exception from PlayerPrefs is swallowed, so the toggle
            // still applies.
            try { PlayerPrefs.SetInt(PrefKey, running ? 1 : 0); } catch { }
            Apply();
        }

        private void Apply()
        {
            if (motor != null) motor.Running = running;
            if (label != null) label.text = running ? Loc.T("วิ่ง", "Run") : Loc.T("เดิน", "Walk");
            if (icon != null)
            {
                var s = running ? runIcon : walkIcon;
                // A missing sprite keeps the previous one instead of blanking the icon.
                if (s != null) icon.sprite = s;
            }
            if (glow != null) glow.enabled = running;
        }

        private void Update()
        {
            // Another system may have flipped the motor; keep in sync.
            if (motor != null && motor.Running != running) motor.Running = running;
            if (glow != null && running)
            {
                var c = glow.color;
                // Alpha swings between 0.35 and 0.55, repeating about every 1.05 s because taking
                // the absolute value halves the sine's period. It runs on unscaled time, so it
                // keeps pulsing when timeScale is zero.
                c.a = 0.35f + 0.2f * Mathf.Abs(Mathf.Sin(Time.unscaledTime * 3f));
                glow.color = c;
            }
        }
    }
}
