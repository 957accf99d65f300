using System.IO;
using Belvavio.Core.Save;
using Belvavio.Gameplay.Audio;
using Belvavio.Gameplay.Party;
using Belvavio.Gameplay.Save;
using Belvavio.UI.Boot;
using Belvavio.UI.Menus;
using UnityEngine;
using Xunit;

namespace Belvavio.Tests.Story
{
    public class GameMenuTests
    {
        [Fact]
        public void MenuSetsFrameRateVolumesLanguageMonsterBoxAndQuickItems()
        {
            var dir = Play.Boot("Belvavio_SecretForest", () =>
            {
                new GameObject("SaveSession").AddComponent<SaveSession>();
                var party = new GameObject("Party");
                party.SetActive(false);
                party.AddComponent<PartyFieldController>().Set("members", new[]
                {
                    new PartyFieldController.FieldMember { id = "embit", displayName = "Embit", body = new GameObject("Embit") },
                    new PartyFieldController.FieldMember { id = "leafy", displayName = "Leafy", body = new GameObject("Leafy") },
                });
                party.SetActive(true);
            }, d => SaveStore.Save(new SaveData { characterCreated = true, prologueDone = true, tutorialDone = true, ownedMembers = { "leafy" } }));
            EngineHost.Step(1);
            GameMenuPanel.Toggle();

            Play.Click("เก็บเข้าตู้", "Leafy");
            Assert.Contains("Leafy  (ในตู้)", Play.Screen("~GameMenuPanel"));
            Play.Click("เก็บเข้าตู้", "Embit");
            Assert.Contains("ทีมต้องมีอย่างน้อย 1 ตัว", Play.Screen("~GameMenuPanel"));
            Assert.Equal(new[] { "leafy" }, SaveStore.Peek().storedMembers);
            Play.Click("เข้าทีม", "Leafy");
            Assert.Empty(SaveStore.Peek().storedMembers);

            Play.Click("เปลี่ยน", "5   ว่าง");
            Assert.Contains("5   โทนิกสายใย", Play.Screen("~GameMenuPanel"));
            Assert.Equal("bond_tonic", SaveStore.Peek().quickItems[4]);

            Play.Click("−", "เพลง 80%");
            Play.Click("−", "เอฟเฟกต์ 100%");
            Assert.Contains("เพลง 70%", Play.Screen("~GameMenuPanel"));
            Assert.Contains("เอฟเฟกต์ 90%", Play.Screen("~GameMenuPanel"));
            Assert.Equal(0.7f, GameAudio.MusicVolume, 3);
            Play.Click("30");
            Assert.Equal(30, Application.targetFrameRate);

            try
            {
                Play.Click("English");
                Assert.StartsWith("Menu\nX", Play.Screen("~GameMenuPanel"));
                Assert.Contains("Monster Box", Play.Screen("~GameMenuPanel"));
            }
            finally { Loc.Set(Language.Thai); }
            Assert.Empty(Play.Errors);

            // The next start reads the frame rate and the volumes.
            Play.Boot("Belvavio_Boot", () => new GameObject("BootFlow").AddComponent<BootFlow>(),
                d => File.Copy(Path.Combine(dir, "PlayerPrefs.json"), Path.Combine(d, "PlayerPrefs.json")));
            EngineHost.Step(1);
            Assert.Equal(30, Application.targetFrameRate);
            Assert.Equal(0.9f, GameAudio.SfxVolume, 3);
        }
    }
}
