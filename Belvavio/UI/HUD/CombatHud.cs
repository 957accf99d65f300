using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Belvavio.Core.Combat;
using Belvavio.Core.Forms;
using Belvavio.Gameplay.Combat;
using Belvavio.Gameplay.Party;

namespace Belvavio.UI.HUD
{
    /// <summary>
    /// Combat action bar — shows and fires ONLY the ACTIVE body's skills, so switching focus
    /// always reflects who's fighting. Sized for thumbs.
    ///
    ///   Skill1 (Z) — monster skill 1, element-tinted + its own cooldown ring.
    ///   Skill2 (X) — monster skill 2, locked while the form doesn't allow it.
    ///   Attack (Space) — Tamer melee.
    ///   Cheer (C) / Guard (V) / Hex (B) — Tamer skills.
    ///   Form (F) — the Form-Switch badge: ring = Evolve Energy filling toward the next bloom.
    ///   Auto (T) — cycles the Tamer's auto-battle policy.
    /// </summary>
    public class CombatHud : MonoBehaviour
    {
        [Header("Game")]
        [SerializeField] private PartyFieldController party;
        [SerializeField] private TamerCombat tamer;

        [Header("Buttons")]
        [SerializeField] private Button attackButton;
        [SerializeField] private Button autoButton;
        [SerializeField] private Text autoLabel;

        [SerializeField] private SkillView skill1 = new();
        [SerializeField] private SkillView skill2 = new();
        [SerializeField] private SkillView cheer = new(), guard = new(), hex = new();

        [Header("Icons")]
        [SerializeField] private ElementIconSet elementIcons = new();

        [Header("Form (Evolve Energy)")]
        [SerializeField] private Button formButton;
        [SerializeField] private Image energyRing, formGlow, formIcon, formLock;
        [SerializeField] private Text formLabel, energyChipText;

        [SerializeField] private Sprite secondSkillIcon;

        /// <summary>
        /// Created in code instead of from an input asset; each action starts disabled until
        /// OnEnable.
        /// </summary>
        private InputAction attackKey, skill1Key, skill2Key, cheerKey, guardKey, hexKey, formKey, autoKey;

        /// <summary>One skill button: its icon, cooldown ring + countdown, lock, name line, and the tap target.</summary>
        [System.Serializable]
        public class SkillView
        {
            public Button button;             // whole thing tappable (button can be this or an inner child)
            public Image icon;                // skill icon (element icon for monster skills, tamer icon for tamer ones)
            public Image cooldown;            // radial fill — remaining/total
            public Text cooldownText;         // countdown digit
            public Text nameText;             // skill name (or "SP ไม่พอ" / the lock hint)
            public Image lockIcon;            // shown when the form doesn't allow it
        }

        private void Awake()
        {
            Bind(attackButton, OnAttack);
            Bind(skill1.button, () => UseMonsterSkill(0));
            Bind(skill2.button, () => UseMonsterSkill(1));
            Bind(cheer.button, () => UseTamerSkill(TamerSkill.Cheer));
            Bind(guard.button, () => UseTamerSkill(TamerSkill.Guard));
            Bind(hex.button, () => UseTamerSkill(TamerSkill.Hex));
            Bind(formButton, OnForm);
            Bind(autoButton, OnAuto);

            // PC hotkeys call the same handlers as the on-screen buttons.
            // Keys: Space = Attack, Z = skill 1, X = skill 2,
            // C = Cheer, V = Guard, B = Hex, F = Form, T = Auto.
            attackKey = Key("<Keyboard>/space", OnAttack);
            skill1Key = Key("<Keyboard>/z", () => UseMonsterSkill(0));
            skill2Key = Key("<Keyboard>/x", () => UseMonsterSkill(1));
            cheerKey = Key("<Keyboard>/c", () => UseTamerSkill(TamerSkill.Cheer));
            guardKey = Key("<Keyboard>/v", () => UseTamerSkill(TamerSkill.Guard));
            hexKey = Key("<Keyboard>/b", () => UseTamerSkill(TamerSkill.Hex));
            formKey = Key("<Keyboard>/f", OnForm);
            autoKey = Key("<Keyboard>/t", OnAuto);
        }

        /// <summary>Wires a Button to a handler if both exist.</summary>
        private static void Bind(Button b, UnityAction a)
        {
            // Unassigned buttons are skipped silently, so a missing reference only loses that
            // button.
            if (b != null) b.onClick.AddListener(a);
        }

        /// <summary>A named InputAction bound to one keyboard key, calling <paramref name="a"/> on press.</summary>
        private static InputAction Key(string path, System.Action a)
        {
            // The binding path doubles as the action name.
            var k = new InputAction(path, InputActionType.Button, path);
            // For a Button-type action, performed fires once per press, not every frame it is
            // held.
            k.performed += _ => a();
            return k;
        }

        private void OnEnable()
        {
            foreach (var k in Keys()) k?.Enable();
        }

        private void OnDisable()
        {
            foreach (var k in Keys()) k?.Disable();
        }

        private void OnDestroy()
        {
            // OnDisable runs before OnDestroy, so the actions are already disabled when they are
            // disposed here.
            foreach (var k in Keys()) k?.Dispose();
        }

        /// <summary>
        /// Builds a new array per call; it is only used on enable, disable and destroy.
        /// </summary>
        private InputAction[] Keys()
            => new[] { attackKey, skill1Key, skill2Key, cheerKey, guardKey, hexKey, formKey, autoKey };

        // ---------- Derived ----------

        /// <summary>The active body's form ladder (null if the body is missing).</summary>
        private MonsterForms ActiveForms
            => party != null && party.ActiveBody != null ? party.ActiveBody.GetComponent<MonsterForms>() : null;

        /// <summary>The active body's skill set (null if the body is missing).</summary>
        private MonsterSkills ActiveSkills
            => party != null && party.ActiveBody != null ? party.ActiveBody.GetComponent<MonsterSkills>() : null;

        /// <summary>The active body's combatant (element, hp) — null if the body is missing.</summary>
        private Combatant ActiveCombatant
            => party != null && party.ActiveBody != null ? party.ActiveBody.GetComponent<Combatant>() : null;

        // ---------- Routing ----------

        private void OnAttack() { if (tamer != null) tamer.AttackNearest(); }

        private void UseTamerSkill(TamerSkill s) { if (tamer != null) tamer.UseSkill(s); }

        /// <summary>
        /// A missing body makes this a no-op.
        /// </summary>
        private void OnForm() => ActiveForms?.Toggle();

        private void OnAuto() => BattleSettings.Cycle();

        /// <summary>Uses a monster skill. If the Tamer has no live target it auto-targets the nearest
        /// enemy first — so a skill tap never wastes the press on an invisible "no target" gate.</summary>
        private void UseMonsterSkill(int i)
        {
            var skills = ActiveSkills;
            if (skills == null) return;
            // Runs before Use so the skill call sees the target that AttackNearest picked.
            if (tamer != null && tamer.Target == null) tamer.AttackNearest();
            skills.Use(i);
        }

        // ---------- Refresh ----------

        private void Update()
        {
            var skills = ActiveSkills;
            var forms = ActiveForms;
            var combatant = ActiveCombatant;
            // Element.None is the fallback, so the icon set is still asked for a sprite when no
            // combatant is present.
            var activeElement = combatant != null ? combatant.Element : Element.None;

            // Column 1: monster skills (tinted/iconned by the active body's element).
            MonsterSkillState(skill1, skills, 0, elementIcons.For(activeElement), Color.white);
            // Skill 2 always uses the fixed sprite, whatever the element.
            MonsterSkillState(skill2, skills, 1, secondSkillIcon, Color.white);
            // Column 2: Tamer skills, split per skill — NOT a blanket "SP ไม่พอ" for all three.
            TamerSkillState(cheer, TamerSkill.Cheer);
            TamerSkillState(guard, TamerSkill.Guard);
            TamerSkillState(hex, TamerSkill.Hex);

            UpdateForm(forms);

            if (autoLabel != null) autoLabel.text = "AUTO : " + AutoName(BattleSettings.Mode);
        }

        /// <summary>The Form-Switch badge: the ring shows Evolve Energy filling toward the next bloom,
        /// glows when the evolution is fundable or a form is held, and shows the upkeep state or the
        /// SP requirement when it isn't.</summary>
        private void UpdateForm(MonsterForms forms)
        {
            bool hasForms = forms != null;
            // IsUnlocked is the level gate. The later forms.HasBloom test asks whether the body
            // has a Bloom form at all.
            bool hasBloom = hasForms && forms.IsUnlocked(FormStage.Bloom);
            float energy = hasForms ? (float)forms.Energy.Normalized : 0f;
            // Ready means the body is still a Sprout and the Bloom is unlocked and evolvable.
            // Upkeep means any stage past Sprout.
            bool ready = hasForms && hasBloom && forms.Stage == FormStage.Sprout && forms.CanEvolve;
            bool upkeep = hasForms && forms.Stage != FormStage.Sprout;
            bool needsSp = hasForms && hasBloom && forms.Stage == FormStage.Sprout
                           && forms.EnergyReady && !forms.TamerHasSpForEvolve;

            if (energyRing != null)
            {
                // Smooth the fill so a threshold crossing reads as a rise, not a pop.
                energyRing.fillAmount = Mathf.MoveTowards(energyRing.fillAmount,
                    hasBloom ? energy : 0f, Time.unscaledDeltaTime * 2f);
                energyRing.color = HudTheme.Energy;
            }
            if (formGlow != null)
            {
                formGlow.enabled = ready || upkeep;
                // Alpha swings between 0.35 and 0.60. Because of the absolute value, one swing
                // lasts π/5 ≈ 0.63 s when ready and π/2 ≈ 1.57 s otherwise.
                float pulse = 0.35f + 0.25f * Mathf.Abs(Mathf.Sin(Time.unscaledTime * (ready ? 5f : 2f)));
                formGlow.color = new Color(1f, 0.78f, 0.35f, pulse);
            }
            // The lock shows only when the body has forms but Bloom is still level-gated. With no
            // forms, the plain icon shows instead.
            if (formLock != null) formLock.enabled = hasForms && !hasBloom;
            if (formIcon != null)
            {
                formIcon.enabled = !hasForms || hasBloom;
                formIcon.color = Color.white;
            }

            // The bar's top chip: the energy with the amount the evolution needs.
            if (energyChipText != null)
                energyChipText.text = !hasBloom
                    ? "EE -"
                    : upkeep && Belvavio.Core.Forms.EvolveEnergy.IsFree(forms.Stage)
                        ? $"{Belvavio.Core.Forms.FormStageNames.Display(forms.Stage)} · EE {forms.Energy.Value:0}"
                        : upkeep
                            ? $"EE {forms.Energy.Value:0}"
                            : $"EE {forms.Energy.Value:0} · SP {forms.EvolveSpCost}";

            if (formLabel != null)
            {
                float cd = hasForms ? forms.CooldownRemaining : 0f;
                // Checked in order: missing forms, no Bloom form, level gate, holding a form, SP
                // short, cooldown, and finally the next form's name.
                formLabel.text = !hasForms ? "-"
                    : !forms.HasBloom ? Loc.T("ยังไม่มีร่าง", "No form yet")
                    : !hasBloom ? "Lv " + Belvavio.Core.Progression.LevelRules.UnlockLevel(FormStage.Bloom)
                    : upkeep ? Loc.T("คืนร่าง", "Revert")
                    : needsSp ? Loc.T("SP ไม่พอ", "No SP")
                    : cd > 0f ? $"{cd:0.0}"
                    : forms.NextFormName;
            }
            if (formButton != null)
                formButton.interactable = upkeep || ready || needsSp; // the needsSp tap explains why
        }

        /// <summary>A Tamer column-2 skill card: its own SP gate and its own cooldown.</summary>
        private void TamerSkillState(SkillView v, TamerSkill skill)
        {
            if (v == null || tamer == null) return;
            float cd = tamer.SkillCooldownRemaining(skill);
            // The 0.01 floor keeps SetCooldown's remaining/total from dividing by zero for a skill
            // with no cooldown.
            SetCooldown(v, cd, Mathf.Max(0.01f, tamer.SkillCooldownSeconds(skill)));
            if (v.lockIcon != null) v.lockIcon.enabled = false; // Tamer skills have no form lock

            bool hasSp = tamer.SkillHasSp(skill);
            // Unlike monster skills, a Tamer card stays tappable when SP is short. Only the
            // cooldown blocks it.
            if (v.button != null) v.button.interactable = cd <= 0f;
            if (v.icon != null)
            {
                v.icon.enabled = true;
                v.icon.color = hasSp ? Color.white : new Color(1, 1, 1, 0.45f);
            }
            if (v.nameText != null)
                v.nameText.text = !hasSp && cd <= 0f ? Loc.T("SP ไม่พอ", "No SP") : tamer.SkillName(skill);
        }

        /// <summary>
        /// Any mode other than Manual or FullAuto is shown as Semi.
        /// </summary>
        private static string AutoName(AutoMode m)
            => m == AutoMode.Manual ? Loc.T("มือ", "Manual")
               : m == AutoMode.FullAuto ? Loc.T("เต็ม", "Full")
               : Loc.T("กึ่ง", "Semi");

        /// <summary>Fills one monster-skill <see cref="SkillView"/>: icon (element-tinted), cooldown ring +
        /// countdown, lock, and the name line (with an "SP ไม่พอ" pip when the pool is dry).</summary>
        private void MonsterSkillState(SkillView v, MonsterSkills skills, int i, Sprite icon, Color iconColor)
        {
            if (v == null) return;

            // A null sprite leaves whatever sprite the card already had.
            if (v.icon != null && icon != null) { v.icon.sprite = icon; v.icon.color = iconColor; }

            // A slot past the skill count is shown as locked and non-interactable, with a cleared
            // cooldown.
            if (skills == null || i >= skills.Count)
            {
                SetCooldown(v, 0f, 1f);
                SetLocked(v, true);
                if (v.nameText != null) v.nameText.text = skills != null ? skills.LockedHint(i) : "-";
                if (v.button != null) v.button.interactable = false;
                return;
            }

            bool allowed = skills.FormAllows(i);
            float cd = skills.CooldownRemaining(i);
            SetLocked(v, !allowed);
            // A form-locked skill hides its cooldown ring even while it is cooling down.
            SetCooldown(v, allowed ? cd : 0f, Mathf.Max(0.01f, skills.CooldownOf(i)));

            bool hasSp = skills.HasSpFor(i);
            if (v.nameText != null)
                v.nameText.text = !allowed ? skills.LockedHint(i) : (!hasSp && cd <= 0f ? Loc.T("SP ไม่พอ", "No SP") : skills.NameOf(i));
            if (v.button != null) v.button.interactable = allowed && cd <= 0f && hasSp;
            // Dim the icon when SP is short so the player sees the pool, not just a greyed card.
            if (v.icon != null && allowed)
            {
                // Only the alpha changes, so the tint set above survives.
                var c = v.icon.color; c.a = hasSp ? 1f : 0.45f; v.icon.color = c;
            }
        }

        private static void SetCooldown(SkillView v, float remaining, float total)
        {
            bool on = remaining > 0f;
            // Example: 3 s left of 8 s gives a fill of 0.375.
            if (v.cooldown != null) { v.cooldown.enabled = on; v.cooldown.fillAmount = on ? Mathf.Clamp01(remaining / total) : 0f; }
            // Last-tenths countdown so a skill with a short cooldown still reads as "ready in 0.4s"
            if (v.cooldownText != null) { v.cooldownText.enabled = on; v.cooldownText.text = remaining >= 1f ? $"{remaining:0}" : $"{remaining:0.0}"; }
        }

        private static void SetLocked(SkillView v, bool locked)
        {
            if (v.lockIcon != null) v.lockIcon.enabled = locked;
            if (v.icon != null) v.icon.enabled = !locked;
            // The tint goes on the button's own background, not on the icon, which SetLocked
            // hides.
            if (v.button != null && v.button.image != null)
                v.button.image.color = locked ? new Color(0.86f, 0.82f, 0.74f, 1f) : Color.white;
        }
    }
}
