using UnityEngine;
using UnityEngine.SceneManagement;

namespace Belvavio.Gameplay.World
{
    /// <summary>Runs after a scene change so the arrival point can be placed and a
    /// notice can be raised once the scene exists; no boot step double-hooks the scene.</summary>
    internal static class SceneArrivalBootstrap
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Init()
        {
            // Removing the handler first means a repeated Init cannot subscribe it twice.
            SceneManager.sceneLoaded -= OnLoaded;
            SceneManager.sceneLoaded += OnLoaded;
        }

        static void OnLoaded(Scene scene, LoadSceneMode mode)
        {
            // Loads that are not gate hops, such as a resume, do nothing here.
            if (SceneTravel.PendingArrival == null) return;

            var go = new GameObject("~SceneArrival");
            var runner = go.AddComponent<SceneArrivalRunner>();
            runner.Begin(SceneTravel.PendingArrival);
        }
    }
}
