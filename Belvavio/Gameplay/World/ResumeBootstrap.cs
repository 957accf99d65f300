using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;
using Belvavio.Core.Save;
using Belvavio.Gameplay.Account;
using Belvavio.Gameplay.Movement;
using Belvavio.Gameplay.Party;
using Belvavio.Gameplay.Save;

namespace Belvavio.Gameplay.World
{
    /// <summary>
    /// Restores where the player was when a game map loads, and keeps that point saved
    /// while they play.
    ///
    /// A load that is not a gate hop puts the tamer back on the last saved spot of that
    /// map, once the prologue is done. A gate hop lands on the gate's own spawn.
    ///
    /// The position is saved every few seconds, but only once the tamer has moved away
    /// from the last saved point.
    /// </summary>
    internal static class ResumeBootstrap
    {
        static readonly string[] GameScenes =
        {
            "Belvavio_SecretForest", "Belvavio_Capital", "Belvavio_Volcano",
        };

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Init()
        {
            // Removing the handler first means a repeated Init cannot subscribe it twice.
            SceneManager.sceneLoaded -= OnLoaded;
            SceneManager.sceneLoaded += OnLoaded;
        }

        static void OnLoaded(Scene scene, LoadSceneMode mode)
        {
            if (System.Array.IndexOf(GameScenes, scene.name) < 0) return;

            // Read at load time, before anything takes the pending arrival.
            bool viaGate = SceneTravel.PendingArrival != null;

            var go = new GameObject("~Resume");
            var runner = go.AddComponent<ResumeRunner>();
            runner.Begin(scene.name, viaGate);
        }
    }

    internal sealed class ResumeRunner : MonoBehaviour
    {
        const float SaveEverySeconds = 5f;

        // Standing still does not count as having been somewhere else.
        const float MinMoveSqr = 1.5f * 1.5f;

        public void Begin(string sceneName, bool viaGate)
        {
            StartCoroutine(Run(sceneName, viaGate));
        }

        System.Collections.IEnumerator Run(string sceneName, bool viaGate)
        {
            // The tamer's Start order is not guaranteed against ours, so wait for the
            // NavMesh before warping. Capped, so a scene without one still gets saving.
            TamerMotor motor = null;
            NavMeshAgent agent = null;
            // Skips three frames, then tries for up to 300 frames before giving up on the NavMesh.
            for (int i = 0; i < 300; i++)
            {
                yield return null;
                if (i < 3) continue;
                motor = FindAnyObjectByType<TamerMotor>();
                if (motor == null) continue;
                agent = motor.GetComponent<NavMeshAgent>();
                // Warp needs the agent on the NavMesh, so the loop waits until it is.
                if (agent != null && agent.isOnNavMesh) break;
            }

            var session = SaveSession.Instance;
            // Without a tamer, agent or save session there is nothing to place or save, so the
            // runner removes itself.
            if (motor == null || agent == null || session == null)
            {
                Destroy(gameObject);
                yield break;
            }

            SaveData d = session.Data;

            // A player who has not started cannot be placed, and a gate hop always
            // lands on the gate's own spawn rather than put away from it.
            if (!viaGate && d.prologueDone && d.hasLastPos && d.lastScene == sceneName)
                Restore(motor, agent, d);

            // Saved every few seconds, but only once the tamer has moved away from the
            // last saved point.
            Vector3 lastSaved = motor.transform.position;
            while (motor != null && session != null)
            {
                // Realtime waiting keeps saving while the game is paused with timeScale at 0.
                yield return new WaitForSecondsRealtime(SaveEverySeconds);
                // Stops if the save session was replaced, so the old loop never writes into the
                // new player's data.
                if (motor == null || SaveSession.Instance != session) break;

                if (!d.prologueDone || SceneTravel.Busy || ServerSync.Reloading) continue;

                Vector3 p = motor.transform.position;
                // The first tick after entering another map always saves, because the saved scene
                // still names the old one.
                bool sameSpot = d.lastScene == sceneName && d.hasLastPos
                    && (p - lastSaved).sqrMagnitude < MinMoveSqr;
                if (sameSpot) continue;

                d.lastScene = sceneName;
                d.hasLastPos = true;
                d.lastX = p.x; d.lastY = p.y; d.lastZ = p.z;
                d.lastYaw = motor.transform.eulerAngles.y;
                lastSaved = p;
                session.Persist();
            }

            Destroy(gameObject);
        }

        static void Restore(TamerMotor motor, NavMeshAgent agent, SaveData d)
        {
            Vector3 want = new Vector3(d.lastX, d.lastY, d.lastZ);
            // Snaps to the NavMesh within 6 m. If there is no point there, the tamer stays on the
            // scene spawn.
            if (!NavMesh.SamplePosition(want, out var hit, 6f, NavMesh.AllAreas)) return;

            // Companions follow the tamer, so they come with it rather than being saved
            // and placed separately.
            Vector3 before = motor.transform.position;
            agent.ResetPath();
            // Warp moves the agent without pathing. Setting the transform directly would be pulled
            // back by the agent.
            agent.Warp(hit.position);
            motor.transform.rotation = Quaternion.Euler(0f, d.lastYaw, 0f);

            var field = FindAnyObjectByType<PartyFieldController>();
            if (field != null && field.ActiveBody != null)
            {
                var f = field.ActiveBody.GetComponent<CompanionFollower>();
                if (f != null) f.AppearBesideLeader();
            }

            var cam = FindAnyObjectByType<Unity.Cinemachine.CinemachineCamera>();
            // Passing the offset lets the camera jump with the tamer instead of sweeping across
            // the map.
            if (cam != null) cam.OnTargetObjectWarped(motor.transform, hit.position - before);
        }
    }
}
