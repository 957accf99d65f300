/*
 * Plays one capture success and one capture failure against a wild Mossling in the test Field. The
 * outcome is steered by seeding Unity's random source. NextRoll looks for a seed whose first
 * Random.value lands on the wanted side of the chance, then reseeds so the next draw repeats that
 * value.
 */
using Belvavio.Core.Party;
using UnityEngine;
using Xunit;

namespace Belvavio.Tests.Combat
{
    public class CaptureTests
    {
        // Seeds the random source so that the capture's roll comes out as asked.
        static void NextRoll(bool success, float chance)
        {
            // The chance must lie strictly between 0 and 1 for both outcomes to be reachable. The
            // loop stops at the first seed that gives the wanted one.
            for (int seed = 0; ; seed++)
            {
                Random.InitState(seed);
                // Reseeding rewinds to that seed, so the next Random.value equals the draw just
                // tested.
                if ((Random.value < chance) == success) { Random.InitState(seed); return; }
            }
        }

        [Fact]
        public void CaptureButtonRollsLocallyLaysACapturedEggOnSuccessAndLeavesTheMonsterOnFailure()
        {
            using var f = new Field(wildAt: 3f);
            f.Click("Auto");
            f.Click("Auto");
            var wild = f.Wild;
            // Drops the wild to 1 HP before working out the chance the roll is seeded against.
            wild.ApplyDamage(null, wild.Hp - 1);
            NextRoll(true, CaptureRules.Chance(wild.Hp01, wild.Level, f.TamerBody.Level));
            f.Click("Capture");
            EngineHost.Step();
            Assert.Equal("Capturing", f.Text("CaptureName"));
            Assert.True(Play.Until(() => !f.Tamer.IsCapturing, 10f));
            Assert.Contains("Bonded with Mossling!", f.Messages);
            Assert.Contains(f.Save.eggs, e => e.memberId == "mossling" && e.captured);
            Assert.True(wild.IsDead);

            Assert.True(Play.Until(() => f.Wild != null, 20f));
            wild = f.Wild;
            // The new wild is at full health, so its HP fraction is 1.
            NextRoll(false, CaptureRules.Chance(1f, wild.Level, f.TamerBody.Level));
            f.Click("Capture");
            Assert.True(Play.Until(() => !f.Tamer.IsCapturing, 10f));
            EngineHost.Step();
            Assert.Contains("Mossling broke through the barrier! Weaken it more and try again", f.Messages);
            Assert.False(wild.IsDead);
            Assert.True(wild.gameObject.activeInHierarchy);
            Assert.Equal("Wild Mossling", f.Text("TargetName"));
            // Still a single egg, because the failed capture laid none.
            Assert.Single(f.Save.eggs);
            Assert.True(Play.Errors.Count == 0, string.Join("\n", Play.Errors));
        }
    }
}
