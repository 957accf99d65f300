/*
 * Boots with a save written beforehand and checks how SaveSession loads it, upgrades it and writes
 * it again. The first test seeds a version-4 save whose clock stamp is a day ahead and which holds
 * a last position. It then checks that the Tamer is placed there and that the periodic save keeps
 * the moved position. The second test seeds a truncated JSON file and checks that a backup copy
 * sits next to the fresh save after shutdown.
 */
using System;
using System.IO;
using Belvavio.Core.Save;
using Belvavio.Gameplay.Movement;
using Belvavio.Gameplay.Save;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Belvavio.Tests.Boot
{
    public class SaveResumeTests
    {
        [Fact]
        public void SaveIsReadBackUpgradedTheClockNeverRunsBackAndTheTamerIsPutBackAndKeptSaved()
        {
            // The stamp lies a day in the future, so the session's Now is expected to stay at it
            // rather than fall back to the real clock.
            long lastSeen = DateTime.UtcNow.AddDays(1).Ticks; // the device clock was set back a day
            Play.Boot("Belvavio_Boot", null, _ => SaveStore.Save(new SaveData
            {
                saveVersion = 4, nestSlots = 0, prologueDone = true, lastSeenUtcTicks = lastSeen,
                lastScene = "Belvavio_Capital", hasLastPos = true, lastX = 12, lastZ = -5, lastYaw = 90,
            }));
            SceneManager.LoadScene("Belvavio_Capital");
            EngineHost.Step(1);
            var session = new GameObject("SaveSession").AddComponent<SaveSession>();
            var tamer = new GameObject("Tamer").AddComponent<TamerMotor>().transform;
            Assert.True(Play.Until(() => tamer.position.x == 12f, 5f));
            Assert.Equal((-5f, 90f), (tamer.position.z, Mathf.Round(tamer.eulerAngles.y)));
            // Upgrading from version 4 is expected to raise nestSlots from 0 to 2 and leave the
            // clock stamp as it was.
            Assert.Equal((SaveData.CurrentVersion, 2, lastSeen), (session.Data.saveVersion, session.Data.nestSlots, session.Now.Ticks));

            tamer.position = new Vector3(20, 0, 3);
            // 5.5 s of play must include at least one save that records the moved position.
            EngineHost.Run(5.5f);
            var saved = SaveStore.Peek();
            Assert.Equal((20f, 3f, lastSeen), (saved.lastX, saved.lastZ, saved.lastSeenUtcTicks));
            Assert.Empty(Play.Errors);
        }

        [Fact]
        public void ASaveThatCannotBeReadIsBackedUpBeforeTheFreshOneReplacesIt()
        {
            const string broken = "{\"characterCreated\":true,\"tamer\":{\"level\":";
            string dir = Play.Boot("Belvavio_Capital", null, d => File.WriteAllText(Path.Combine(d, "belvavio_save.json"), broken));
            new GameObject("SaveSession").AddComponent<SaveSession>();
            EngineHost.Shutdown(); // the player quits: the session writes its fresh save
            Assert.False(SaveStore.Peek().characterCreated);
            // Assert.Single requires exactly one file matching bak-*, and that file must hold the
            // broken text exactly as written.
            Assert.Equal(broken, File.ReadAllText(Assert.Single(Directory.GetFiles(dir, "belvavio_save.json.bak-*"))));
        }
    }
}
