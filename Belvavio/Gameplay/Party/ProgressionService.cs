/*
 * Keeps save-data progress and world objects in step for the Tamer and each party slot. Wild
 * deaths grant EXP and bond through GrantExp, which applies the level-gap rule and per-member
 * caps, posts messages, applies new levels and forms to the bodies, and persists once at the end.
 * SyncAll pushes saved levels and unlocked forms onto the combatants at Start, when a member joins
 * and when the hatchery changes. Instance is set in Awake; other code reaches the service through
 * it.
 */
using System;
using UnityEngine;
using Belvavio.Core.Combat;
using Belvavio.Core.Forms;
using Belvavio.Core.Party;
using Belvavio.Core.Progression;
using Belvavio.Core.Save;
using Belvavio.Gameplay.Account;
using Belvavio.Gameplay.Combat;
using Belvavio.Gameplay.Save;

namespace Belvavio.Gameplay.Party
{
    /// <summary>
    /// EXP / levels / bond for the tamer and every party member.
    /// Forms obey the per-line released stage.
    /// </summary>
    [DefaultExecutionOrder(-40)]
    public class ProgressionService : MonoBehaviour
    {
        /// <summary>
        /// The last instance to wake wins; OnDestroy clears it only if it still points here.
        /// </summary>
        public static ProgressionService Instance { get; private set; }
        /// <summary>Fires when anyone on the field gains a level — visual only, e.g. FX.</summary>
        public static event Action<Transform> AnyLevelUp;

        /// <summary>
        /// Per-member cap on the released form stage; ReleasedStage uses the first entry whose id
        /// matches.
        /// </summary>
        [Serializable]
        public class MemberLine
        {
            public string memberId;
            [Tooltip("Highest form released for this line in the current version (1.0: Bloom)")]
            public FormStage releasedStage = FormStage.Bloom;
        }

        [SerializeField] private PartyFieldController party;
        [SerializeField] private Combatant tamer;
        [SerializeField] private MemberLine[] lines = new MemberLine[0];
        /// <summary>
        /// Fraction of the lead's EXP given to each other member that can fight.
        /// </summary>
        [SerializeField, Range(0f, 1f)] private float bondHollowExpShare = 0.30f;
        [SerializeField] private int bondPointsPerKill = 3;
        // No EXP when the enemy is too many levels away; the player is told, throttled.
        private float lastGapNotice = -100f;

        /// <summary>
        /// Null without a save session; most methods then return early.
        /// </summary>
        private SaveData Save => SaveSession.Instance != null ? SaveSession.Instance.Data : null;

        private void Awake() { Instance = this; }

        private void OnEnable()
        {
            Combatant.AnyDied += OnAnyDied;
            if (party != null) party.MemberJoined += OnJoined;
            // Subscribes only if the hatchery singleton already exists when this component is
            // enabled.
            if (HatcheryController.Instance != null)
                HatcheryController.Instance.Changed += SyncAll; // passive pool levels up too
        }
        private void OnDisable()
        {
            Combatant.AnyDied -= OnAnyDied;
            if (party != null) party.MemberJoined -= OnJoined;
            if (HatcheryController.Instance != null)
                HatcheryController.Instance.Changed -= SyncAll;
        }

        private void OnDestroy() { if (Instance == this) Instance = null; }

        private void Start() { SyncAll(); }

        private void OnJoined(int slot, string memberId) { SyncAll(); }

        // ------------------------------------------------------------------
        // Read
        // ------------------------------------------------------------------

        public TamerProgress Tamer => Save?.tamer;

        public MonsterProgress ProgressOfSlot(int slot)
        {
            string id = party != null ? party.GetMemberId(slot) : null;
            // GetOrCreate means reading a slot may create a progress record for its member id.
            return id == null || Save == null ? null : Save.GetOrCreate(id);
        }

        /// <summary>
        /// The cap is the lower of the stage cap and Tamer level plus MonsterAboveTamer; a missing
        /// tamer record counts as level 1.
        /// </summary>
        public int LevelCapFor(string memberId)
            => Mathf.Min(LevelRules.LevelCap(ReleasedStage(memberId)),
                (Tamer != null ? Tamer.level : 1) + LevelRules.MonsterAboveTamer);

        // ------------------------------------------------------------------
        // Grant
        // ------------------------------------------------------------------

        private void OnAnyDied(Combatant who)
        {
            // Only wild-faction deaths give rewards.
            if (who == null || who.Faction != Faction.Wild || Save == null) return;
            var reward = who.GetComponent<WildReward>();
            // Without a WildReward the kill is worth 10 EXP at level 1.
            int exp = reward != null ? reward.Exp : 10;
            int level = reward != null ? reward.Level : 1;
            GrantExp(exp, bondPointsPerKill, level);
            // Reports the active member's id, or an empty string when there is no party.
            ServerSync.Kill(level, exp,
                party != null ? party.GetMemberId(party.Roster.ActiveIndex) : "");
        }

        /// <summary>Reward distribution:
        ///   - the lead gets full EXP,
        ///   - every other member that can fight gets bondHollowExpShare of that.</summary>
        public void GrantExp(int exp, int bondPoints, int enemyLevel = -1)
        {
            if (Save == null || exp <= 0) return;

            // Level gap: a monster too many levels off the Tamer earns nothing.
            bool hasLevel = enemyLevel > 0;
            // A positive enemy level enables the gap check; the default -1 skips it.
            int enemy = hasLevel
                ? Mathf.Max(enemyLevel, 1) : 0;
            bool allow = !hasLevel || LevelRules.ExpAllowed(Save.tamer.level, enemy);
            // The notice shows at most once per 20 unscaled seconds; the -100 start lets the first
            // one through.
            if (!allow && Time.unscaledTime - lastGapNotice > 20f)
            {
                lastGapNotice = Time.unscaledTime;
                GameMessages.Post(Loc.T("มอนสเตอร์เลเวลห่างเกิน 15 เลเวล จะไม่ได้รับ EXP", "No EXP from monsters more than 15 levels apart"));
            }

            int tamerExp = allow ? Save.tamer.AddExp(exp) : 0;
            if (tamerExp > 0)
            {
                ApplyTamerLevel();
                tamer.HealFull();
                AnyLevelUp?.Invoke(tamer.transform);
                GameMessages.Post($"Tamer reached Lv {Save.tamer.level}!");
            }

            int active = party.Roster.ActiveIndex;
            for (int s = 0; s < PartyRoster.MaxSlots; s++)
            {
                if (!party.Roster.CanFight(s)) continue;
                var p = ProgressOfSlot(s);
                if (p == null) continue;

                // Example: 40 EXP with a 0.30 share gives floor(12.0001) = 12; the small epsilon
                // keeps a product that lands just under a whole number from losing one point.
                int gain = s == active
                    ? exp
                    : Mathf.FloorToInt(exp * bondHollowExpShare + 0.0001f);
                // The gap is checked again against each member's own level, not only the Tamer's.
                if (hasLevel && !LevelRules.ExpAllowed(p.level, enemy)) gain = 0;
                // Gains stop at the member's current level cap.
                int gained = p.AddExp(gain, LevelCapFor(p.memberId));
                string name = party.GetDisplayName(s);
                if (gained > 0)
                {
                    ApplyMember(s, p);
                    var body = party.GetBody(s);
                    if (body != null && body.activeInHierarchy) AnyLevelUp?.Invoke(body.transform);
                    GameMessages.Post($"{name} reached Lv {p.level}!");
                }

                // Form unlocks are checked for every fighting slot on each grant, even when it
                // gained nothing.
                if (p.TryUnlockByLevel(ReleasedStage(p.memberId)))
                {
                    ApplyMember(s, p);
                    var f = FormsAt(s);
                    if (f == null || f.HasBloom) GameMessages.Post($"{name} can now become {(f != null ? f.NextFormName : "Bloom")}!");
                }
                // Bond goes to the active slot only.
                if (s == active && p.AddBond(bondPoints) > 0)
                    GameMessages.Post($"Bond with {name} rose to {p.bondLevel}");
            }
            // One save after the Tamer and all slots are updated.
            SaveSession.Instance.Persist();
        }

        /// <summary>Tamer-only EXP.</summary>
        public void GrantTamerExp(int exp)
        {
            if (Save == null || exp <= 0) return;
            int gained = Save.tamer.AddExp(exp);
            if (gained > 0)
            {
                ApplyTamerLevel();
                if (tamer != null) tamer.HealFull();
                if (tamer != null) AnyLevelUp?.Invoke(tamer.transform);
                GameMessages.Post($"Tamer reached Lv {Save.tamer.level}!");
            }
            SaveSession.Instance.Persist();
        }

        public void GrantBondToActive(int points)
        {
            var p = ProgressOfSlot(party.Roster.ActiveIndex);
            if (p == null) return;
            if (p.AddBond(points) > 0)
                GameMessages.Post($"Bond with {party.GetDisplayName(party.Roster.ActiveIndex)} rose to {p.bondLevel}");
            SaveSession.Instance.Persist();
        }

        // ------------------------------------------------------------------
        // Apply saved progress onto the world objects
        // ------------------------------------------------------------------

        public void SyncAll()
        {
            if (Save == null || party == null) return;
            ApplyTamerLevel();
            for (int s = 0; s < PartyRoster.MaxSlots; s++)
            {
                var p = ProgressOfSlot(s);
                if (p != null) ApplyMember(s, p);
            }
        }

        private void ApplyTamerLevel()
        {
            if (tamer != null && Save != null) tamer.ApplyLevel(Save.tamer.level);
        }

        private void ApplyMember(int slot, MonsterProgress p)
        {
            // Level and forms are applied separately, each only if its component exists on the
            // body.
            var body = party.GetBody(slot);
            if (body == null) return;
            var c = body.GetComponent<Combatant>();
            if (c != null) c.ApplyLevel(p.level);
            var forms = body.GetComponent<MonsterForms>();
            if (forms != null) forms.Unlock(p.highestUnlocked);
        }

        private MonsterForms FormsAt(int slot)
        {
            var body = party.GetBody(slot);
            return body != null ? body.GetComponent<MonsterForms>() : null;
        }

        private FormStage ReleasedStage(string memberId)
        {
            // With no matching entry, the stage falls back to Bloom.
            foreach (var l in lines) if (l != null && l.memberId == memberId) return l.releasedStage;
            // No line record → assume the live Bloom build.
            return FormStage.Bloom;
        }
    }
}
