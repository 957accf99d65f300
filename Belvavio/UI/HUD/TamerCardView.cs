/*
 * Binds the player's unit frame to live data every frame: HP from the Combatant, SP from
 * TamerCombat, and EXP and level from ProgressionService. The name updates only when
 * AccountService raises Changed. The bars ease toward their targets using unscaled time, so they
 * keep moving when the time scale is zero. Start attaches a LivePortrait to the "Portrait" child
 * if it lacks one.
 */
using UnityEngine;
using UnityEngine.UI;
using Belvavio.Gameplay.Account;
using Belvavio.Gameplay.Combat;
using Belvavio.Gameplay.Party;
using Belvavio.Core.Progression;

namespace Belvavio.UI.HUD
{
    /// <summary>
    /// The player's unit frame, top left: bordered portrait, a thin HP bar with the
    /// figure beside it, an SP bar, an EXP strip beneath, name and level below.
    /// </summary>
    public class TamerCardView : MonoBehaviour
    {
        [SerializeField] Combatant  tamer;
        [SerializeField] TamerCombat combat;
        [SerializeField] Text       nameText;
        [SerializeField] Image      spFill;
        [SerializeField] Text       spText;
        [SerializeField] Image      hpFill;
        [SerializeField] Text       hpText;
        [SerializeField] Image      expFill;
        [SerializeField] Text       expText;
        [SerializeField] Text       levelText;

        /// <summary>
        /// Refreshes right after subscribing, so a name set before this component was enabled still
        /// appears.
        /// </summary>
        void OnEnable()  { AccountService.Changed += RefreshName; RefreshName(); }
        void OnDisable() => AccountService.Changed -= RefreshName;

        void Start()
        {
            // Looks up a direct child named exactly "Portrait". If it is missing, no portrait
            // component is added.
            var showcase = transform.Find("Portrait");
            if (showcase != null && showcase.GetComponent<LivePortrait>() == null)
                showcase.gameObject.AddComponent<LivePortrait>();
        }

        void RefreshName()
        {
            string n = AccountService.PlayerName;
            // An empty name leaves whatever text is already shown.
            if (nameText != null && !string.IsNullOrEmpty(n)) nameText.text = n;
        }

        void Update()
        {
            // HP is a thin bar: glide toward the truth so damage reads as a fall, not a snap.
            if (tamer != null)
            {
                float hp01 = tamer.Hp01;
                if (hpFill != null)
                {
                    // At 1.5 per second, a full-to-empty drop takes about 0.67 seconds.
                    hpFill.fillAmount = Mathf.MoveTowards(hpFill.fillAmount, hp01, Time.unscaledDeltaTime * 1.5f);
                    // The tint tests the true HP value, not the gliding fill, so it changes as
                    // soon as HP falls below a quarter.
                    hpFill.color = hp01 < 0.25f ? new Color(1f, 0.55f, 0.45f) : Color.white;
                }
                if (hpText != null) hpText.text = $"{tamer.Hp} / {tamer.MaxHp}";
            }

            if (combat != null)
            {
                float sp = combat.Sp;
                // A MaxSp of zero gives an empty bar instead of dividing by zero.
                float f  = combat.MaxSp > 0 ? sp / combat.MaxSp : 0f;
                if (spFill != null) spFill.fillAmount = Mathf.MoveTowards(spFill.fillAmount, f, Time.unscaledDeltaTime * 2f);
                // SP is fractional and floored for display, e.g. 37.8 shows as "37".
                if (spText != null) spText.text = $"{Mathf.FloorToInt(sp)} / {combat.MaxSp}";
            }

            var p = ProgressionService.Instance;
            // Returning here skips only the EXP and level, because HP and SP are already drawn.
            if (p == null || p.Tamer == null) return;

            int toNext = LevelRules.TamerExpToNext(p.Tamer.level);
            // At the level cap the bar is full and reads 100%. Otherwise, for example, exp 45 with
            // toNext 180 gives 0.25 and "25%".
            float exp  = p.Tamer.level >= LevelRules.TamerMaxLevel ? 1f : (toNext > 0 ? (float)p.Tamer.exp / toNext : 0f);
            if (expFill != null) expFill.fillAmount = Mathf.MoveTowards(expFill.fillAmount, exp, Time.unscaledDeltaTime * 2f);
            if (expText != null) expText.text = $"{Mathf.RoundToInt(exp * 100f)}%";
            if (levelText != null) levelText.text = $"Lv {p.Tamer.level}";
        }
    }
}
