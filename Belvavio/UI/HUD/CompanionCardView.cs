using UnityEngine;
using UnityEngine.UI;
using Belvavio.Gameplay.Combat;
using Belvavio.Gameplay.Party;

namespace Belvavio.UI.HUD
{
    /// <summary>
    /// The ACTIVE body's survival card: its HP / SP / Evolve Energy bars (tweened),
    /// the companion's level + bond, and its element orb — one glance for "mine".
    /// </summary>
    public class CompanionCardView : MonoBehaviour
    {
        [SerializeField] private PartyFieldController party;
        [SerializeField] private CanvasGroup group;
        [SerializeField] private Image orb;
        [SerializeField] private Text nameText, levelText;

        [SerializeField] private Image hpFill;
        [SerializeField] private Text hpText;

        [SerializeField] private Image spFill;
        [SerializeField] private Text spText;

        [SerializeField] private Image eeFill;
        [SerializeField] private Text eeText;

        [SerializeField] private Image expFill;
        [SerializeField] private Text expText;

        [Header("Icons")]
        [SerializeField] private ElementIconSet orbs = new();

        /// <summary>Last shown roster slot, so HP snaps on a switch instead of sliding down from the
        /// other body's value (a visible lie in the seconds before the next damage tick).</summary>
        private int shownSlot = -1;

        private void Update()
        {
            if (party == null || party.Roster == null) return;
            int slot = party.Roster.ActiveIndex;
            var body = party.ActiveBody;
            // Slot -1 with a body still counts as absent.
            bool present = body != null && slot >= 0;
            // Fades toward 0.45 at 4 per second, so a full fade from 1 takes about 0.14 s.
            if (group != null) group.alpha = Mathf.MoveTowards(group.alpha, present ? 1f : 0.45f, Time.unscaledDeltaTime * 4f);

            // When absent, the bars keep their last values and shownSlot is left as it was.
            // Returning to the same slot therefore eases instead of snapping.
            if (!present)
            {
                if (nameText != null) nameText.text = Loc.T("ไม่มีคู่หูในสนาม", "No partner in the field");
                return;
            }

            var combatant = body.GetComponent<Combatant>();
            var forms = body.GetComponent<MonsterForms>();

            bool switched = slot != shownSlot;
            shownSlot = slot;

            if (orb != null && combatant != null) orb.sprite = orbs.For(combatant.Element);
            string label = party.GetDisplayName(slot);
            // Once evolved, the form's name replaces the companion's display name.
            if (forms != null && forms.Stage != Belvavio.Core.Forms.FormStage.Sprout) label = forms.CurrentFormName;
            if (nameText != null) nameText.text = label;

            // HP bar — red when low
            if (combatant != null)
            {
                float hp = combatant.Hp01;
                // HP eases at 1.5 per second, slower than the other bars' 2.
                Set(hpFill, hp, switched, 1.5f);
                // Below 25% HP (for example 24 of 100) the fill turns salmon.
                if (hpFill != null) hpFill.color = hp < 0.25f ? new Color(1f, 0.55f, 0.45f) : Color.white;
                if (hpText != null) hpText.text = $"{combatant.Hp} / {combatant.MaxHp}";
            }

            // SP bar
            var sp = body.GetComponent<SpPool>();
            if (sp != null)
            {
                Set(spFill, sp.Normalized, switched);
                // Floored so a partial point is not shown early: 12.9 reads as "12".
                if (spText != null) spText.text = $"{Mathf.FloorToInt(sp.Current)} / {sp.Max}";
            }

            // Evolve Energy bar (0 until the body has data-bloomed)
            if (forms != null)
            {
                bool unlocked = forms.IsUnlocked(Belvavio.Core.Forms.FormStage.Bloom);
                float ee = (float)forms.Energy.Normalized;
                // While Bloom is level-gated the bar stays empty, whatever energy is stored.
                Set(eeFill, unlocked ? ee : 0f, switched);
                if (eeText != null)
                    eeText.text = unlocked
                        ? $"{forms.Energy.Value:0}"
                        : forms.HasBloom
                            ? Loc.T(
                                $"ปลด Lv {Belvavio.Core.Progression.LevelRules.UnlockLevel(Belvavio.Core.Forms.FormStage.Bloom)}",
                                $"Unlock Lv {Belvavio.Core.Progression.LevelRules.UnlockLevel(Belvavio.Core.Forms.FormStage.Bloom)}")
                            : Loc.T("ยังไม่มีร่างวิวัฒน์", "No evolution yet");
            }

            // EXP bar — of the companion AT THIS SLOT, read slot-keyed from the progression service.
            var prog = ProgressionService.Instance != null ? ProgressionService.Instance.ProgressOfSlot(slot) : null;
            if (prog != null)
            {
                int cap = ProgressionService.Instance.LevelCapFor(prog.memberId);
                bool maxed = prog.level >= cap;
                int need = Belvavio.Core.Progression.LevelRules.ExpToNext(prog.level);
                // Example: 30 of 120 EXP gives 0.25, shown as "25%". A non-positive need shows 0,
                // and a maxed level shows a full bar.
                float exp = maxed ? 1f : need > 0 ? (float)prog.exp / need : 0f;
                Set(expFill, exp, switched);
                if (expText != null) expText.text = maxed ? "MAX" : $"{Mathf.RoundToInt(exp * 100f)}%";
                if (levelText != null) levelText.text = $"Lv {prog.level}  ·  Bond {prog.bondLevel}";
            }
        }

        private static void Set(Image img, float target, bool snap, float speed = 2f)
        {
            if (img == null) return;
            // Snap on a body switch — easing from the previous body's value is a visible lie
            img.fillAmount = snap ? target : Mathf.MoveTowards(img.fillAmount, target, Time.unscaledDeltaTime * speed);
        }
    }
}
