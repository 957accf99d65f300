/*
 * Shows the frame for TamerCombat's current target, fading it in and out by CanvasGroup alpha
 * rather than toggling it. When the target changes, the HP fill snaps to the new target's value
 * and then eases toward it each frame. Name, level and element colour are rewritten every frame
 * while a live target is held.
 */
using UnityEngine;
using UnityEngine.UI;
using Belvavio.Core.Combat;
using Belvavio.Gameplay.Combat;

namespace Belvavio.UI.HUD
{
    /// <summary>
    /// Enemy unit frame below the player's: name, level, HP bar, element mark — shown
    /// whenever Tab targeting holds someone.
    /// </summary>
    public class TargetFrameView : MonoBehaviour
    {
        [SerializeField] TamerCombat tamer;   // supplies Target
        [SerializeField] CanvasGroup group;
        [SerializeField] Image       elementDot;
        [SerializeField] Text        nameText;
        [SerializeField] Text        levelText;
        [SerializeField] Image       hpFill;

        /// <summary>
        /// The last target drawn, kept only to detect a switch of target.
        /// </summary>
        Combatant shown;

        void Update()
        {
            Combatant target = tamer != null ? tamer.Target : null;
            // A dead target counts as no target, so the frame fades out.
            bool have = target != null && !target.IsDead;

            // Fade rather than blink in and out.
            if (group != null)
            {
                // At 6 per second, a full fade takes about 0.17 seconds. While fading out, the
                // texts keep their last values because the code below is skipped.
                group.alpha = Mathf.MoveTowards(group.alpha, have ? 1f : 0f, Time.unscaledDeltaTime * 6f);
                // Cleared every frame so the frame never catches clicks meant for the world behind
                // it.
                group.blocksRaycasts = false;
            }
            if (!have) return;

            if (target != shown)
            {
                shown = target;
                // Snapping here prevents the bar from sliding over from the previous target's HP.
                if (hpFill != null) hpFill.fillAmount = target.Hp01;
            }

            // Wild targets get a qualified, localised name through Loc.T, while others show
            // DisplayName unchanged.
            if (nameText  != null)
                nameText.text = target.Faction == Faction.Wild
                    ? Loc.T(target.DisplayName + " ป่า", "Wild " + target.DisplayName)
                    : target.DisplayName;
            if (levelText != null) levelText.text = $"Lv {target.Level}";
            if (elementDot != null) elementDot.color = HudTheme.ElementColor(target.Element);
            if (hpFill != null)
                hpFill.fillAmount = Mathf.MoveTowards(hpFill.fillAmount, target.Hp01, Time.unscaledDeltaTime * 2f);
        }
    }
}
