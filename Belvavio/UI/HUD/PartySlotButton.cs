using UnityEngine;
using UnityEngine.UI;
using Belvavio.Core.Combat;
using Belvavio.Core.Eggs;
using Belvavio.Core.Party;
using Belvavio.Core.Save;
using Belvavio.Gameplay.Combat;
using Belvavio.Gameplay.Party;
using Element = Belvavio.Core.Combat.Element;

namespace Belvavio.UI.HUD
{
    /// <summary>
    /// One shuffle slot in the left party column: an HP ring around a glossy element orb
    /// (companion) or an egg glyph (still incubating). Clean view: rings, outer status chips,
    /// no icon tiles. Row layout packs only from the first OCCUPIED slot; the row's content
    /// eases toward the packed position.
    /// </summary>
    [RequireComponent(typeof(Button))]
    public class PartySlotButton : MonoBehaviour
    {
        [SerializeField] private PartyFieldController party;
        [SerializeField, Range(0, 11)] private int slotIndex;
        [SerializeField] private Vector2 rowOrigin = new Vector2(84f, -392f);
        [SerializeField] private float rowSpacing = 94f;
        [Header("Parts")]
        [SerializeField] private RectTransform content;
        [SerializeField] private Image glow;
        [SerializeField] private Image ringBack;
        [SerializeField] private Image ring;
        [SerializeField] private Image inner;
        [SerializeField] private Image icon;
        [SerializeField] private Image levelChip;
        [SerializeField] private Text levelText;
        [SerializeField] private Image statusChip;
        [SerializeField] private Text statusText;
        [Header("Row layout")]
        [SerializeField] private CanvasGroup group;
        [Header("Sprites")]
        [SerializeField, Tooltip("Glossy element orbs (icon baked in).")] private ElementIconSet orbs = new ElementIconSet();
        [SerializeField] private Sprite eggOrb;

        private Button button;
        /// <summary>
        /// Filled lazily from party.GetBody the first time the slot is occupied and a body exists.
        /// </summary>
        private Combatant body;
        private ExhaustionGuard guard;

        private void Awake()
        {
            button = GetComponent<Button>();
            button.onClick.AddListener(() => { if (party != null) party.TrySwap(slotIndex); });
        }

        private void Update()
        {
            if (party == null || party.Roster == null) return;
            var roster = party.Roster;
            bool occupied = roster.IsOccupied(slotIndex);
            // Packed row position: occupied slots always come before free slots, so count how
            // many occupied slots precede this one.
            int packedIndex = 0;
            // Example: slots 0 and 2 occupied and slotIndex 3 gives packedIndex 2.
            for (int i = 0; i < slotIndex; i++) if (roster.IsOccupied(i)) packedIndex++;
            // Ease toward the packed position: a capture slides every later row up into place.
            var rt = (RectTransform)transform;
            var target = rowOrigin + new Vector2(packedIndex * rowSpacing, 0f);
            rt.anchoredPosition = Vector2.Lerp(rt.anchoredPosition, target,
                1f - Mathf.Exp(-12f * Time.unscaledDeltaTime));
            if (group != null)
            {
                // Fades at 4 per second, so a full fade takes 0.25 s.
                group.alpha = Mathf.MoveTowards(group.alpha, occupied ? 1f : 0f, Time.unscaledDeltaTime * 4f);
                group.blocksRaycasts = occupied;
            }
            // Free slots snap straight to their target and stay non-interactable. Nothing below
            // runs for them.
            if (!occupied) { button.interactable = false; rt.anchoredPosition = target; return; }

            bool active = roster.ActiveIndex == slotIndex;           // engine partner (authoritative)
            bool fainted = roster.IsFainted(slotIndex);
            float cd = party.CooldownRemaining;
            if (body == null)
            {
                var go = party.GetBody(slotIndex);
                if (go != null) { body = go.GetComponent<Combatant>(); guard = go.GetComponent<ExhaustionGuard>(); }
            }
            // Without a body, the orb uses the Fire sprite.
            var element = body != null ? body.Element : Element.Fire;
            bool exhausted = guard != null && guard.IsExhausted;

            // Shrink the inactive rows instead of outlining the active one.
            float targetScale = active ? 1f : 0.86f;
            if (content != null)
                content.localScale = Vector3.one * Mathf.MoveTowards(
                    content.localScale.x, targetScale, Time.unscaledDeltaTime * 2f);
            // Golden glow on the active partner.
            if (glow != null)
            {
                glow.enabled = active && !fainted;
                glow.color = new Color(1f, 0.84f, 0.47f, 0.45f + 0.15f * Mathf.Sin(Time.unscaledTime * 3f));
            }

            // Ring = current HP. Orb = element. Status chip (outer right) carries the state.
            string chip = null;
            var chipColor = Color.white;
            var chipTextColor = Color.white;
            if (fainted)
            {
                // Fainted companion: the egg incubates. Ring = hatch progress (blue = energy),
                // chip = remaining to hatch / ready / needs a nest.
                var hatch = HatcheryController.Instance;
                string memberId = roster.GetMemberId(slotIndex);
                double progress = 0;
                EggState eggState = EggState.WaitingForNest;
                if (hatch != null)
                {
                    eggState = hatch.StateOf(memberId);
                    var rec = hatch.Hatchery.Find(memberId);
                    // Progress stays 0 when the hatchery has no record for this member.
                    if (rec != null) progress = hatch.Hatchery.Progress(rec, hatch.Now);
                    // Without a HatcheryController, chip stays null, so no status chip shows and
                    // the level chip can.
                    chip = eggState == EggState.Ready ? Loc.T("พร้อม!", "Ready!")
                        : eggState == EggState.WaitingForNest ? Loc.T("รอรัง", "No nest")
                        : HatcheryController.Format(hatch.RemainingOf(memberId));
                }
                SetRing((float)progress, HudTheme.Energy);          // blue ring = energy
                if (inner != null) { inner.sprite = eggOrb; inner.color = Color.white; }
                if (icon != null) icon.enabled = false;
            }
            else
            {
                // A missing body reads as full HP.
                float hp01 = body != null && (body.isActiveAndEnabled || body.Hp > 0) ? body.Hp01 : 1f;
                SetRing(hp01, exhausted ? HudTheme.HpLow : HudTheme.HpColor(hp01));
                bool cooldown = !active && occupied && cd > 0f;
                if (inner != null)
                {
                    inner.sprite = orbs.For(element);
                    inner.color = exhausted ? new Color(1f, 0.62f, 0.62f)
                        : cooldown ? new Color(0.68f, 0.68f, 0.68f) : Color.white;  // dimmed while locked
                }
                if (icon != null) icon.enabled = false;
                if (exhausted)
                {
                    chip = Loc.T($"ช่วย! {guard.TimeLeft:0}s", $"Help! {guard.TimeLeft:0}s");
                    chipColor = new Color(1f, 0.45f, 0.45f); chipTextColor = Color.white;
                }
                else if (cooldown) chip = $"{cd:0.0}";
            }
            // Chips ride OUTSIDE the ring (set in the prefab as right-edge pills) and drop
            // entirely when there's nothing to say — no empty placeholder pill.
            if (statusChip != null) statusChip.gameObject.SetActive(chip != null);
            if (chip != null)
            {
                statusChip.color = chipColor;
                statusText.text = chip;
                statusText.color = chipTextColor;
            }
            // Level chip (outer-left, tucked — the icon, not the level, is the slot's identity).
            var prog = ProgressionService.Instance != null ? ProgressionService.Instance.ProgressOfSlot(slotIndex) : null;
            // Any status chip hides the level chip.
            bool levelVisible = occupied && prog != null && chip == null;   // chips win the slot
            if (levelChip != null)
            {
                levelChip.gameObject.SetActive(levelVisible);
                levelChip.color = Color.white;   // always the default pill
            }
            if (levelText != null && prog != null) levelText.text = prog.level.ToString();

            // Cooldown dims the button.
            button.interactable = occupied && !fainted && !active && cd <= 0f && !party.IsSwapping;
        }

        /// <summary>Smoothly push the HP ring toward the tracked fill and recolor it.</summary>
        private void SetRing(float fill, Color color)
        {
            if (ring == null) return;
            // Fill moves at 1.5 per second, so 0 → 1 takes about 0.67 s. The target is clamped to
            // 0..1.
            ring.fillAmount = Mathf.MoveTowards(ring.fillAmount, Mathf.Clamp01(fill), Time.unscaledDeltaTime * 1.5f);
            ring.color = color;
        }
    }
}
