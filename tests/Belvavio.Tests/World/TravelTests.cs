/*
 * Checks scene travel through WarpGate and SceneTravel. A gate next to the Tamer starts a trip,
 * and the test waits for the new scene. The helpers then add that scene's Tamer and ArrivalPoint,
 * wait until SceneTravel is idle, and compare positions and the saved last scene. The second test
 * covers a trip with no loading prefab and no arriving Tamer, where the fade must still clear.
 */
using Belvavio.Core.Save;
using Belvavio.Gameplay.Movement;
using Belvavio.Gameplay.Save;
using Belvavio.Gameplay.World;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace Belvavio.Tests.World
{
    public class TravelTests
    {
        static string Scene => SceneManager.GetActiveScene().name;

        /// <summary>
        /// Places an enabled WarpGate one unit to the right of the given point; callers pass the
        /// Tamer's position. The destination title is optional.
        /// </summary>
        static void Gate(string target, string arrival, Vector3 at, string title = null)
        {
            var gate = new GameObject("Gate").AddComponent<WarpGate>();
            gate.transform.position = at + Vector3.right;
            gate.Set("warpEnabled", true).Set("targetScene", target).Set("arrivalId", arrival).Set("destinationTitle", title);
        }

        // What a map scene holds for an arrival: its Tamer and the named point.
        static (Transform tamer, Transform point) Arrive(string id, Vector3 at)
        {
            var tamer = new GameObject("Tamer", typeof(NavMeshAgent)).AddComponent<TamerMotor>().transform;
            var point = new GameObject("Arrival").AddComponent<ArrivalPoint>();
            point.id = id;
            point.transform.position = at;
            // The Tamer's position is compared only after SceneTravel reports it is no longer
            // busy, within a 10 s limit.
            Assert.True(Play.Until(() => !SceneTravel.Busy, 10f));
            return (tamer, point.transform);
        }

        // The TravelLoading prefab as Resources hands it out: the screen with its canvas group and status text.
        static void LoadingPrefab()
        {
            var prefab = Resources.Load<GameObject>(TravelLoadingScreen.PrefabName);
            var status = new GameObject("Status", typeof(Text));
            status.transform.SetParent(prefab.transform, false);
            prefab.AddComponent<TravelLoadingScreen>().Set("group", prefab.AddComponent<CanvasGroup>()).Set("status", status.GetComponent<Text>());
        }

        [Fact]
        public void WarpGatesTravelToTheRemoteForestAndBackToTheLocalCapital()
        {
            Play.Boot("Belvavio_Capital", () =>
            {
                new GameObject("Save").AddComponent<SaveSession>();
                new GameObject("Tamer", typeof(NavMeshAgent)).AddComponent<TamerMotor>();
                Gate("Belvavio_SecretForest", "fromCity", Vector3.zero, "ป่าแห่งความลับ");
                LoadingPrefab();
            });
            // The gate sits beside the Tamer, so travel starts within a second of boot. A second
            // Go is refused while it runs.
            Assert.True(Play.Until(() => SceneTravel.Busy, 1f));
            Assert.False(SceneTravel.Go("Belvavio_Volcano", "x"));
            EngineHost.Run(1f);
            // The status text must carry the gate's destination title after the fixed phrase.
            Assert.Equal("กำลังเดินทางสู่ ป่าแห่งความลับ...", Object.FindAnyObjectByType<TravelLoadingScreen>().GetComponentInChildren<Text>().text);
            Assert.True(Play.Until(() => Scene == "Belvavio_SecretForest", 10f));
            var (tamer, point) = Arrive("fromCity", new Vector3(40f, 0f, -12f));
            Assert.Equal(point.position, tamer.position);
            Assert.Equal("Belvavio_SecretForest", SaveStore.Load().lastScene);

            // A fresh SaveSession is added in the forest, so the return trip's save can be checked
            // as well.
            new GameObject("Save").AddComponent<SaveSession>();
            Gate("Belvavio_Capital", "fromForest", tamer.position);
            Assert.True(Play.Until(() => Scene == "Belvavio_Capital", 10f));
            (tamer, point) = Arrive("fromForest", new Vector3(-5f, 0f, 8f));
            Assert.Equal(point.position, tamer.position);
            Assert.Equal("Belvavio_Capital", SaveStore.Load().lastScene);
            Assert.Empty(Play.Errors);
        }

        [Fact]
        public void WithoutTheLoadingPrefabTravelFadesAndLiftsTheFadeWhenNoTamerArrives()
        {
            Play.Boot("Belvavio_Capital", () =>
            {
                new GameObject("Tamer", typeof(NavMeshAgent)).AddComponent<TamerMotor>();
                Gate("Belvavio_Volcano", "fromCity", Vector3.zero);
            });
            Assert.True(Play.Until(() => Scene == "Belvavio_Volcano", 10f));
            // The volcano scene gets no Tamer or ArrivalPoint. Travel must still end and bring the
            // ~SceneTravel fade overlay back to zero alpha.
            Assert.True(Play.Until(() => !SceneTravel.Busy, 10f));
            EngineHost.Run(1f);
            Assert.Equal(0f, GameObject.Find("~SceneTravel").GetComponent<CanvasGroup>().alpha);
            Assert.Empty(Play.Errors);
        }
    }
}
