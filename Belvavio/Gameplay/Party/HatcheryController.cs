using System;
using System.Collections.Generic;
using Belvavio.Core.Eggs;
using Belvavio.Core.Forms;
using Belvavio.Core.Party;
using Belvavio.Core.Save;
using Belvavio.Gameplay.Combat;
using Belvavio.Gameplay.Save;
using UnityEngine;

namespace Belvavio.Gameplay.Party
{
    /// <summary>
    /// A teammate that faints becomes an egg you carry in your bag. Eggs incubate in the hatchery's
    /// nests and hatch back into the team. Captured eggs are hatched at the incubator for a coin fee.
    /// A monster's level, bond and best form survive being egged.
    /// </summary>
    [DefaultExecutionOrder(-50)]
    public class HatcheryController : MonoBehaviour
    {
        [SerializeField] private PartyFieldController party;
        [SerializeField] private Combatant tamer;
        [SerializeField] private float collectRadius = 9f;
        [SerializeField] private Transform hatcheryCenter;

        [Tooltip("Progress for members that are not in the save yet")]
        [SerializeField] private StartingProgress[] startingProgress = new StartingProgress[0];

        public const int MinNests = 5;

        [Serializable]
        public class StartingProgress
        {
            public string memberId;
            public int level = 15;
            public int bondLevel = 5;
            public FormStage highestUnlocked = FormStage.Sprout;
        }

        public static HatcheryController Instance { get; private set; }

        private SaveData save;
        private Hatchery hatchery;
        private float nextCheck;
        private readonly HashSet<string> readyNotified = new HashSet<string>();

        /// <summary>For the debug-panel and tests.</summary>
        public Hatchery Hatchery => hatchery;

        /// <summary>Current time: the save session's clock, or UTC when there is no save session.</summary>
        public DateTime Now => SaveSession.Instance != null ? SaveSession.Instance.Now : DateTime.UtcNow;

        private void Awake()
        {
            // Execution order -50 runs this Awake before default-order scripts, so Instance is set
            // before they look for it.
            Instance = this;
            // With no save session it works on a fresh SaveData that Commit never persists.
            save = SaveSession.Instance != null ? SaveSession.Instance.Data : new SaveData();

            foreach (var s in startingProgress)
            {
                if (s == null || string.IsNullOrEmpty(s.memberId)) continue;
                // Starting progress only fills members missing from the save. It never overwrites
                // saved progress.
                if (save.monsters.Exists(m => m.memberId == s.memberId)) continue;
                save.monsters.Add(new MonsterProgress
                {
                    memberId = s.memberId, level = s.level, bondLevel = s.bondLevel,
                    highestUnlocked = s.highestUnlocked,
                });
            }
            // The nest count is raised to at least MinNests, never lowered.
            if (save.nestSlots < MinNests) save.nestSlots = MinNests;
            hatchery = new Hatchery(save.nestSlots);
            hatchery.Restore(save.eggs, save.nestSlots, Now);
            // The restored state is written back at once (for example a raised nestSlots) but is
            // not persisted until the next Commit.
            SyncToSave();

            if (party != null) party.MemberFainted += OnMemberFainted;
        }

        private void Start()
        {
            if (party == null) return;
            // a carried egg is a monster you own but not in the party - keep its slot KO'd after loading
            foreach (var e in hatchery.Eggs)
            {
                // Start runs after every Awake. The loaded party does not know which members are
                // eggs, so their slots are re-marked fainted here.
                int slot = party.IndexOf(e.memberId);
                if (slot >= 0) party.MarkFainted(slot);
            }
        }

        private void OnDestroy()
        {
            if (party != null) party.MemberFainted -= OnMemberFainted;
            if (Instance == this) Instance = null;
        }

        /// <summary>A teammate fainted - it becomes an egg in the bag</summary>
        private void OnMemberFainted(int slot, string memberId)
        {
            // A member has at most one egg. A faint while it already has one is ignored.
            if (string.IsNullOrEmpty(memberId) || hatchery.Find(memberId) != null) return;
            var progress = save.GetOrCreate(memberId);
            var body = party.GetBody(slot);
            var forms = body != null ? body.GetComponent<MonsterForms>() : null;
            // The best form is raised to the body's unlocked stage before laying, so the egg
            // carries it.
            if (forms != null && forms.Energy.UnlockedStage > progress.highestUnlocked)
                progress.highestUnlocked = forms.Energy.UnlockedStage;

            var egg = hatchery.LayEgg(memberId, progress.highestUnlocked, isGod: false,
                                      bondLevelAtFaint: progress.bondLevel, now: Now);
            // Scaling happens before Commit so the saved egg already has the shortened time.
            ScaleHatchTime(egg);
            progress.ApplySoftDeath();
            Commit();
            Belvavio.Gameplay.Account.ServerSync.Simple("faint", "memberId", memberId);
            string name = party.GetDisplayName(slot);
            GameMessages.Post(egg.InNest
                ? Loc.T(name + " กลายเป็นไข่ในกระเป๋า (ฟักใน " + Format(hatchery.Remaining(egg, Now)) + ") ใช้ไอเทมเร่งฟักได้",
                                          name + " turned into an egg in your bag (hatches in " + Format(hatchery.Remaining(egg, Now)) + "). Items can speed up hatching")
                : Loc.T(name + " กลายเป็นไข่ในกระเป๋า", name + " turned into an egg in your bag"));
        }

        /// <summary>Career bonuses shorten a newly laid egg's hatch time.</summary>
        private void ScaleHatchTime(EggRecord egg)
        {
            double factor = Belvavio.Gameplay.Careers.CareerService.HatchTimeFactor;
            // A factor of 0.999 or more counts as no change. A factor of 0.8 turns a 10 minute egg
            // into 8 minutes.
            if (egg == null || factor >= 0.999) return;
            egg.durationTicks = (long)(egg.durationTicks * factor);
            // Only a nest egg gets a new hatch time, counted from now. A waiting egg keeps just
            // the shorter duration.
            if (egg.InNest) egg.hatchUtcTicks = Now.Ticks + egg.durationTicks;
        }

        /// <summary>
        /// Turn a captured monster into a carried egg. The player pays the hatch fee later at the
        /// incubator, where the egg becomes their monster again.
        /// </summary>
        public bool LayCapturedEgg(string memberId, int level = 1)
        {
            var egg = hatchery.LayCapturedEgg(memberId, Now, level);
            // Null means the hatchery refused the egg. Nothing is saved or posted.
            if (egg == null) return false;
            ScaleHatchTime(egg);
            Commit();
            string name = party != null ? party.SpeciesName(memberId) : memberId;
            GameMessages.Post(egg.InNest
                ? Loc.T(string.Format("{0} กลายเป็นไข่ ครบเวลาใน {1} แล้วนำไปฟักที่เครื่องฟักไข่ (ค่าฟัก {2} เหรียญ)", name, Format(hatchery.Remaining(egg, Now)), HatchRules.HatchFee(egg.level)),
                                          string.Format("{0} became an egg. Ready in {1}, then hatch it at the incubator (fee: {2} coins)", name, Format(hatchery.Remaining(egg, Now)), HatchRules.HatchFee(egg.level)))
                : Loc.T(name + " กลายเป็นไข่ รอเครื่องฟักว่าง", name + " became an egg. Waiting for a free incubator"));
            return true;
        }

        private void Update()
        {
            // The check runs every half second of unscaled time. Without a party, nothing hatches
            // and there is no resting.
            if (Time.unscaledTime < nextCheck || party == null) return;
            nextCheck = Time.unscaledTime + 0.5f;

            var ready = hatchery.CollectReady(Now, false);
            NotifyReadyCaptured();
            foreach (var egg in ready)
            {
                // SuppressJoin is raised only for the duration of AddMember.
                if (egg.captured && !party.Owns(egg.memberId))
                {
                    // a captured monster hatching back out joins your team
                    Account.ServerSync.SuppressJoin = true;
                    bool joined = party.AddMember(egg.memberId);
                    Account.ServerSync.SuppressJoin = false;
                    GameMessages.Post(joined ? Loc.T(party.SpeciesName(egg.memberId) + " ฟักออกจากไข่แล้ว เข้าร่วมทีม!", party.SpeciesName(egg.memberId) + " hatched and joined your team!")
                                             : Loc.T(party.SpeciesName(egg.memberId) + " ฟักออกจากไข่แล้ว", party.SpeciesName(egg.memberId) + " hatched"));
                    continue;
                }
                // A ready egg whose member is not in the party posts no message.
                int slot = party.IndexOf(egg.memberId);
                if (slot >= 0)
                {
                    party.ReviveSlot(slot);
                    GameMessages.Post(Loc.T(party.GetDisplayName(slot) + " ฟักออกจากไข่แล้ว กลับเข้าทีม!", party.GetDisplayName(slot) + " hatched and is back on your team!"));
                }
            }

            if (tamer != null && hatcheryCenter != null)
            {
                // Only horizontal distance counts. Comparing squares avoids a square root: radius
                // 9 compares against 81.
                var d = tamer.transform.position - hatcheryCenter.position; d.y = 0f;
                if (d.sqrMagnitude <= collectRadius * collectRadius)
                    RestTeam();
            }

            // The hatchery commits and syncs once per check, and only when something hatched.
            if (ready.Count > 0) { Commit(); Account.ServerSync.Simple("collect", null, null); }
        }

        private void NotifyReadyCaptured()
        {
            foreach (var egg in hatchery.Eggs)
            {
                if (!egg.captured) continue;
                // Leaving the ready state clears the flag, and Add returning false means already
                // told, so each ready captured egg is announced once per ready spell.
                if (!hatchery.IsReady(egg, Now)) { readyNotified.Remove(egg.memberId); continue; }
                if (!readyNotified.Add(egg.memberId)) continue;

                GameMessages.Post(Loc.T(string.Format("ไข่ของ {0} พร้อมฟักแล้ว! ไปที่เครื่องฟักไข่ (ค่าฟัก {1} เหรียญ) หรือใช้ Hatch Catalyst", NameOf(egg), HatchRules.HatchFee(egg.level)),
                                                          string.Format("{0}'s egg is ready to hatch! Go to the incubator (fee: {1} coins) or use a Hatch Catalyst", NameOf(egg), HatchRules.HatchFee(egg.level))));
                Changed?.Invoke();
            }
        }

        #region Capture hatch (UI-facing API)

        /// <summary>Hatch center</summary>
        public Transform Center => hatcheryCenter;

        /// <summary>Hatch fee in coins for an egg, by its level</summary>
        public int FeeOf(EggRecord e) => HatchRules.HatchFee(e != null ? e.level : 1);

        /// <summary>Whether the player can pay an egg's hatch fee</summary>
        public bool CanAffordFee(EggRecord e) => save.purse.CanAfford(FeeOf(e));

        /// <summary>An egg is hatchable when it is a captured egg and ready</summary>
        public bool IsHatchable(EggRecord e)
            => e != null && e.captured && hatchery.IsReady(e, Now);

        /// <summary>Species display name for a member id (UI line: "X – 5 coins")</summary>
        public string SpeciesNameOf(string memberId)
            => party != null ? party.SpeciesName(memberId) : memberId;

        /// <summary>Ready captured eggs waiting at the incubator (UI shows a count)</summary>
        public int ReadyCapturedCount()
        {
            int n = 0;
            foreach (var e in hatchery.Eggs) if (IsHatchable(e)) n++;
            return n;
        }

        /// <summary>
        /// Hatch a ready captured egg at the incubator for its fee, turning it back into the captured
        /// monster. With server sync active the server confirms the hatch first.
        /// </summary>
        public void HatchAtIncubator(string memberId, Action<bool> done = null)
        {
            var e = hatchery.Find(memberId);
            // done receives false on each refusal.
            if (!IsHatchable(e)) { done?.Invoke(false); return; }
            if (!CanAffordFee(e))
            {
                GameMessages.Post(Loc.T(string.Format("เหรียญไม่พอ ต้องใช้ {0} เหรียญเพื่อฟัก", FeeOf(e)), string.Format("Not enough coins. Hatching costs {0} coins", FeeOf(e))));
                done?.Invoke(false);
                return;
            }
            if (Account.ServerSync.Active)
            {
                string json = "{\"t\":\"hatch\",\"memberId\":\"" + memberId + "\"}";
                Account.ServerSync.Request("hatch", json, ok =>
                {
                    // The local hatch, including paying the fee, happens only after the server
                    // confirms.
                    if (ok) CompleteCapturedHatch(memberId);
                    else GameMessages.Post(Loc.T("ฟักไม่สำเร็จ ลองใหม่อีกครั้ง", "Hatching failed. Please try again"));
                    done?.Invoke(ok);
                });
                return;
            }
            bool hatched = CompleteCapturedHatch(memberId);
            done?.Invoke(hatched);
        }

        /// <summary>Pay the fee and return the captured egg to its owner's party.</summary>
        private bool CompleteCapturedHatch(string memberId)
        {
            var e = hatchery.Find(memberId);
            if (e == null || !e.captured) return false;
            // The fee is taken before the egg is removed. If the purse refuses, nothing changes.
            if (!save.purse.TryPay(FeeOf(e))) return false;

            hatchery.Remove(e, Now);
            // Clearing the flag lets a later egg of the same member be announced again.
            readyNotified.Remove(memberId);
            string name = SpeciesNameOf(memberId);
            bool joined = false;
            if (party != null && !party.Owns(memberId))
            {
                Account.ServerSync.SuppressJoin = true;
                joined = party.AddMember(memberId);
                Account.ServerSync.SuppressJoin = false;
            }
            Commit();
            GameMessages.Post(joined ? Loc.T(name + " ฟักออกจากไข่แล้ว เข้าร่วมทีม!", name + " hatched and joined your team!")
                                     : Loc.T(name + " ฟักออกจากไข่แล้ว", name + " hatched"));
            return true;
        }

        /// <summary>Whether a catalyst has an egg to work on (a captured egg also needs its fee)</summary>
        public bool CanUseCatalyst()
        {
            var e = BestEggForItems();
            // Only a captured egg needs its fee for a catalyst.
            return e != null && (!e.captured || CanAffordFee(e));
        }

        #endregion

        private void RestTeam()
        {
            // Called only when a Tamer and a hatchery centre are set.
            tamer.HealFull();
            for (int i = 0; i < PartyRoster.MaxSlots; i++)
            {
                // Resting never revives a fainted slot. Only hatching does.
                if (party.Roster.IsFainted(i)) continue; // a carried egg fainted, not resting
                var body = party.GetBody(i);
                var c = body != null ? body.GetComponent<Combatant>() : null;
                if (c != null) c.HealFull();
            }
        }

        #region UI-facing API

        /// <summary>The state of one monster's egg, or <see cref="EggState.None"/> if it has none</summary>
        public EggState StateOf(string memberId)
        {
            var egg = hatchery?.Find(memberId);
            if (egg == null) return EggState.None;
            // Order matters: a waiting egg is never reported as Incubating or Ready.
            if (!egg.InNest) return EggState.WaitingForNest;
            if (!hatchery.IsReady(egg, Now)) return EggState.Incubating;
            return EggState.Ready;
        }

        public TimeSpan RemainingOf(string memberId)
            => hatchery.Remaining(hatchery.Find(memberId), Now);

        public MonsterProgress ProgressOf(string memberId) => save.GetOrCreate(memberId);

        /// <summary>The egg items work on: the incubating nest egg that hatches last</summary>
        public EggRecord BestEggForItems()
        {
            EggRecord best = null;
            var now = Now;
            foreach (var e in hatchery.Eggs)
            {
                // Waiting and ready eggs are skipped. On equal hatch times the first egg found is
                // kept.
                if (!e.InNest || hatchery.IsReady(e, now)) continue; // hatching is a separate step
                // among nest eggs, the one with the latest hatch time
                if (best == null || e.hatchUtcTicks > best.hatchUtcTicks) best = e;
            }
            // A captured egg can be chosen too. ApplyCatalyst hatches it for its fee.
            return best;
        }

        public IReadOnlyList<EggRecord> Eggs => hatchery.Eggs;

        /// <summary>Warmth Lamp: cut an egg's remaining incubation</summary>
        public bool ApplyWarmthTo(string memberId)
        {
            var e = hatchery.Find(memberId);
            if (e == null || !hatchery.ApplyWarmth(e, Belvavio.Gameplay.Careers.CareerService.WarmthFraction, Now)) return false;
            Commit();
            GameMessages.Post(Loc.T(NameOf(e) + " จะฟักใน " + Format(hatchery.Remaining(e, Now)), NameOf(e) + " will hatch in " + Format(hatchery.Remaining(e, Now))));
            return true;
        }

        /// <summary>True if any egg is carried but not yet in a nest</summary>
        public bool HasWaitingEgg()
        {
            foreach (var e in hatchery.Eggs) if (!e.InNest) return true;
            return false;
        }

        /// <summary>Warmth Lamp: cut the best incubating egg's remaining time</summary>
        public bool ApplyWarmth()
        {
            var e = BestEggForItems();
            if (e == null || !hatchery.ApplyWarmth(e, Belvavio.Gameplay.Careers.CareerService.WarmthFraction, Now)) return false;
            Commit();
            GameMessages.Post("Warmth applied: " + NameOf(e) + " hatches in " + Format(hatchery.Remaining(e, Now)));
            return true;
        }

        /// <summary>Hatch Catalyst: make the best egg ready now</summary>
        public bool ApplyCatalyst()
        {
            var e = BestEggForItems();
            if (e == null) return false;
            if (e.captured)
            {
                // a captured egg is hatched right away for its fee
                return CompleteCapturedHatch(e.memberId);
            }
            if (!hatchery.InstantHatch(e, Now)) return false;
            Commit();
            GameMessages.Post(NameOf(e) + " is ready to hatch. Visit the Hatchery!");
            return true;
        }

        /// <summary>Incubator upgrade: +1 nest</summary>
        public bool AddNest()
        {
            // No nest cap is checked here, and the method always reports success.
            hatchery.AddNestSlot(Now);
            Commit();
            GameMessages.Post(string.Format("The Hatchery now has {0} nests", hatchery.NestSlots));
            return true;
        }

        public string DisplayNameOf(string memberId)
        {
            int slot = party != null ? party.IndexOf(memberId) : -1;
            return slot < 0 ? memberId : party.GetDisplayName(slot);
        }

        private string NameOf(EggRecord e)
        {
            int slot = party != null ? party.IndexOf(e.memberId) : -1;
            return slot < 0 ? SpeciesNameOf(e.memberId) : party.GetDisplayName(slot);
        }

        #endregion

        private void SyncToSave()
        {
            // The list is new, but the EggRecord objects are shared with the hatchery.
            save.eggs = new List<EggRecord>(hatchery.Eggs);
            save.nestSlots = hatchery.NestSlots;
        }

        private void Commit()
        {
            SyncToSave();
            // Order: copy to the save, persist, then tell listeners.
            if (SaveSession.Instance != null) SaveSession.Instance.Persist();
            Changed?.Invoke();
        }

        /// <summary>Debug: advance every incubating nest egg</summary>
        public void DebugAdvance(TimeSpan amount)
        {
            foreach (var e in hatchery.Eggs)
                if (e.InNest) e.hatchUtcTicks -= amount.Ticks; // simplest: pull the clock forward
            Commit();
        }

        /// <summary>Debug: hatch everything now</summary>
        public void DebugHatchAll()
        {
            var now = Now;
            foreach (var e in hatchery.Eggs)
                hatchery.InstantHatch(e, now);
            Commit();
        }

        #region State changes & formatting

        public event Action Changed;

        public static string Format(TimeSpan t)
        {
            // 1h 5m gives "1:05h". 26h gives "26:00h". Under an hour shows minutes and seconds: 2m
            // 7s gives "02:07".
            if (t.TotalHours >= 1) return $"{(int)t.TotalHours}:{t.Minutes:00}h";
            return $"{t.Minutes:00}:{t.Seconds:00}";
        }

        public static string Describe(EggState state, TimeSpan remaining)
        {
            switch (state)
            {
                case EggState.Ready: return "Egg ready";
                case EggState.WaitingForNest: return "Egg (nest full)";
                case EggState.Incubating: return "Egg " + Format(remaining);
                // EggState.None, or any unlisted state, gives an empty label.
                default: return "";
            }
        }

        #endregion
    }
}
