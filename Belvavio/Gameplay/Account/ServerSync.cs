using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;
using Belvavio.Core.Save;
using Belvavio.Gameplay.Save;
using Belvavio.Network;

namespace Belvavio.Gameplay.Account
{
    /// <summary>
    /// Keeps the local save and the account's server save in agreement.
    /// The server is authoritative; the phone only shows the latest state it heard back.
    /// </summary>
    public sealed class ServerSync : MonoBehaviour
    {
        const float LoginTimeoutSeconds = 15f;
        const float CallTimeoutSeconds  = 20f;

        static ServerSync instance;

        /// <summary>
        /// Runs before the first scene loads in each play session, so statics left from an earlier
        /// run do not carry over.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            instance = null;
            Active = false;
            Reloading = false;
            SuppressJoin = false;
            SetStatus("ออฟไลน์", "Offline");
        }

        /// <summary>True once this session is tied to an account and the server has its save.</summary>
        public static bool Active { get; private set; }

        /// <summary>True while a reconciliation has replaced the save and the scene is reloading.</summary>
        public static bool Reloading { get; private set; }

        // The status is shown to players on the login card, so it goes through the same
        // language switch as everything else. Stored as the pair rather than a string so
        // switching language while the card is open re-reads it correctly.
        static string statusTh = "ออฟไลน์";
        static string statusEn = "Offline";
        public static string Status { get { return Loc.T(statusTh, statusEn); } }

        static void SetStatus(string th, string en) { statusTh = th; statusEn = en; }

        // Every event not yet settled, in order. `lastBatch` is the last batch number the server applied.
        // A send that comes back without a reply is retried with the same number, so an event the
        // server already has cannot be applied twice.
        readonly List<Item> queue = new List<Item>();
        long lastBatch;
        bool lost;

        /// <summary>
        /// Reads false before the host exists.
        /// </summary>
        public static bool ConnectionLost { get { return instance != null && instance.lost; } }

        enum Kind { Event, NewCharacter, Capture, Claim, Gacha }

        /// <summary>
        /// Each kind uses one callback: capture for Capture, applied for Claim, gacha for Gacha.
        /// Event and NewCharacter carry none.
        /// </summary>
        sealed class Item
        {
            public Kind kind;
            public string json;           // for Event: one JSON object
            public System.Threading.Tasks.TaskCompletionSource<bool> capture;
            public Action<bool> applied;
            public Action<Belvavio.Core.Gacha.GachaResult> gacha;
            public string rejectType;
        }

        static ServerSync Instance
        {
            get
            {
                // The host is created lazily on first use and survives scene loads. The
                // sceneLoaded handler is added together with it.
                if (instance == null)
                {
                    var host = new GameObject("~ServerSync");
                    DontDestroyOnLoad(host);
                    instance = host.AddComponent<ServerSync>();
                    // A reconciled scene has loaded, so the reload window is over.
                    SceneManager.sceneLoaded += (scene, mode) => Reloading = false;
                }
                return instance;
            }
        }

        // --- login -----------------------------------------------------------------

        /// <summary>
        /// Ties this session to an account. On the first login the server is empty, so the
        /// existing local save is uploaded as the account's starting point; afterwards the
        /// server's copy replaces whatever was there, because the server is what players
        /// share across their devices.
        /// </summary>
        public static IEnumerator Login(Action<string> report)
        {
            var self = Instance;
            Active = false;
            if (report != null) report(Loc.T("กำลังเชื่อมต่อเซิร์ฟเวอร์...", "Connecting to the server..."));

            // On timeout the task is left running, and Succeeded fails because IsCompleted is
            // still false.
            var task = ServerApi.CallAsync("load", "{}");
            float start = Time.realtimeSinceStartup;
            while (!task.IsCompleted && Time.realtimeSinceStartup - start < LoginTimeoutSeconds) yield return null;
            if (!Succeeded(task)) { Fail(report); yield break; }

            var resp = task.Result.Response;

            // First save for this account: bring the player's existing progress along.
            if (!resp.exists)
            {
                string importJson = null;
                var local = SaveStore.Peek();
                // A local save with a character is uploaded from the file on disk. Otherwise a
                // cloud copy is tried, with the same timeout.
                if (local != null && local.characterCreated)
                {
                    try { importJson = System.IO.File.ReadAllText(SaveStore.PathOnDisk); }
                    catch { /* falls through to a fresh character */ }
                }
                else
                {
                    var download = CloudSync.DownloadAsync();
                    float downloadStart = Time.realtimeSinceStartup;
                    while (!download.IsCompleted &&
                           Time.realtimeSinceStartup - downloadStart < LoginTimeoutSeconds)
                        yield return null;
                    if (download.IsCompleted && !download.IsFaulted &&
                        download.Result != null && download.Result.Ok &&
                        !string.IsNullOrEmpty(download.Result.Json))
                        importJson = download.Result.Json;
                }
                // With nothing to import, resp still reports no save, and the else branch below
                // leaves the account without a character.
                if (!string.IsNullOrEmpty(importJson))
                {
                    if (report != null) report(Loc.T("กำลังย้ายเซฟเก่าขึ้นเซิร์ฟเวอร์...", "Moving your old save to the server..."));
                    // importJson is spliced in unescaped, so it has to be a single JSON object
                    // already.
                    task = ServerApi.CallAsync("import", "{\"save\":" + importJson + "}");
                    start = Time.realtimeSinceStartup;
                    while (!task.IsCompleted && Time.realtimeSinceStartup - start < LoginTimeoutSeconds) yield return null;
                    if (!Succeeded(task)) { Fail(report); yield break; }
                    resp = task.Result.Response;
                }
            }

            if (resp.exists && resp.state != null)
            {
                var incoming = resp.state;
                // Upgrade fills missing fields before the state is written, so the stored copy is
                // always CurrentVersion.
                incoming.Upgrade();

                // This device holds a save that differs from the server's. Keep a copy of it
                // before the server's save replaces it, so nothing is silently lost.
                var before = SaveStore.Peek();
                // With no save loaded, any file on disk is backed up. Otherwise it is backed up
                // only when its Summary differs from the server's. The timestamp keeps earlier
                // backups apart.
                if (before == null ? System.IO.File.Exists(SaveStore.PathOnDisk) : Summary(before) != resp.summary)
                {
                    try
                    {
                        System.IO.File.Copy(SaveStore.PathOnDisk,
                            SaveStore.PathOnDisk + ".bak-server-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"), true);
                    }
                    catch { /* a backup that fails should not stop the game opening */ }
                }

                SaveStore.Save(incoming);
                // Batches sent from now on continue the server's numbering from here.
                self.lastBatch = resp.lastBatch;
                SetStatus("ออนไลน์ · เซิร์ฟเวอร์ถือเซฟแล้ว", "Online · Save kept on the server");
            }
            else
            {
                self.lastBatch = 0;
                SetStatus("ออนไลน์ · ยังไม่มีตัวละคร", "Online · No character yet");
            }

            // A flush left from an earlier login is stopped. Its queued items are answered as
            // failed rather than sent, since they were queued before this login's state was taken.
            if (self.flushing) { self.StopCoroutine(self.flushRoutine); self.flushing = false; }
            foreach (var pending in self.queue)
            {
                if (pending.capture != null) pending.capture.TrySetResult(false);
                if (pending.applied != null) pending.applied(false);
                if (pending.gacha != null) pending.gacha(null);
            }
            self.queue.Clear();
            // Clearing lastPrefs makes the next QueuePrefs send settings even if they look
            // unchanged.
            self.lastPrefs = null;
            self.lost = false;
            Active = true;

            // Bring the server's copy of the name in line with the account's.
            var name = AccountService.PlayerName;
            // Only a server save whose stored name differs from the account's gets a name event. A
            // new or empty account sends none.
            if (resp.exists && resp.state != null && !string.IsNullOrEmpty(name) && resp.state.playerName != name)
                Simple("name", "name", name);

            if (report != null) report(Status);
        }

        static bool Succeeded(System.Threading.Tasks.Task<ServerReply> t)
        {
            // Both the transport (Result.Ok) and the server's own verdict (Response.ok) must
            // succeed.
            return t.IsCompleted && !t.IsFaulted && t.Result != null && t.Result.Ok &&
                   t.Result.Response != null && t.Result.Response.ok;
        }

        static void Fail(Action<string> report)
        {
            Active = false;
            SetStatus("ออฟไลน์ · ต้องเชื่อมต่ออินเทอร์เน็ตเพื่อเล่น", "Offline · An internet connection is needed to play");
            if (report != null) report(Status);
        }

        // --- events ----------------------------------------------------------------

        /// <summary>Records an event for the server to verify and apply.</summary>
        public static void Emit(string eventJson)
        {
            // Events raised while not Active are dropped, never queued for later.
            if (!Active || string.IsNullOrEmpty(eventJson)) return;
            var self = Instance;
            self.queue.Add(new Item { kind = Kind.Event, json = eventJson });
            // localVersion counts every enqueue. Flush compares it to spot items added while a
            // batch was in flight.
            self.localVersion++;
            self.Kick();
        }

        public static void Kill(int level, int exp, string activeMemberId)
        {
            Emit("{\"t\":\"kill\",\"lvl\":" + level + ",\"exp\":" + exp +
                 ",\"active\":" + Quote(activeMemberId) + "}");
        }

        public static void Simple(string type, string key, string value)
        {
            // A null key sends only the type. The key is written as-is, so it must be a plain
            // field name.
            Emit("{\"t\":" + Quote(type) + (key != null ? "," + "\"" + key + "\":" + Quote(value) : "") + "}");
        }

        public static void Gold(int amount)
        {
            Emit("{\"t\":\"gold\",\"amount\":" + amount + "}");
        }

        public static void Use(string itemId, string memberId)
        {
            Emit("{\"t\":\"use\",\"id\":" + Quote(itemId) +
                 (string.IsNullOrEmpty(memberId) ? "" : ",\"memberId\":" + Quote(memberId)) + "}");
        }

        /// <summary>
        /// Reports a creature joining the character's companions, unless SuppressJoin is set.
        /// </summary>
        public static bool SuppressJoin;
        public static void Joined(string memberId) { if (!SuppressJoin) Simple("first", "memberId", memberId); }

        /// <summary>
        /// Opening a new character's save. Requests go out one after another, so the events
        /// queued behind this one only leave once it has come back.
        /// </summary>
        public static void NewCharacter(string gender)
        {
            if (!Active) return;
            var self = Instance;
            self.queue.Add(new Item { kind = Kind.NewCharacter,
                json = "{\"gender\":" + Quote(gender) + ",\"name\":" + Quote(AccountService.PlayerName) + "}" });
            self.localVersion++;
            // The next QueuePrefs resends settings in full for the new character.
            self.lastPrefs = null;
            self.Kick();
        }

        /// <summary>
        /// The server rolls for capture with the wild's level and the health fraction sent here.
        /// A refused or unreachable answer reads as "not caught".
        /// </summary>
        public static System.Threading.Tasks.Task<bool> RequestCapture(string memberId, float hp01, int wildLevel)
        {
            var tcs = new System.Threading.Tasks.TaskCompletionSource<bool>();
            if (!Active) { tcs.SetResult(false); return tcs.Task; }

            var self = Instance;
            string json = "{\"memberId\":" + Quote(memberId) +
                          ",\"hp01\":" + hp01.ToString("0.###", CultureInfo.InvariantCulture) +
                          ",\"wildLevel\":" + wildLevel.ToString() + "}";
            self.queue.Add(new Item { kind = Kind.Capture, json = json, capture = tcs });
            self.localVersion++;
            self.Kick();
            return tcs.Task;
        }

        /// <summary>
        /// Ask the server to take a quest's reward and wait for its answer. `applied` arrives true
        /// when the server took it, and false when it was rejected or the server is unreachable.
        /// </summary>
        public static void ClaimQuest(string questId, Action<bool> applied)
        {
            Request("quest_claim", "{\"t\":\"quest_claim\",\"id\":" + Quote(questId) + "}", applied);
        }

        /// <summary>
        /// Send one event on its own and report whether the server took it. `applied` is only told
        /// true once the server has accepted it; a refusal, or no connection, leaves it false.
        /// </summary>
        public static void Request(string eventType, string eventJson, Action<bool> applied)
        {
            if (!Active) { if (applied != null) applied(false); return; }
            var self = Instance;
            // rejectType is matched against the server's rejected list to decide whether this
            // claim counts as applied.
            self.queue.Add(new Item { kind = Kind.Claim, json = eventJson, applied = applied, rejectType = eventType });
            self.localVersion++;
            self.Kick();
        }

        /// <summary>
        /// Ask the server to draw a gacha banner and wait for its answer. `done` gets null when the
        /// pull was refused, came back empty or there is no connection.
        /// </summary>
        public static void RequestGacha(string banner, int count, Action<Belvavio.Core.Gacha.GachaResult> done)
        {
            if (!Active) { if (done != null) done(null); return; }
            var self = Instance;
            self.queue.Add(new Item { kind = Kind.Gacha,
                json = "{\"banner\":" + Quote(banner) + ",\"count\":" + count.ToString() + "}", gacha = done });
            self.localVersion++;
            self.Kick();
        }

        /// <summary>
        /// This starts far in the past, so the first divergence never falls inside the 5-second
        /// window.
        /// </summary>
        float lastDivergeAt = -100f;

        /// <summary>
        /// Sends the player's settings as a `prefs` event when they have changed, or when the
        /// last position sent is older than PositionSendSeconds.
        /// </summary>
        public static void QueuePrefs(SaveData d)
        {
            if (!Active || d == null) return;
            // Settings go out when they change; the position goes out at most every PositionSendSeconds.
            string light = BuildPrefs(d, false);
            var self = Instance;
            // Only a save with a position can go stale. Without one, only a settings change
            // triggers a send.
            bool stale = d.hasLastPos && Time.realtimeSinceStartup - self.lastPosSent > PositionSendSeconds;
            // The comparison uses the text without position, so movement alone waits for the
            // PositionSendSeconds window.
            if (light == self.lastPrefs && !stale) return;
            self.lastPrefs = light;
            if (d.hasLastPos) self.lastPosSent = Time.realtimeSinceStartup;
            // The sent event includes the position whenever hasLastPos is set, even when only
            // settings changed.
            Emit(BuildPrefs(d, true));
        }

        const float PositionSendSeconds = 30f;
        string lastPrefs;
        float lastPosSent;
        int localVersion;

        // Invariant culture, so the decimal separator is always a dot.
        static string F(float v) { return v.ToString("0.##", CultureInfo.InvariantCulture); }

        /// <summary>
        /// The light part of a `prefs` event. Position is separate because it is re-read for
        /// every event (QueuePrefs) but only wanted periodically.
        /// </summary>
        static string BuildPrefs(SaveData d, bool withPosition)
        {
            var sb = new StringBuilder("{\"t\":\"prefs\"");
            sb.Append(",\"quickItems\":").Append(StringArray(d.quickItems));
            sb.Append(",\"tutorialDone\":").Append(d.tutorialDone ? "true" : "false");
            sb.Append(",\"prologueDone\":").Append(d.prologueDone ? "true" : "false");
            sb.Append(",\"equippedItems\":").Append(StringArray(d.equippedItems));
            sb.Append(",\"lockedItems\":").Append(StringArray(d.lockedItems));
            sb.Append(",\"equippedCostume\":").Append(Quote(d.equippedCostume));
            sb.Append(",\"lastScene\":").Append(Quote(d.lastScene));
            sb.Append(",\"hasLastPos\":").Append(d.hasLastPos ? "true" : "false");
            if (withPosition && d.hasLastPos)
            {
                sb.Append(",\"lastX\":").Append(F(d.lastX)).Append(",\"lastY\":").Append(F(d.lastY));
                sb.Append(",\"lastZ\":").Append(F(d.lastZ)).Append(",\"lastYaw\":").Append(F(d.lastYaw));
            }
            return sb.Append('}').ToString();
        }

        static string StringArray(List<string> list)
        {
            if (list == null) return "[]";
            return "[" + string.Join(",", list.Select(Quote).ToArray()) + "]";
        }

        static string Quote(string s)
        {
            // Null becomes "", so the server cannot tell null from an empty string.
            if (s == null) return "\"\"";
            // The event strings are ours and none carry newlines, so this is enough.
            return "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }

        // --- sending ---------------------------------------------------------------

        /// <summary>The most events sent in one request.</summary>
        const int MaxEventsPerBatch = 40;

        bool flushing;
        Coroutine flushRoutine;

        void Kick()
        {
            // Only one Flush runs at a time. Items added meanwhile are picked up by its loop.
            if (!flushing) flushRoutine = StartCoroutine(Flush());
        }

        IEnumerator Flush()
        {
            flushing = true;
            // Let events raised in the same frame join the first batch.
            yield return null;
            int failures = 0;
            string action = null, payload = null;
            int take = 0;
            // While retrying, the action, payload and take from the failed attempt are reused, and
            // sorting is skipped. The resend is then identical, and the first take items are still
            // the ones sent.
            bool retrying = false;
            while (queue.Count > 0)
            {
                // Kills go ahead of the other plain events waiting at the front of the queue,
                // so the drops that follow a kill are sent after it.
                if (!retrying) SortLeadingEvents();

                if (!retrying) take = BuildBatch(out action, out payload);
                // lastBatch only advances on an accepted reply, so a retry repeats the same
                // number.
                long batch = lastBatch + 1;
                int versionAtSend = localVersion;

                var task = ServerApi.CallAsync(action, payload, batch);
                float start = Time.realtimeSinceStartup;
                while (!task.IsCompleted && Time.realtimeSinceStartup - start < CallTimeoutSeconds) yield return null;

                // No answer. Keep the events and send them again with the same batch number;
                // if the server did apply them, the number gives the same result.
                if (!task.IsCompleted || task.IsFaulted || task.Result == null || !task.Result.Ok || task.Result.Response == null)
                {
                    failures++;
                    retrying = true;
                    SetLost(true);
                    // Back off rather than hammering a server that is asleep or restarting.
                    yield return new WaitForSecondsRealtime(Mathf.Min(failures, 8));
                    continue;
                }

                SetLost(false);
                failures = 0;
                retrying = false;

                var resp = task.Result.Response;
                // The batch is settled whether or not the server liked what was in it, so it
                // does not come back around.
                for (int i = 0; i < take; i++)
                {
                    var settled = queue[0];
                    queue.RemoveAt(0);
                    // A capture counts only if the batch was accepted and the server reports it
                    // caught.
                    if (settled.capture != null) settled.capture.TrySetResult(resp.ok && resp.captured);
                    // A claim is applied unless a rejection of its type is listed. If rejectType
                    // is unset, quest_claim is assumed.
                    if (settled.applied != null) settled.applied(resp.ok && !WasRejected(resp, settled.rejectType ?? "quest_claim"));
                    // An accepted pull with no results is reported as null, the same as a refusal.
                    if (settled.gacha != null) settled.gacha(resp.ok && resp.gacha != null
                        && resp.gacha.results != null && resp.gacha.results.Length > 0 ? resp.gacha : null);
                }

                if (!resp.ok)
                {
                    Debug.LogWarning("[Belvavio] Server refused a batch: " + resp.error);
                    // A refused batch neither advances lastBatch nor reconciles, so the next batch
                    // reuses the same number.
                    continue;
                }
                lastBatch = resp.lastBatch;

                if (resp.rejected != null)
                    foreach (var r in resp.rejected)
                        Debug.LogWarning("[Belvavio] Server rejected '" + r.t + "': " + r.why);

                // Full comparison runs only when the queue is empty and nothing was added during
                // the call. Otherwise events still pending would read as a divergence.
                Reconcile(resp, queue.Count == 0 && versionAtSend == localVersion);
            }
            flushing = false;
        }

        static bool WasRejected(ServerResponse resp, string type)
        {
            if (resp.rejected == null) return false;
            foreach (var r in resp.rejected) if (r.t == type) return true;
            return false;
        }

        void SortLeadingEvents()
        {
            int leading = 0;
            while (leading < queue.Count && queue[leading].kind == Kind.Event) leading++;
            // With fewer than two leading plain events there is nothing to reorder.
            if (leading < 2) return;

            // Stable order everywhere except that kills come first, so the drops that
            // follow in the same run find the kill already applied.
            var run = queue.GetRange(0, leading).OrderBy(i => i.json.StartsWith("{\"t\":\"kill\"") ? 0 : 1).ToList();
            queue.RemoveRange(0, leading);
            queue.InsertRange(0, run);
        }

        int BuildBatch(out string action, out string payload)
        {
            // Non-event items go out one per request, so each answer belongs to exactly one
            // caller.
            var first = queue[0];
            if (first.kind == Kind.NewCharacter)
            {
                action = "newCharacter"; payload = first.json;
                return 1;
            }
            if (first.kind == Kind.Capture)
            {
                action = "capture"; payload = first.json;
                return 1;
            }
            if (first.kind == Kind.Gacha)
            {
                action = "gacha"; payload = first.json;
                return 1;
            }
            // A claim is sent alone, so its answer belongs to it and nothing else.
            if (first.kind == Kind.Claim)
            {
                action = "events"; payload = "{\"events\":[" + first.json + "]}";
                return 1;
            }

            var sb = new StringBuilder("{\"events\":[");
            int count = 0;
            // Batching stops at the first non-event item or at MaxEventsPerBatch, so queue order
            // holds across requests.
            while (count < queue.Count && count < MaxEventsPerBatch && queue[count].kind == Kind.Event)
            {
                if (count > 0) sb.Append(',');
                sb.Append(queue[count].json);
                count++;
            }
            action = "events";
            payload = sb.Append("]}").ToString();
            return count;
        }

        // --- reconciling -----------------------------------------------------------

        static void Reconcile(ServerResponse resp, bool settled)
        {
            var session = SaveSession.Instance;
            // Nothing is reconciled without a loaded session or a server state.
            if (session == null || session.Data == null || !resp.exists || resp.state == null) return;

            var local = session.Data;

            // Hatch times are client-clock-sensitive, so the server's are taken.
            foreach (var serverEgg in resp.state.eggs)
            {
                // Eggs are matched by memberId, and the first local match takes the server times.
                // Eggs known only to the server are not added here.
                var mine = local.eggs.Find(e => e.memberId == serverEgg.memberId);
                if (mine != null)
                {
                    mine.hatchUtcTicks = serverEgg.hatchUtcTicks;
                    mine.durationTicks = serverEgg.durationTicks;
                }
            }
            // The quest and career services get the server state after every accepted batch, even
            // when the summary check below is skipped.
            Belvavio.Gameplay.Quests.QuestService.OnServerState(resp.state, local);
            Belvavio.Gameplay.Careers.CareerService.OnServerState(resp.state, local);
            // Only compare once nothing more is waiting to be sent.
            if (!settled) return;

            string localSummary = Summary(local);
            if (localSummary == resp.summary) return;
            Diverged(resp, localSummary);
        }

        static void Diverged(ServerResponse resp, string local)
        {
            // Logged either way: if this fires on a healthy stretch, that is the bug to look at.
            Debug.LogWarning("[Belvavio] The game and the server disagree. Using the server.\n" +
                            " local : " + local + "\n server: " + resp.summary);

            // Replacing the save and reloading the scene is done at most once per window.
            if (Time.realtimeSinceStartup - Instance.lastDivergeAt < 5f || Reloading) return;
            Instance.lastDivergeAt = Time.realtimeSinceStartup;
            Reloading = true;

            // Keep the player where they are; everything else is the server's copy.
            var incoming = resp.state;
            incoming.Upgrade();
            var current = SaveSession.Instance != null ? SaveSession.Instance.Data : null;
            if (current != null)
            {
                incoming.lastScene = current.lastScene;
                incoming.hasLastPos = current.hasLastPos;
                incoming.lastX = current.lastX;
                incoming.lastY = current.lastY;
                incoming.lastZ = current.lastZ;
                incoming.lastYaw = current.lastYaw;
            }
            SaveStore.Save(incoming);
            GameMessages.Post(Loc.T(
                "ข้อมูลไม่ตรงกับเซิร์ฟเวอร์ กำลังโหลดข้อมูลที่ถูกต้อง...",
                "Data doesn't match the server. Loading the correct data..."));
            Instance.StartCoroutine(Instance.ReloadScene());
        }

        IEnumerator ReloadScene()
        {
            // Long enough for the screen to show the warning above.
            yield return new WaitForSecondsRealtime(0.8f);
            var scene = SceneManager.GetActiveScene();
            // Scenes in the build list reload by index, others through SceneLoader when it knows
            // the name. Anything else falls back to index 0.
            if (scene.buildIndex >= 0) SceneManager.LoadScene(scene.buildIndex);
            else if (World.SceneLoader.Known(scene.name)) World.SceneLoader.LoadAsync(scene.name).allowSceneActivation = true;
            else SceneManager.LoadScene(0);
        }

        /// <summary>
        /// Canonical form of the progress the server keeps. Deliberately covers only those
        /// fields, so a difference here means one side actually dropped an event rather than
        /// the two having been saved at different times.
        /// </summary>
        public static string Summary(SaveData d)
        {
            var sb = new StringBuilder();
            // The field order and separators must match the server's summary string exactly. Any
            // change here reads as a divergence on every batch.
            sb.Append(d.purse.gold).Append('|').Append(d.purse.gems).Append('|')
              .Append(d.tamer.level).Append('|').Append(d.tamer.exp).Append('|');

            // Zero-count stacks are the same inventory state, so they are left out.
            var items = d.items
                .Where(i => i.count > 0)
                .OrderBy(i => i.id, StringComparer.Ordinal)
                .Select(i => i.id + ":" + i.count);
            sb.Append(string.Join(",", items.ToArray())).Append('|');

            var mons = d.monsters
                .Where(m => d.ownedMembers.Contains(m.memberId))
                .OrderBy(m => m.memberId, StringComparer.Ordinal)
                .Select(m => m.memberId + "/" + m.level + "/" + m.exp + "/" + m.bondLevel + "/" + m.bondExp + "/" + (int)m.highestUnlocked);
            sb.Append(string.Join(",", mons.ToArray())).Append('|');

            // Both stores, in full, so a difference between hand and nests shows up.
            var sortedOwned = d.ownedMembers.OrderBy(x => x, StringComparer.Ordinal).ToArray();
            sb.Append(string.Join(",", sortedOwned)).Append('|');
            var sortedStored = d.storedMembers.OrderBy(x => x, StringComparer.Ordinal).ToArray();
            sb.Append(string.Join(",", sortedStored)).Append('|');
            var sortedEggs = d.eggs.Select(e => e.memberId).OrderBy(x => x, StringComparer.Ordinal).ToArray();
            sb.Append(string.Join(",", sortedEggs)).Append('|');

            sb.Append(d.nestSlots);
            return sb.ToString();
        }

        float lostSince;
        float lastNoticeAt;
        bool pausedByLoss;
        float savedTimeScale = 1f;
        const float PauseAfterLostSeconds = 10f;

        void SetLost(bool value)
        {
            // lostSince is set only on the switch to lost, so repeated failures do not restart the
            // pause timer.
            if (value && !lost) lostSince = Time.realtimeSinceStartup;
            // Time scale is restored only if this class paused the game. A reconnect before the
            // pause changes nothing.
            if (!value && lost && pausedByLoss)
            {
                Time.timeScale = savedTimeScale;
                pausedByLoss = false;
                GameMessages.Post(Loc.T("เชื่อมต่อเซิร์ฟเวอร์ได้อีกครั้ง", "Reconnected to the server"));
            }
            lost = value;
        }

        void Update()
        {
            if (!lost) return;
            float now = Time.realtimeSinceStartup;
            // Re-surface the notice so a player who dismissed it still knows, without spamming.
            if (now - lastNoticeAt > 6f)
            {
                lastNoticeAt = now;
                GameMessages.Post(Loc.T(
                    "ขาดการเชื่อมต่อเซิร์ฟเวอร์ กำลังลองใหม่...",
                    "Lost connection to the server. Retrying..."));
            }
            // After 10 seconds lost, the game freezes. A time scale already at 0 is saved as 1, so
            // reconnecting never leaves it frozen.
            if (!pausedByLoss && now - lostSince > PauseAfterLostSeconds && Active)
            {
                savedTimeScale = Time.timeScale > 0f ? Time.timeScale : 1f;
                Time.timeScale = 0f;
                pausedByLoss = true;
            }
        }
    }
}
