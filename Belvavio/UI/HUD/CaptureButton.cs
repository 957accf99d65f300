/*
 * Drives the HUD capture control: the on-screen button and the E key both call the tamer's
 * UseCapture, and every frame Update reads the tamer's cooldown, SP and capture state to refresh
 * the cooldown fill, countdown text, label, icon tint, glow and interactability. ShowRuneFor swaps
 * the icon to the rune for the current target's element, and caches that target in shownFor so the
 * icon is only rewritten when the target changes. The key action is created in Awake, which runs
 * before OnEnable enables it.
 */
using Belvavio.Gameplay.Combat;
using Belvavio.Gameplay.Vfx;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.InputSystem;

namespace Belvavio.UI.HUD
{
    /// <summary>
    /// ปุ่มจับ — กดเพื่อ "พยายาม" ถ้าเป้าอ่อนพอและ SP พอ จะจับได้
    /// </summary>
    public class CaptureButtonView : MonoBehaviour
    {
        [SerializeField] private TamerCombat tamer;
        [SerializeField] private Button button;
        [SerializeField] private Image icon;
        [SerializeField] private Image glow;
        [SerializeField] private Image cooldown;
        [SerializeField] private Text cooldownText;
        [SerializeField] private Text nameText;

        private InputAction key;
        private Sprite defaultIcon;
        private Vector2 defaultIconSize;
        private Capturable shownFor;

        void Awake()
        {
            if (button != null) button.onClick.AddListener(Use);
            key = new InputAction("Capture", InputActionType.Button, "<Keyboard>/e");
            key.performed += _ => Use();
            // Original sprite and size are kept so ShowRuneFor can restore them when there is no
            // target or no rune.
            if (icon != null) { defaultIcon = icon.sprite; defaultIconSize = icon.rectTransform.sizeDelta; }
        }

        // ปุ่มจับไม่ใช่แก้วเงินเสมอไป — ตัวที่ถนัดธาตุไหนเด็ดดอกของธาตุนั้น จะได้รู้ก่อนกดว่าคุ้ม
        void ShowRuneFor(Capturable target)
        {
            // A null target while shownFor is already null also returns here, so the default icon
            // is not reapplied every frame.
            if (icon == null || target == shownFor) return;
            shownFor = target;

            Combatant c = target != null ? target.GetComponent<Combatant>() : null;
            Sprite rune = c != null ? CaptureRunes.For(c.Element) : null;
            icon.sprite = rune != null ? rune : defaultIcon;
            icon.preserveAspect = true;
            // A rune is drawn 4% larger than the default, e.g. 100x100 becomes 104x104.
            icon.rectTransform.sizeDelta = rune != null ? defaultIconSize * 1.04f : defaultIconSize;
        }

        void OnEnable() => key.Enable();
        void OnDisable() => key.Disable();
        void OnDestroy() => key.Dispose();

        void Use()
        {
            if (tamer != null) tamer.UseCapture();
        }

        void Update()
        {
            if (tamer == null) return;
            float cd = tamer.CaptureCooldownRemaining;
            bool hasSp = tamer.Sp >= tamer.CaptureSpCost;
            // while you're doing it, the old picture has to stay until you let go
            Capturable target = tamer.IsCapturing ? shownFor : tamer.FindCaptureTarget();
            bool ready = !tamer.IsCapturing && target != null;
            ShowRuneFor(target);

            if (cooldown != null)
            {
                cooldown.enabled = cd > 0f;
                // The fill is remaining over total, e.g. 1.5 of 3 seconds gives 0.5; the 0.01
                // floor avoids dividing by zero when the cooldown length is 0.
                cooldown.fillAmount = Mathf.Clamp01(cd / Mathf.Max(0.01f, tamer.CaptureCooldownSeconds));
            }
            if (cooldownText != null)
            {
                cooldownText.enabled = cd > 0f;
                // From 1 second up it shows a whole number (2.6 shows "3"); below that it shows
                // one decimal, e.g. "0.4".
                cooldownText.text = cd >= 1f ? $"{cd:0}" : $"{cd:0.0}";
            }
            if (nameText != null)
                nameText.text = tamer.IsCapturing ? Loc.T("กำลังจับ", "Capturing")
                    : !hasSp ? Loc.T("SP ไม่พอ", "No SP") : Loc.T("จับ", "Capture");

            if (icon != null)
                icon.color = hasSp ? Color.white : new Color(1f, 1f, 1f, 0.45f);
            if (glow != null)
            {
                glow.enabled = ready && cd <= 0f && hasSp;
                // Alpha pulses between 0.35 and 0.6 on unscaled time, so it keeps pulsing when
                // time scale is 0.
                glow.color = new Color(0.55f, 1f, 0.75f, 0.35f + 0.25f * Mathf.Abs(Mathf.Sin(Time.unscaledTime * 4f)));
            }
            // Unlike the glow, clickability ignores SP and target, so a press can still reach
            // UseCapture without them.
            if (button != null) button.interactable = cd <= 0f && !tamer.IsCapturing;
        }
    }
}
