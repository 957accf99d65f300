/*
 * Toggles whether the player drives the summoned companion or the Tamer. A click only calls the
 * switcher's Toggle, and Update then re-reads the switcher and the party's active body every frame
 * to choose the icon, label, dimming and glow, so the visuals follow the switch without any event
 * wiring.
 */
using UnityEngine;
using UnityEngine.UI;
using Belvavio.Gameplay.Combat;
using Belvavio.Gameplay.Party;

namespace Belvavio.UI.HUD
{
    /// <summary>
    /// Switches who the player drives: Partner (summoned Body) ⇄ Tamer — flips the
    /// <see cref="ControlSwitcher"/> and its icon (companion's element ⇄ the Tamer mark).
    /// </summary>
    public class ControlSwitchButton : MonoBehaviour
    {
        [SerializeField] private ControlSwitcher switcher;
        [SerializeField] private PartyFieldController party;
        [SerializeField] private Button button;
        [SerializeField] private Image icon;
        [SerializeField] private Image glow;
        [SerializeField] private Text label;

        [Header("Icons")]
        [SerializeField] private ElementIconSet partnerIcons = new();
        [SerializeField] private Sprite tamerIcon;

        /// <summary>
        /// The click listener added here is removed in OnDestroy, so the two must keep passing the
        /// same method.
        /// </summary>
        private void Awake()
        {
            if (button != null) button.onClick.AddListener(OnClick);
        }

        private void OnDestroy()
        {
            if (button != null) button.onClick.RemoveListener(OnClick);
        }

        private void OnClick()
        {
            if (switcher != null) switcher.Toggle();
        }

        private void Update()
        {
            // Without a switcher nothing refreshes and the visuals keep whatever they last showed.
            if (switcher == null) return;

            bool onPartner = switcher.IsPartner;
            var body = party != null ? party.ActiveBody : null;
            var companion = body != null ? body.GetComponent<Combatant>() : null;

            // Icon: your companion's element when you drive it, the Tamer's mark to take control back
            if (icon != null)
            {
                // The icon shows the side a tap switches to: the Tamer mark while on the partner,
                // otherwise the companion's element, falling back to Element.None when no body is
                // active.
                var sprite = onPartner ? tamerIcon : partnerIcons.For(companion != null ? companion.Element : Belvavio.Core.Combat.Element.None);
                // A null sprite keeps the previous sprite instead of blanking the icon.
                if (sprite != null) icon.sprite = sprite;
                icon.color = onPartner || switcher.CanControlPartner ? Color.white : new Color(1, 1, 1, 0.4f);
            }
            if (label != null) label.text = onPartner ? Loc.T("คุมเทมเมอร์", "Control Tamer") : Loc.T("คุมคู่หู", "Control partner");
            if (glow != null)
            {
                glow.enabled = onPartner;
                if (onPartner)
                {
                    var c = glow.color;
                    // The alpha swings between 0.35 and 0.60, repeating about every 1.05 s. It
                    // uses unscaled time, so it keeps pulsing at a time scale of 0.
                    c.a = 0.35f + 0.25f * Mathf.Abs(Mathf.Sin(Time.unscaledTime * 3f));
                    glow.color = c;
                }
            }
        }
    }
}
