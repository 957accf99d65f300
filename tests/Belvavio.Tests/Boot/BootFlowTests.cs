/*
 * Checks which scene the boot scene hands over to, with no save and with saves whose prologue flag
 * and last scene differ. BootInto boots Belvavio_Boot with a BootFlow on a new object and passes
 * the prepare step on to Play.Boot. It then waits up to ten seconds for the active scene to
 * change, fails on any logged error and returns the new scene's name.
 */
using Belvavio.Core.Save;
using Belvavio.Gameplay.Save;
using Belvavio.UI.Boot;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Belvavio.Tests.Boot
{
    public class BootFlowTests
    {
        static string BootInto(System.Action<string> prepare)
        {
            Play.Boot("Belvavio_Boot", () => new GameObject("BootFlow").AddComponent<BootFlow>(), prepare);
            Assert.True(Play.Until(() => SceneManager.GetActiveScene().name != "Belvavio_Boot", 10f));
            Assert.Empty(Play.Errors);
            return SceneManager.GetActiveScene().name;
        }

        static void SaveWith(bool prologueDone, string lastScene)
        {
            SaveStore.Save(new SaveData { prologueDone = prologueDone, lastScene = lastScene });
        }

        [Fact]
        public void StartSceneIsTheForestThenTheSavedSceneOnceThePrologueIsDone()
        {
            // A save decides the start only when its prologue is done and its last scene is one
            // the boot enters. A false flag or a last scene such as Belvavio_Nowhere both fall
            // back to the forest, as does having no save.
            Assert.Equal("Belvavio_SecretForest", BootInto(null));
            Assert.Equal("Belvavio_Capital", BootInto(dir => SaveWith(true, "Belvavio_Capital")));
            Assert.Equal("Belvavio_SecretForest", BootInto(dir => SaveWith(false, "Belvavio_Capital")));
            Assert.Equal("Belvavio_SecretForest", BootInto(dir => SaveWith(true, "Belvavio_Nowhere")));
        }
    }
}
