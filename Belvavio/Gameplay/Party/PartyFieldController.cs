using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using Belvavio.Core.Party;
using Belvavio.Core.Save;
using Belvavio.Gameplay.Account;
using Belvavio.Gameplay.Combat;
using Belvavio.Gameplay.Save;

namespace Belvavio.Gameplay.Party
{
    /// Owns the roaming partner bodies: each runs its own thing (`CompanionFollower`),
    /// and this class reacts when the roster swaps. The swap is a coroutine: the
    /// outgoing one's visual shrinks into the bond mark, the incoming one grows out of
    /// the mark with an overshoot. A cooldown follows, so you can't spam-swap for free
    public class PartyFieldController : MonoBehaviour
    {
        [System.Serializable]
        public class FieldMember
        {
            public string id;           // matches the collection entry id
            public string displayName;
            public GameObject body;     // pre-placed world instance
        }

        [SerializeField] Transform tamer;
        [SerializeField] float swapCooldownSeconds = 2f;
        [SerializeField] float swapDurationSeconds = 0.5f;
        /// <summary>
        /// Sized to MaxSlots by default, but the Inspector can change the length. Loops bound by
        /// both this length and SlotCount.
        /// </summary>
        [SerializeField] FieldMember[] members = new FieldMember[PartyRoster.MaxSlots];
        /// Glow point on the Tamer's chest that swap bodies dive into and rise
        /// out of, so the bond-return reads coming from a "gate"
        [SerializeField, Tooltip("Glow on the Tamer's chest that monsters return into")]
        Transform bondMark;

        /// <summary>
        /// Rest scale of each slot's visual, captured in Awake. The swap animation restores it
        /// after shrinking or growing.
        /// </summary>
        Vector3[] baseScales;
        Vector3 markBaseScale;
        /// <summary>
        /// Actions created in Awake, then enabled, disabled and disposed together.
        /// </summary>
        InputAction[] slotKeys;
        Coroutine swapRoutine;

        /// The team limit — at most this many (out of `SlotCount` slots) are on the team at any
        /// one time; seeding keeps only the first N populated slots.
        public const int TeamLimit = 4;

        public PartyRoster Roster { get; private set; }
        public int SlotCount => PartyRoster.MaxSlots;
        public bool IsSwapping => swapRoutine != null;

        /// Fires after the roster actually changes (swap, bond, defeat, revive)
        /// so the HUD can repaint without polling
        public event System.Action Changed;

        /// A member was just knocked out: its slot index and member id.
        public event System.Action<int, string> MemberFainted;

        /// Display name configured for slot `index`, or null when there is none.
        public string GetDisplayName(int index)
            => index < 0 || index >= members.Length || members[index] == null
                ? null : members[index].displayName;
        /// A member joined the team (a new bond or back from the Monster Box).
        public event System.Action<int, string> MemberJoined;
        /// <summary>
        /// 0 before the roster exists.
        /// </summary>
        public float CooldownRemaining => Roster != null ? (float)Roster.CooldownRemaining(Time.timeAsDouble) : 0f;

        static SaveData SaveData => SaveSession.Instance != null ? SaveSession.Instance.Data : null;

        /// `SaveData.storedMembers`, falling back to an empty list when there is none.
        public System.Collections.Generic.IReadOnlyList<string> StoredMembers
            => SaveData?.storedMembers ?? (System.Collections.Generic.IReadOnlyList<string>)new string[0];

        /// Whether a species is currently in the Monster Box (stored) rather than on the active team.
        public bool IsStored(string memberId)
            => SaveData != null && SaveData.storedMembers.Contains(memberId);

        /// Moves the member in `slot` into the Monster Box (`SaveData.storedMembers`). Refuses
        /// the last remaining team member, a fainted (egg) member, or the member currently
        /// fighting on the field; on success the slot is cleared and the roster changes.
        public bool MoveToBox(int slot, out string reason)
        {
            reason = null;
            // Checks run in this order: empty slot, last member, fainted, active. Each failure
            // gives a localized reason.
            if (Roster == null || !Roster.IsOccupied(slot)) { reason = Loc.T("ช่องนี้ว่างอยู่", "This slot is empty"); return false; }
            // OwnedCount counts occupied slots, so the team can never be emptied by boxing.
            if (OwnedCount <= 1) { reason = Loc.T("ทีมต้องมีอย่างน้อย 1 ตัว", "Your team needs at least 1 monster"); return false; }
            if (Roster.IsFainted(slot)) { reason = Loc.T("กำลังเป็นไข่ เก็บเข้าตู้ไม่ได้", "It's an egg right now and can't be stored in the Monster Box"); return false; }
            if (Roster.ActiveIndex == slot) { reason = Loc.T("ตัวที่อยู่ในสนาม เก็บเข้าตู้ไม่ได้ สลับตัวอื่นออกสนามก่อน", "The active partner can't be stored. Switch in another one first"); return false; }

            string id = Roster.GetMemberId(slot);
            // The slot is cleared before the id is banked. storedMembers never gains a duplicate
            // entry.
            Roster.SetMember(slot, null);
            var data = SaveData;
            if (data != null)
            {
                if (!data.storedMembers.Contains(id)) data.storedMembers.Add(id);
                SaveSession.Instance.Persist();
            }
            // The server is told even when no local save data exists.
            ServerSync.Simple("box", "memberId", id);
            Changed?.Invoke();
            return true;
        }

        /// A brand-new member joins its slot; with the team already full it goes
        /// straight to the Monster Box instead (still owned)
        public bool AddMember(string memberId)
        {
            // The id must map to a configured slot. A member already on the team or in the box is
            // refused.
            int slot = SlotOfSpecies(memberId);
            if (slot < 0 || Roster.IsOccupied(slot) || IsStored(memberId)) return false;
            // Full team: the member becomes owned and stored, and its slot stays empty.
            if (OwnedCount >= TeamLimit)
            {
                // team full: send the new member straight to the Monster Box (still owned + stored)
                var session = SaveSession.Instance;
                if (session != null)
                {
                    if (!session.Data.ownedMembers.Contains(memberId)) session.Data.ownedMembers.Add(memberId);
                    if (!session.Data.storedMembers.Contains(memberId)) session.Data.storedMembers.Add(memberId);
                    session.Persist();
                }
                GameMessages.Post(Loc.T(
                    $"{SpeciesName(memberId)} ถูกส่งเข้าตู้เก็บมอนสเตอร์ (ทีมเต็ม {TeamLimit} ตัว)",
                    $"{SpeciesName(memberId)} was sent to the Monster Box (team is full: {TeamLimit} monsters)"));
                ServerSync.Joined(memberId);
                // Reports the member's configured slot even though it was boxed, not placed.
                MemberJoined?.Invoke(slot, memberId);
                Changed?.Invoke();
                return true;
            }

            Roster.SetMember(slot, memberId);
            var saveSession = SaveSession.Instance;
            if (saveSession != null)
            {
                if (!saveSession.Data.ownedMembers.Contains(memberId)) saveSession.Data.ownedMembers.Add(memberId);
                saveSession.Persist();
            }
            ServerSync.Joined(memberId);
            // Covers a first member joining an empty field.
            if (Roster.ActiveIndex < 0) Roster.SummonFirstAvailable();
            MemberJoined?.Invoke(slot, memberId);
            Changed?.Invoke();
            return true;
        }

        /// Moves a stored member out of the Monster Box back onto its slot.
        /// Refuses when it isn't stored or the team is already full, giving the `reason`.
        public bool MoveToTeam(string memberId, out string reason)
        {
            reason = null;
            int slot = SlotOfSpecies(memberId);
            if (slot < 0 || !IsStored(memberId)) { reason = Loc.T("ไม่พบมอนสเตอร์ตัวนี้ในตู้", "This monster isn't in the Monster Box"); return false; }
            // The limit is TeamLimit (4), not the slot count, so free slots can exist while the
            // team is full.
            if (OwnedCount >= TeamLimit) { reason = Loc.T($"ทีมเต็ม ({TeamLimit} ตัว) เก็บตัวอื่นเข้าตู้ก่อน หรือเลือกสลับ", $"Team is full ({TeamLimit} monsters). Store one in the Monster Box first, or swap"); return false; }
            Roster.SetMember(slot, memberId);
            var data = SaveData;
            // The stored entry is removed and saved only when save data exists.
            if (data != null) { data.storedMembers.Remove(memberId); SaveSession.Instance.Persist(); }
            ServerSync.Simple("team", "memberId", memberId);
            if (Roster.ActiveIndex < 0) Roster.SummonFirstAvailable();
            MemberJoined?.Invoke(slot, memberId);
            Changed?.Invoke();
            return true;
        }

        void Awake()
        {
            Roster = new PartyRoster(swapCooldownSeconds);
            baseScales = new Vector3[members.Length];
            var data = SaveSession.Instance != null ? SaveSession.Instance.Data : null;
            // Bounded by both lengths in case the Inspector array differs from MaxSlots.
            for (int i = 0; i < members.Length && i < SlotCount; i++)
            {
                var member = members[i];
                if (member == null || member.body == null) continue;

                // Seed from the account's owned team when there is one; only with no
                // save at all (standalone test scene) does every configured member join.
                string memberId = SpeciesId(i);
                // With a save, a member joins only if it is owned and not boxed. Without one,
                // every configured body joins.
                if (data == null || (data.ownedMembers.Contains(memberId) && !data.storedMembers.Contains(memberId)))
                    Roster.SetMember(i, memberId);
                // The rest scale is read before the body is hidden.
                baseScales[i] = VisualOf(member.body).localScale;
                // Every body starts hidden, so nothing is on the field until a member is summoned.
                member.body.SetActive(false);
            }

            // hard cap: a team bigger than the limit (e.g. a stale pre-limit roster)
            // overflows into `storedMembers` instead of occupying the field
            if (data != null)
            {
                // Trims from the highest slot downward, so low slots keep their members. For
                // example, 6 occupied with a limit of 4 sends the last two occupied slots to
                // storedMembers.
                int onField = 0;
                for (int i = 0; i < SlotCount; i++) if (Roster.IsOccupied(i)) onField++;
                for (int i = SlotCount - 1;
                     i >= 0 && onField > TeamLimit;
                     i--)
                {
                    if (Roster.IsOccupied(i))
                    {
                        string id = Roster.GetMemberId(i);
                        Roster.SetMember(i, null);
                        if (!data.storedMembers.Contains(id)) data.storedMembers.Add(id);
                        onField--;
                    }
                }
            }

            // the active body dying faints it
            foreach (var m in members)
            {
                var comb = m != null && m.body != null ? m.body.GetComponent<Combatant>() : null;
                // Every body is hooked. OnMemberDied ignores all but the active one.
                if (comb != null) comb.Died += OnMemberDied;
            }
            if (bondMark != null) markBaseScale = bondMark.localScale;

            // one dedicated TAB binding cycles to the next living partner
            var nextPartner = new InputAction("NextPartner", InputActionType.Button, "<Keyboard>/tab");
            nextPartner.performed += _ => CycleNext();
            slotKeys = new[]
            {
                nextPartner
            };
            // Roster swaps drive the shrink/grow animation.
            Roster.Swapped += OnSwapped;
        }

        void OnEnable()
        {
            // Awake has already filled slotKeys by the time OnEnable runs.
            foreach (var k in slotKeys) k.Enable();
        }

        void OnDisable()
        {
            foreach (var k in slotKeys) k.Disable();
        }

        void OnDestroy()
        {
            if (slotKeys != null) foreach (var k in slotKeys) k.Dispose();
            if (Roster != null) Roster.Swapped -= OnSwapped;
        }

        void Start()
        {
            // Runs after Awake has seeded and trimmed the roster, so the summon sees the final
            // team.
            Roster.SummonFirstAvailable();
        }

        /// Stable game identity for a member slot: its id, or the body's name without one
        public string SpeciesId(int index)
        {
            var member = index >= 0 && index < members.Length ? members[index] : null;
            if (member == null || member.body == null) return null;
            // With no id, the body's name is the identity; renaming the body then changes it.
            return string.IsNullOrEmpty(member.id) ? member.body.name : member.id;
        }

        /// Slot index for a species, or -1
        public int SlotOfSpecies(string memberId)
        {
            // The first match wins, so a duplicated id resolves to the lowest slot.
            for (int i = 0; i < members.Length && i < SlotCount; i++)
                if (SpeciesId(i) == memberId) return i;
            return -1;
        }

        /// Whether the member is on the team OR banked in the Monster Box.
        public bool Owns(string memberId) => IndexOf(memberId) >= 0 || IsStored(memberId);

        /// How many of the fixed slots are actually populated (matches the party HUD cards).
        public int OwnedCount
        {
            get
            {
                int n = 0;
                for (int i = 0; i < SlotCount; i++) if (Roster.IsOccupied(i)) n++;
                return n;
            }
        }

        public string SpeciesName(string memberId)
        {
            int slot = SlotOfSpecies(memberId);
            // An unknown species returns its own id as the name.
            return slot < 0 ? memberId : members[slot].displayName;
        }

        /// Swaps to the next partner able to fight, skipping empty slots, the active
        /// one and the fainted, so repeated presses rotate through everyone
        public void CycleNext()
        {
            if (Roster == null) return;
            // Steps 1..SlotCount-1 visit every other slot once, wrapping around. With 6 slots and
            // active slot 4, the order is 5, 0, 1, 2, 3. With no active slot, 0 is the base and is
            // itself skipped.
            for (int step = 1; step < SlotCount; step++)
            {
                int candidate = (Mathf.Max(0, Roster.ActiveIndex) + step) % SlotCount;
                if (!Roster.CanFight(candidate)) continue;
                // Only the first fighter is tried. If the roster refuses (e.g. cooldown), no other
                // candidate is attempted.
                TrySwap(candidate);
                return;
            }
        }

        public bool TrySwap(int index)
        {
            // A swap is refused while the previous animation is still running.
            if (IsSwapping) return false;
            // an exhausted active member blocks swapping
            var fatigued = ActiveBody != null ? ActiveBody.GetComponent<Combatant>() : null;
            if (fatigued != null && fatigued.IsExhausted) return false;
            return Roster.TrySwap(index, Time.timeAsDouble);
        }

        /// Read helpers for the HUD portrait cards
        public string GetMemberId(int index) => Roster == null ? null : Roster.GetMemberId(index);
        public GameObject GetBody(int index) => BodyAt(index);
        public int IndexOf(string memberId)
        {
            // Searches only the team slots, not the Monster Box.
            for (int i = 0; i < SlotCount; i++) if (Roster.GetMemberId(i) == memberId) return i;
            return -1;
        }

        /// Marks the member in slot `index` fainted.
        public void MarkFainted(int index)
        {
            Roster.MarkFainted(index);
            Changed?.Invoke();
        }

        /// Brings a fainted member back with a full-HP body; if no partner is
        /// active, the first available one is summoned
        public void ReviveSlot(int index)
        {
            // A member that is not fainted is left untouched and no event fires.
            if (!Roster.IsFainted(index)) return;
            Roster.Revive(index);
            var body = BodyAt(index);
            var c = body != null ? body.GetComponent<Combatant>() : null;
            if (c != null) c.HealFull();
            // first living member becomes the active partner if none was summoned
            if (Roster.ActiveIndex < 0) Roster.SummonFirstAvailable();
            Changed?.Invoke();
        }

        /// The active member was knocked out: mark it fainted and tell listeners
        /// which slot fell.
        public void FaintActive()
        {
            // The active slot is captured first, because fainting changes the roster's active
            // index.
            int active = Roster.ActiveIndex;
            Roster.FaintActive();
            if (active >= 0) MemberFainted?.Invoke(active, Roster.GetMemberId(active));
            Changed?.Invoke();
        }

        /// Revives every fainted member and heals everyone to full HP
        public void ReviveAll()
        {
            bool changed = false;
            for (int i = 0; i < members.Length && i < SlotCount; i++)
            {
                var comb = members[i] != null && members[i].body != null
                    ? members[i].body.GetComponent<Combatant>() : null;
                // Reviving and healing are independent. Either one alone counts as a change.
                if (Roster.IsFainted(i))
                {
                    Roster.Revive(i);
                    changed = true;
                }
                if (comb != null && comb.Hp < comb.MaxHp)
                {
                    comb.HealFull();
                    changed = true;
                }
            }
            // Runs even when nothing changed, in case no partner is active.
            if (Roster.ActiveIndex < 0) Roster.SummonFirstAvailable();
            // Listeners are told only when something was revived or healed.
            if (changed) Changed?.Invoke();
        }

        void OnMemberDied(Combatant who)
        {
            if (who == null || who.gameObject != ActiveBody) return; // benched bodies are ignored
            FaintActive();
        }

        // ------------------------------------------------------------------ swap

        public GameObject ActiveBody
        {
            get
            {
                int i = Roster != null ? Roster.ActiveIndex : -1;
                return i >= 0 && i < members.Length && members[i] != null ? members[i].body : null;
            }
        }

        void OnSwapped(int previous, int next)
        {
            // A newer swap replaces the running animation.
            if (swapRoutine != null) StopCoroutine(swapRoutine);
            swapRoutine = StartCoroutine(SwapRoutine(previous, next));
            Changed?.Invoke();
        }

        IEnumerator SwapRoutine(int previous, int next)
        {
            // At least 0.01 s per half, so the frame step never divides by zero. The default 0.5 s
            // gives 0.25 s out and 0.25 s in.
            float half = Mathf.Max(0.01f, swapDurationSeconds * 0.5f);
            var outgoing = BodyAt(previous);
            var incoming = BodyAt(next);

            // outgoing: slam down into the bond mark, then hide
            if (outgoing != null && outgoing.activeSelf)
            {
                // Animate the model, NOT the root: scaling the root fights the
                // follower's NavMesh movement. The root stays put;
                // only the visual dives into the bond mark.
                Transform visual = VisualOf(outgoing);
                Vector3 from = visual.position;
                Vector3 scale = baseScales[previous];

                for (float t = 0f; t < 1f; t += Time.deltaTime / half)
                {
                    // Quadratic ease-in: a slow start, then a fast fall into the mark.
                    float e = t * t; // accelerate into the mark ("absorbed")
                    visual.position = Vector3.Lerp(from, MarkPosition(), e);
                    visual.localScale = Vector3.Lerp(scale, Vector3.zero, e);
                    PulseMark(t);
                    yield return null;
                }
                outgoing.SetActive(false);
                visual.localPosition = Vector3.zero; // restore so re-summon starts clean
                visual.localScale = scale;
            }

            // incoming: rise out of the bond mark, overshoot, then settle
            if (incoming != null)
            {
                Transform visual = VisualOf(incoming);
                Vector3 scale = baseScales[next];
                // Zeroed before activation so no full-size frame flashes.
                visual.localScale = Vector3.zero;
                incoming.SetActive(true);
                // arriving starts from beside the Tamer, not from the last slot position
                var follower = incoming.GetComponent<CompanionFollower>();
                // Positioned before it grows.
                if (follower != null) follower.AppearBesideLeader();
                for (float t = 0f; t < 1f; t += Time.deltaTime / half)
                {
                    // Quadratic ease-out feeds the overshoot curve.
                    float e = 1f - (1f - t) * (1f - t);
                    // Unclamped because EaseOutBack exceeds 1 on the way. It starts at 0 and ends
                    // at 1; at 0.7 it is ≈1.08, an 8% overshoot.
                    visual.localScale = Vector3.LerpUnclamped(Vector3.zero, scale, EaseOutBack(e));
                    // The mark pulse fades as the incoming body grows.
                    PulseMark(1f - t);
                    yield return null;
                }
                visual.localScale = scale;
            }

            // Restores the mark after the pulse.
            if (bondMark != null) bondMark.localScale = markBaseScale;
            // Clearing this ends IsSwapping and re-enables TrySwap.
            swapRoutine = null;
            // Changed fires both when a swap starts and when it ends.
            Changed?.Invoke();
        }

        // ------------------------------------------------------------------ util

        /// The member's visual lives in a child named "Visual"; fall back to the root if absent
        static Transform VisualOf(GameObject body)
        {
            // Finds a direct child named "Visual" only.
            var t = body.transform.Find("Visual");
            return t != null ? t : body.transform;
        }

        GameObject BodyAt(int index)
            => index < 0 || index >= members.Length || members[index] == null ? null : members[index].body;

        Vector3 MarkPosition()
            => bondMark != null ? bondMark.position
                : tamer != null ? tamer.position + Vector3.up : transform.position;

        void PulseMark(float t)
        {
            // The mark grows from 1× to 2.5× its base scale as t goes 0→1.
            if (bondMark != null)
                bondMark.localScale = markBaseScale * (1f + 1.5f * Mathf.Clamp01(t));
        }

        /// Overshoot-then-settle curve for the party swap
        static float EaseOutBack(float x)
            => 1f + 2.70158f * Mathf.Pow(x - 1f, 3f)
                + 1.70158f * Mathf.Pow(x - 1f, 2f);
    }
}
