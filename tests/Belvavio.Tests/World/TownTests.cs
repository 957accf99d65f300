/*
 * Checks town scenery components in scripted sessions: wandering and guarding NPCs with
 * camera-distance name tags, and VFX pooling with and without the VFX library file. It also checks
 * that the hitch logger runs only in debug builds. Setup goes through Play.Boot callbacks. Results
 * are read back through GameObject.Find, child transforms, log lines and files in the returned
 * data directory.
 */
using System.IO;
using Belvavio.Gameplay.Diagnostics;
using Belvavio.Gameplay.Vfx;
using Belvavio.Gameplay.World;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace Belvavio.Tests.World
{
    public class TownTests
    {
        /// <summary>
        /// Builds a TownNpc on an inactive NavMeshAgent object. The alternating name/value pairs in
        /// fields are then written before the NPC's Awake and OnEnable run.
        /// </summary>
        static GameObject Npc(string name, Vector3 at, params object[] fields)
        {
            var go = new GameObject(name, typeof(NavMeshAgent));
            go.SetActive(false);
            go.transform.position = at;
            var npc = go.AddComponent<TownNpc>();
            for (int i = 0; i < fields.Length; i += 2) npc.Set((string)fields[i], fields[i + 1]);
            go.SetActive(true);
            return go;
        }

        [Fact]
        public void TownsfolkWanderOrStandGuardUnderNameTagsThatHideFarFromTheCamera()
        {
            GameObject smith = null, guard = null;
            Camera cam = null;
            Play.Boot("Belvavio_Capital", () =>
            {
                smith = Npc("Smith", new Vector3(10f, 0f, 10f), "wanderRadius", 6f, "idleSeconds", new Vector2(0.2f, 0.5f));
                smith.AddComponent<WorldNameTag>().Set("title", "ช่างตีเหล็ก").Set("subtitle", "ร้านอาวุธ");
                guard = Npc("Guard", new Vector3(-4f, 0f, 0f), "faceYaw", 90f);
                cam = new GameObject("Main Camera").AddComponent<Camera>();
                cam.transform.position = new Vector3(10f, 5f, 0f);
            });
            EngineHost.Run(4f);
            // After four seconds, the smith must have moved at least 0.1 m but no more than its 6
            // m wander radius on the ground plane. The guard, given only faceYaw, must keep its
            // spawn point and face 90°.
            var moved = smith.transform.position - new Vector3(10f, 0f, 10f);
            moved.y = 0f;
            Assert.InRange(moved.magnitude, 0.1f, 6f);
            Assert.Equal((new Vector3(-4f, 0f, 0f), 90f), (guard.transform.position, Mathf.Round(guard.transform.eulerAngles.y)));
            var tag = smith.transform.Find("NameTag").gameObject;
            // The tag's Text components are expected in the order title, then subtitle.
            Assert.Equal(new[] { "ช่างตีเหล็ก", "ร้านอาวุธ" }, System.Array.ConvertAll(tag.GetComponentsInChildren<Text>(), t => t.text));
            Assert.True(tag.activeSelf);
            // Moving the camera 190 m farther out along x must hide the tag within one step.
            cam.transform.position = new Vector3(200f, 5f, 0f);
            EngineHost.Step();
            Assert.False(tag.activeSelf);
            Assert.Empty(Play.Errors);
        }

        [Fact]
        public void TheVfxHubSetsUpWithItsLibraryAndStaysOffWithoutIt()
        {
            GameObject fire = null;
            Play.Boot("Belvavio_SecretForest", () => fire = new GameObject("Campfire", typeof(CampfireFx)));
            EngineHost.Step(5);
            Assert.True(SkillVfx.Play(null, "Ember Spit", Vector3.zero, Vector3.forward * 4f, 1.5f, false));
            VfxHub.CaptureThrow(Vector3.zero);
            // The Ember Spit throw and the capture throw must together leave at least two objects
            // in the hub's pool.
            Assert.True(GameObject.Find("BelvavioVfx").transform.Find("Pool").childCount >= 2);
            Assert.True(fire.transform.Find("Fx/flames") && fire.transform.Find("Fx/Logs/Coals") && fire.transform.Find("~FireLight"));
            // A thrown Gust lands and goes back to the pool; the next throw takes it out again with its slash shown.
            Assert.True(SkillVfx.Play(null, "Gust", Vector3.zero, Vector3.forward * 4f, 1.5f, false));
            EngineHost.Run(1.5f);
            var head = GameObject.Find("BelvavioVfx").transform.Find("Pool/Head:gust");
            // After 1.5 s of running, the Gust head sits inactive in the pool. The next Play must
            // reactivate that same Transform along with its slash child.
            Assert.False(head.gameObject.activeSelf);
            Assert.True(SkillVfx.Play(null, "Gust", Vector3.zero, Vector3.forward * 4f, 1.5f, false));
            EngineHost.Step();
            Assert.True(head.gameObject.activeSelf && head.Find("slash").gameObject.activeSelf);
            Assert.Empty(Play.Errors);

            string lib = Path.Combine(System.AppContext.BaseDirectory, "Resources", "VfxLibrary.json");
            // The library is renamed aside for the second boot and renamed back in finally. A
            // failing assertion still leaves it in place for other tests.
            File.Move(lib, lib + ".off");
            try
            {
                Play.Boot("Belvavio_SecretForest", () => fire = new GameObject("Campfire", typeof(CampfireFx)));
                EngineHost.Step(5);
                Assert.Null(GameObject.Find("BelvavioVfx"));
                Assert.False(SkillVfx.Play(null, "Ember Spit", Vector3.zero, Vector3.forward * 4f, 1.5f, false));
                // Without the library, the campfire builds no children and logs its
                // missing-library message exactly once.
                Assert.Equal((0, 1), (fire.transform.childCount, Play.Log.FindAll(l => l == "CampfireFx: VfxLibrary missing").Count));
                Assert.Empty(Play.Errors);
            }
            finally { File.Move(lib + ".off", lib); }
        }

        [Fact]
        public void HitchLoggerWritesSceneNotesOnlyInADebugBuild()
        {
            Play.Boot("Belvavio_Capital");
            // A regular boot creates no ~HitchLogger. The second boot sets the debug flag and
            // returns the data directory the log is written to.
            Assert.Null(GameObject.Find("~HitchLogger"));
            string dir = Play.Boot("Belvavio_Capital", null, _ => EngineHost.IsDebugBuild = true);
            SceneManager.LoadScene("Belvavio_SecretForest");
            EngineHost.Run(3.5f);
            var log = File.ReadAllText(Path.Combine(dir, "hitch_log.txt"));
            Assert.StartsWith("Belvavio hitch log  v" + Application.version, log);
            Assert.Contains("s  scene loaded: Belvavio_SecretForest", log);
            Assert.Empty(Play.Errors);
        }
    }
}
