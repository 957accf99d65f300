using System.IO;
using Belvavio.Core.Save;
using Belvavio.Gameplay.Save;
using Belvavio.UI.Menus;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Belvavio.Tests.Story
{
    public class TutorialTests
    {
        /// <summary>
        /// True only while the guide exists and its text holds the given counter.
        /// </summary>
        static bool Card(string counter) =>
            GameObject.Find("TutorialGuide") != null && Play.Screen("TutorialGuide").Contains(counter);

        /// <summary>
        /// Replaced by every Boot call.
        /// </summary>
        static SaveSession session;
        static string Boot(System.Action<string> prepare) => Play.Boot("Belvavio_SecretForest", () =>
        {
            session = new GameObject("SaveSession").AddComponent<SaveSession>();
            new GameObject("HUD_Canvas", typeof(RectTransform)).AddComponent<Canvas>();
        }, prepare);

        [Fact]
        public void TourStartsAfterThePrologueRunsOnceAndReplaysFromTheUserManual()
        {
            var dir = Boot(d => SaveStore.Save(new SaveData { characterCreated = true }));

            // The tour must not start while the prologue is unfinished.
            Assert.False(Play.Until(() => Card("1 / 14"), 4f));
            session.Data.prologueDone = true;
            Assert.True(Play.Until(() => Card("ยินดีต้อนรับสู่ Belvavio!"), 4f));
            // Each Next moves one card on. Next on card 14 closes the guide and marks the tour
            // done.
            for (int step = 1; step <= 14; step++)
            {
                Assert.True(Card(step + " / 14"));
                GameObject.Find("Next").GetComponent<Button>().onClick.Invoke();
                EngineHost.Step(2);
            }
            Assert.Null(GameObject.Find("TutorialGuide"));
            Assert.True(SaveStore.Peek().tutorialDone);

            // The saved tutorialDone keeps the tour from starting again on the next boot.
            Boot(d => File.Copy(Path.Combine(dir, "belvavio_save.json"), Path.Combine(d, "belvavio_save.json")));
            Assert.False(Play.Until(() => Card("1 / 14"), 4f));

            GameMenuPanel.Toggle();
            Play.Click("เปิด", "คู่มือผู้เล่น");
            // Opening the manual closes the game menu and starts the tour again from card 1.
            Assert.False(GameMenuPanel.IsOpen);
            Assert.True(Play.Until(() => Card("1 / 14"), 4f));
            Assert.Empty(Play.Errors);
        }
    }
}
