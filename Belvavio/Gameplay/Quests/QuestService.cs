using System;
using System.Collections.Generic;
using Belvavio.Core.Party;
using Belvavio.Core.Quests;
using Belvavio.Core.Save;
using Belvavio.Gameplay.Account;
using Belvavio.Gameplay.Save;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Belvavio.Gameplay.Quests
{
    /// <summary>
    /// Quest state for the UI, read from the local <see cref="SaveData"/> that the server's copy
    /// is merged into (<see cref="OnServerState"/>). Counters, kills … are the server's to keep; the
    /// client only reads them and asks to accept / claim.
    /// </summary>
    public static class QuestService
    {
        /// <summary>
        /// Stays null until the first OnServerState. That first call records already-finished
        /// quests silently.
        /// </summary>
        static HashSet<string> notified;
        static int version;

        public static event Action Changed;

        // Fresh domain per Play Mode session: these are session latches, not save state.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            notified = null;
            // Drops handlers left over from a previous session's objects.
            Changed = null;
            // Bumping version also invalidates the marker cache, because markerVersion is not
            // reset and will no longer match.
            version++;
            markerCache.Clear();
        }

        static SaveData Data => SaveSession.Instance != null ? SaveSession.Instance.Data : null;

        public static QuestProgress Entry(string id)
        {
            SaveData d = Data;
            if (d == null || d.quests == null) return null;
            for (int i = 0; i < d.quests.Count; i++)
                if (d.quests[i].id == id) return d.quests[i];
            return null;
        }

        /// <summary>
        /// Clamped for display, so 7 kills on a 5-kill quest shows 5.
        /// </summary>
        public static int  Progress(QuestDef q) { QuestProgress e = Entry(q.id); return e != null ? Mathf.Min(q.target, e.progress) : 0; }
        public static bool IsClaimed(string id) { QuestProgress e = Entry(id);   return e != null && e.claimed; }
        public static bool IsDone(QuestDef q)   { QuestProgress e = Entry(q.id); return e != null && e.progress >= q.target; }
        public static bool CanClaim(QuestDef q) { QuestProgress e = Entry(q.id); return e != null && !e.claimed && e.progress >= q.target; }
        public static bool IsActive(QuestDef q) { QuestProgress e = Entry(q.id); return e != null && !e.claimed && e.progress < q.target; }

        public static bool PrereqMet(QuestDef q) => string.IsNullOrEmpty(q.prereq) || IsClaimed(q.prereq);

        /// <summary>Unlocked to the player, yet to be accepted.</summary>
        public static bool IsAvailable(QuestDef q) => q.kind == QuestKind.Npc && Entry(q.id) == null && PrereqMet(q);

        public static int ClaimableCount(QuestKind? kind = null)
        {
            int n = 0;
            foreach (QuestDef q in QuestCatalog.All)
                if ((!kind.HasValue || q.kind == kind.Value) && CanClaim(q)) n++;
            return n;
        }

        // The NPC head marker asks this every frame per NPC; the quest list only changes on
        // Changed, so cache it per npcId. The marker is presentation — a stale frame is harmless.
        static int markerVersion = -1;
        static readonly Dictionary<string, int> markerCache = new();

        /// <summary>
        /// The quest marker an NPC should wear: 0 none, 1 live, 2 reward waiting. Computed over the
        /// catalogue rather than asking each giver to judge itself — side quests are described in
        /// data (giver npc_id) and have no component of their own.
        /// </summary>
        public static int NpcMarker(string npcId)
        {
            // Every mutation bumps version, so the whole cache is dropped on the next query after
            // any change.
            if (markerVersion != version) { markerCache.Clear(); markerVersion = version; }
            // Null is answered without caching, because Dictionary keys cannot be null.
            if (npcId == null) return 0;
            if (markerCache.TryGetValue(npcId, out int cached)) return cached;
            int marker = ComputeMarker(npcId);
            markerCache[npcId] = marker;
            return marker;
        }

        static int ComputeMarker(string npcId)
        {
            int marker = 0;
            foreach (QuestDef q in QuestCatalog.All)
            {
                if (q.giver == npcId && q.kind == QuestKind.Npc)
                {
                    // Returning early means a claimable quest shows 2 even when other quests from
                    // this giver are available.
                    if (CanClaim(q)) return 2;                       // nothing outranks a reward in hand
                    if (IsAvailable(q)) marker = 1;
                }
                // a "talk to this NPC" task waits on this very NPC — wear the live marker
                if (q.obj == "talk" && q.param == npcId && IsActive(q)) marker = Mathf.Max(marker, 1);
            }
            return marker;
        }

        /// <summary>Take a side quest on — it appears in the log with its counter at zero.</summary>
        public static void Accept(QuestDef q)
        {
            if (q == null || !IsAvailable(q) || !ServerSync.Active) return; // nothing is handed out offline
            // Added locally for immediate feedback. The next OnServerState replaces the whole list
            // with the server's.
            Data.quests.Add(new QuestProgress { id = q.id });
            ServerSync.Simple("quest_accept", "id", q.id);
            version++;
            Changed?.Invoke();
        }

        /// <summary>
        /// Hand in a finished quest for its reward.
        /// The reward is the server's to grant — XP can level a creature and gold fills the purse —
        /// and it answers with the new state, which the delta copy then picks up. Claimed at once
        /// for feedback; un-claimed if the server refuses (the caller sees the bool).
        /// </summary>
        public static void Claim(QuestDef q, Action<bool> done = null)
        {
            // done is always called, with false, when the claim is not even attempted.
            if (q == null || !CanClaim(q) || !ServerSync.Active) { done?.Invoke(false); return; }
            // Marked claimed before the server answers so the UI updates at once.
            Entry(q.id).claimed = true;
            version++;
            Changed?.Invoke();

            ServerSync.ClaimQuest(q.id, ok =>
            {
                if (ok) PayLocally(q);
                else { QuestProgress e = Entry(q.id); if (e != null) e.claimed = false; }
                version++;
                Changed?.Invoke();
                done?.Invoke(ok);
            });
        }

        /// <summary>
        /// The reward flows from the server's answer, by the same path a kill reward takes;
        /// this local copy saves the round trip and carries out exactly what it gave.
        /// </summary>
        static void PayLocally(QuestDef q)
        {
            SaveSession session = SaveSession.Instance;
            if (session == null) return;
            SaveData d = session.Data;
            // Gold is added even when it is zero. An item reward always grants at least 1.
            d.purse.Add(q.gold);
            if (q.exp > 0)
            {
                var p = Party.ProgressionService.Instance;
                // Without a ProgressionService, EXP goes straight into the save and no level is
                // applied to the tamer's object.
                if (p != null) p.GrantTamerExp(q.exp);
                else d.tamer.AddExp(q.exp);
            }
            if (!string.IsNullOrEmpty(q.itemId)) session.Inventory.Add(q.itemId, Mathf.Max(1, q.itemCount));
            session.Persist();
            GameMessages.Post(Loc.T("รับรางวัล: ", "Reward received: ") + QuestCatalog.RewardText(q));
        }

        /// <summary>
        /// The server's copy of the quest world has arrived (login, and after each sync):
        /// merge it over the local save so the quest panel and the map marks tell the truth,
        /// and say, once, when a quest lands its last step.
        /// </summary>
        public static void OnServerState(SaveData server, SaveData local)
        {
            if (server == null || local == null) return;
            // Server lists replace the local ones wholesale. A null list from the server becomes
            // an empty one, so readers never see null.
            local.quests    = server.quests ?? new List<QuestProgress>();
            local.questDay  = server.questDay;
            local.stats     = server.stats ?? new QuestStats();
            local.bossDay   = server.bossDay;
            local.bossRecords = server.bossRecords ?? new List<BossRecord>();

            bool first = notified == null;
            if (first) notified = new HashSet<string>();
            foreach (QuestProgress p in local.quests)
            {
                QuestDef q = QuestCatalog.Get(p.id);
                if (q == null || p.claimed || p.progress < q.target) continue;
                // Each finished, unclaimed quest is announced once per session. The first sync
                // only seeds the set, so logging in does not repeat messages.
                if (notified.Add(p.id) && !first)
                    GameMessages.Post(Loc.T("ภารกิจสำเร็จ: " + q.title + " · เปิดเมนูภารกิจเพื่อรับรางวัล", "Quest complete: " + q.title + " · Open the quest menu to claim your reward"));
            }
            version++;
            Changed?.Invoke();
        }

        // Quests done by being somewhere — entering a place counts as "arriving". The scene hook
        // lives in its own class (below).
        internal static void SceneLoaded(Scene scene)
        {
            // Visits count only online and after the prologue, and only for the three scenes
            // below.
            if (!ServerSync.Active || Data == null || !Data.prologueDone) return;
            if (scene.name == "Belvavio_SecretForest" || scene.name == "Belvavio_Capital" ||
                scene.name == "Belvavio_Volcano")
                ServerSync.Simple("visit", "scene", scene.name);
        }
    }

    internal static class QuestSceneHook
    {
        [RuntimeInitializeOnLoadMethod]
        static void Init()
        {
            // Removing before adding keeps the handler from being registered twice if Init runs
            // again without a domain reload.
            SceneManager.sceneLoaded -= OnLoaded;
            SceneManager.sceneLoaded += OnLoaded;
        }

        static void OnLoaded(Scene scene, LoadSceneMode mode) => QuestService.SceneLoaded(scene);
    }
}
