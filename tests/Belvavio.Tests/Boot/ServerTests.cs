/*
 * Exercises ServerSync, SaveSync, OnlineBoards and WebGL preference flushing against the server
 * the boot scene logs into. Boot loads the boot scene in English on a chosen platform and adds an
 * empty MonoBehaviour to run coroutines on. Login starts ServerSync.Login on that host and waits
 * for Active. Tests set EngineHost.Reachability to NotReachable to hold events in ServerSync's
 * queue, then read its private queue and lastBatch fields through Get to check batching and retry
 * numbering. Each test that cuts the network restores it in finally, so later tests start
 * reachable.
 */
using System.Collections;
using System.IO;
using Belvavio.Core.Save;
using Belvavio.Gameplay.Account;
using Belvavio.Gameplay.Save;
using UnityEngine;
using Xunit;

namespace Belvavio.Tests.Boot
{
    public class ServerTests
    {
        /// <summary>
        /// Coroutines need a live MonoBehaviour. This one has no behaviour of its own.
        /// </summary>
        sealed class Host : MonoBehaviour { }

        static Host Boot(RuntimePlatform platform = RuntimePlatform.LinuxPlayer)
        {
            Play.Boot("Belvavio_Boot", null, _ => { Loc.Set(Language.English); EngineHost.Platform = platform; });
            return new GameObject("Host").AddComponent<Host>();
        }

        static ServerSync Login(Host host)
        {
            host.StartCoroutine(ServerSync.Login(null));
            Assert.True(Play.Until(() => ServerSync.Active));
            // Returns the component itself so tests can read its private fields.
            return Object.FindAnyObjectByType<ServerSync>();
        }

        [Fact]
        public void EventsGoInNumberedBatchesRetriedWithTheSameNumberAndRequestsAreAnswered()
        {
            var sync = Login(Boot());
            // Reads the private batch counter, which stays 0 while nothing has gone through.
            long Batch() => (long)sync.Get("lastBatch");
            int claims = 0;
            object gacha = "";
            EngineHost.Reachability = NetworkReachability.NotReachable;
            try
            {
                // 44 gold events plus the kill give 45 queued events. These fill the first two
                // batches.
                for (int i = 0; i < 44; i++) ServerSync.Gold(1);
                ServerSync.Kill(3, 10, "embit");
                ServerSync.ClaimQuest("q1", ok => claims += ok ? 1 : 0);
                ServerSync.ClaimQuest("q2", ok => claims += ok ? 1 : 0);
                var capture = ServerSync.RequestCapture("wisp", 0.2f, 3);
                ServerSync.RequestGacha("main", 1, r => gacha = r);
                EngineHost.Run(2f);
                Assert.Equal((true, 0L), (ServerSync.ConnectionLost, Batch()));
                Assert.StartsWith("{\"t\":\"kill\"", (string)((IList)sync.Get("queue"))[0].Get("json")); // kills lead
                EngineHost.Reachability = NetworkReachability.ReachableViaLocalAreaNetwork;
                // The gacha callback receiving null marks the refused request, which comes after
                // the events and claims.
                Assert.True(Play.Until(() => gacha == null, 10f));
                // 40 events, then 5, then each claim alone; capture and gacha are refused by the stand-in server
                Assert.Equal((false, 4L, 2, false), (ServerSync.ConnectionLost, Batch(), claims, capture.Result));
                Assert.Contains("[Belvavio] Server refused a batch: the stand-in server makes no rolls or rankings", Play.Log);
            }
            finally { EngineHost.Reachability = NetworkReachability.ReachableViaLocalAreaNetwork; }
        }

        [Fact]
        public void ARetryResendsOnlyItsOwnBatchAndALoginAnswersTheRequestsStillWaiting()
        {
            var host = Boot();
            var sync = Login(host);
            EngineHost.Reachability = NetworkReachability.NotReachable;
            try
            {
                ServerSync.Gold(1);
                EngineHost.Run(0.5f); // the first send fails; the retry waits a second
                ServerSync.Gold(2);
                EngineHost.Reachability = NetworkReachability.ReachableViaLocalAreaNetwork;
                Assert.True(Play.Until(() => ((IList)sync.Get("queue")).Count == 0, 10f));
                Assert.Equal(2L, (long)sync.Get("lastBatch")); // the retried batch, then the event queued behind it

                EngineHost.Reachability = NetworkReachability.NotReachable;
                bool? claimed = null;
                ServerSync.ClaimQuest("q1", ok => claimed = ok);
                var capture = ServerSync.RequestCapture("wisp", 0.2f, 3);
                EngineHost.Run(0.5f);
                EngineHost.Reachability = NetworkReachability.ReachableViaLocalAreaNetwork;
                // A fresh login while the claim and the capture are still pending is expected to
                // settle both as failed instead of leaving them waiting.
                Login(host); // the player switches account while both wait
                Assert.Equal((false, true), (claimed, capture.IsCompleted));
                Assert.False(capture.Result);
            }
            finally { EngineHost.Reachability = NetworkReachability.ReachableViaLocalAreaNetwork; }
        }

        [Fact]
        public void CloudSaveTakesTheFirstSaveUpAndBringsItDownOnAnEmptyDevice()
        {
            var host = Boot();
            // Stores a level-5 Tamer locally, so the first sync has something to upload and the
            // later download can be told apart from a new save.
            SaveStore.Save(new SaveData { tamer = { level = 5 } });
            string status = null;
            host.StartCoroutine(SaveSync.SyncAtLogin(s => status = s));
            Assert.True(Play.Until(() => status == "Online · First save uploaded"));
            // Deleting the local save leaves the device empty, so the second sync should pull the
            // cloud copy down.
            SaveStore.Delete();
            host.StartCoroutine(SaveSync.SyncAtLogin(s => status = s));
            Assert.True(Play.Until(() => status == "Online · Save downloaded from the cloud"));
            Assert.Equal(5, SaveStore.Peek().tamer.level);
        }

        [Fact]
        public void OnWebGLPlayerPrefsAreFlushedToStorage()
        {
            Boot(RuntimePlatform.WebGLPlayer);
            EngineHost.Step(1);
            PlayerPrefs.SetInt("belvavio.fps", 30);
            var file = Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");
            // Right after the write the key is not on disk yet. 8.5 s later it is, so the flush to
            // storage is deferred.
            Assert.DoesNotContain("belvavio.fps", File.ReadAllText(file));
            EngineHost.Run(8.5f);
            Assert.Contains("belvavio.fps", File.ReadAllText(file));
        }

        [Fact]
        public void BoardsAndProfilesAnswerOfflineThenWithTheServersRefusal()
        {
            var host = Boot();
            // Before login the board answers at once with Offline, since Error is read without
            // waiting.
            Assert.Equal("Offline", OnlineBoards.FetchRank(OnlineBoards.BoardTamer, 10).Error);
            Login(host);
            var rank = OnlineBoards.FetchRank(OnlineBoards.BoardTamer, 10);
            var profile = OnlineBoards.FetchProfile("someone");
            Assert.True(Play.Until(() => rank.Done && profile.Done));
            const string refused = "the stand-in server makes no rolls or rankings";
            Assert.Equal((false, refused, false, refused), (rank.Ok, rank.Error, profile.Ok, profile.Error));
        }
    }
}
