/*
 * Runs the startup sequence as one coroutine. It sets the frame rate and sleep timeout, hides the
 * later screens, starts the title music and asks SceneLoader to prefetch the scene it expects to
 * open. It then waits on each assigned screen in order (intro, patch, login, character), passing
 * the one PatchConfig to both patch and login and skipping any screen left unassigned. Last, it
 * resolves the start scene again from the save as it stands after those screens, and loads it
 * through the loading view or directly when there is none.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;
using Belvavio.Gameplay.Appearance;
using Belvavio.Gameplay.Audio;
using Belvavio.Gameplay.Boot;
using Belvavio.Gameplay.Save;
using Belvavio.Gameplay.World;

namespace Belvavio.UI.Boot
{
    public class BootFlow : MonoBehaviour
    {
        [SerializeField] private string gameScene = "Belvavio_SecretForest";
        [SerializeField] private IntroVideoView intro;
        [SerializeField] private PatchView patch;
        [SerializeField] private LoginView login;
        [SerializeField] private CharacterFlowView character;
        [SerializeField] private LoadingView loading;
        [SerializeField] private PatchConfig config;
        [SerializeField] private AudioClip titleMusic;

        /// <summary>
        /// Continues in the saved lastScene only when a save exists, its prologue is done and
        /// SceneLoader knows the scene. For example, a save with prologueDone false opens
        /// gameScene.
        /// </summary>
        private string ResolveStartScene()
        {
            var save = SaveStore.Peek();
            var continueScene = save != null && save.prologueDone ? save.lastScene : null;
            return string.IsNullOrEmpty(continueScene) || !SceneLoader.Known(continueScene) ? gameScene : continueScene;
        }

        private IEnumerator Start()
        {
            // A stored belvavio.fps preference overrides the default of 30 on mobile and 60
            // elsewhere.
            Application.targetFrameRate = PlayerPrefs.GetInt("belvavio.fps", Application.isMobilePlatform ? 30 : 60);
            Screen.sleepTimeout = SleepTimeout.NeverSleep;
            if (patch != null) patch.gameObject.SetActive(false);
            if (login != null) login.gameObject.SetActive(false);
            if (character != null) character.gameObject.SetActive(false);
            if (loading != null) loading.gameObject.SetActive(false);

            // The titleMusic field wins over the library's titleTheme; with neither, no music is
            // started.
            var music = titleMusic != null ? titleMusic : MusicLibrary.Get() != null ? MusicLibrary.Get().titleTheme : null;
            if (music != null) GameAudio.PlayMusic(music, 1f, true);
            SceneLoader.Prefetch(ResolveStartScene());

            if (intro != null) yield return intro.Play();
            if (patch != null) yield return patch.Run(config);
            if (login != null) yield return login.Run(config);
            if (character != null) yield return character.Run();

            var target = ResolveStartScene();
            if (loading != null) yield return loading.Load(target);
            else SceneManager.LoadScene(target);
        }
    }
}
