using UnityEngine;
using UnityEngine.SceneManagement;

namespace Belvavio.Gameplay.Party
{
    /// <summary>
    /// Adds the incubator panel to every loaded scene that has a hatchery but no panel yet.
    /// </summary>
    internal static class IncubatorUiBootstrap
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Init()
        {
            // Removing first keeps one subscription if Init runs again.
            SceneManager.sceneLoaded -= OnLoaded;
            SceneManager.sceneLoaded += OnLoaded;
            // The first scene is already loaded when this runs, so its sceneLoaded event was
            // missed and is handled here.
            OnLoaded(SceneManager.GetActiveScene(), LoadSceneMode.Single);
        }

        private static void OnLoaded(Scene scene, LoadSceneMode mode)
        {
            if (Object.FindAnyObjectByType<HatcheryController>() == null) return;
            if (Object.FindAnyObjectByType<IncubatorUi>() != null) return;
            new GameObject("~IncubatorUi").AddComponent<IncubatorUi>();
        }
    }
}
