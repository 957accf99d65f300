/*
 * Two self-spawning music controllers pick the background theme for their scenes and hand it to
 * GameAudio.PlayMusic as a looping crossfade. Each class hooks SceneManager.sceneLoaded once after
 * the first scene loads and creates one hidden GameObject when a matching scene arrives. Once per
 * second of unscaled time, each re-reads SkyController's NightFactor and crossfades only when its
 * state flips. A 0.6/0.4 threshold pair keeps dusk from flickering between themes. CityMusic also
 * tracks the player's x position to switch to the wild-fields theme.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using Belvavio.Gameplay.World;

namespace Belvavio.Gameplay.Audio
{
    /// The capital's score: day/night theme, swapping to the wild-fields theme once the player
    /// walks out past the east edge of the capital.
    public sealed class CityMusic : MonoBehaviour
    {
        public const string CapitalScene = "Belvavio_Capital";
        const float CrossFade = 4f;
        const float WildX = 126f;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Init()
        {
            // Removing before adding keeps a single subscription even if Init runs more than once.
            SceneManager.sceneLoaded -= OnLoaded;
            SceneManager.sceneLoaded += OnLoaded;
            // AfterSceneLoad fires after the first scene is already loaded, so that scene never
            // reaches OnLoaded and is handled here.
            Spawn(SceneManager.GetActiveScene());
        }

        static void OnLoaded(Scene scene, LoadSceneMode mode) => Spawn(scene);

        static void Spawn(Scene scene)
        {
            // Any CityMusic already present in a loaded scene blocks a second one, so two scores
            // never play at once.
            if (scene.name != CapitalScene || FindAnyObjectByType<CityMusic>() != null) return;
            new GameObject("~CityMusic").AddComponent<CityMusic>();
        }

        Transform player;
        bool wild;
        bool night;
        float timer;

        void Start()
        {
            night = SkyController.Instance != null && SkyController.Instance.NightFactor > 0.5f;
            Play(CrossFade);
        }

        void Update()
        {
            // Unscaled time keeps the check running while the game is paused or slowed.
            timer += Time.unscaledDeltaTime;
            if (timer < 1f) return;
            timer = 0f;

            // The object named "Tamer" is searched for once per tick until it is found; without
            // it, nowWild stays false.
            if (player == null)
            {
                var go = GameObject.Find("Tamer");
                if (go != null) player = go.transform;
            }
            // Past the east edge = wild fields (hysteresis so the border doesn't flicker).
            bool nowWild = player != null && (wild ? player.position.x > 120f : player.position.x > WildX);
            // Entering the wild needs x > 126, but leaving it needs x ≤ 120. A player standing at
            // x = 123 keeps whatever theme is already playing.
            bool changed = nowWild != wild;
            wild = nowWild;

            if (SkyController.Instance != null)
            {
                float n = SkyController.Instance.NightFactor;
                bool now = night ? n > 0.4f : n > 0.6f;
                // A day/night flip forces a replay only outside the wild, where the wild theme
                // ignores night. The night flag still updates, so the right city theme plays on
                // return.
                if (now != night) { night = now; changed |= !wild; }
            }
            if (changed) Play(CrossFade);
        }

        void Play(float fade)
        {
            var lib = MusicLibrary.Get();
            if (lib == null) return; // no resource loaded yet — silence until the library shows up
            // The wild-fields theme wins only when its clip is assigned. Otherwise the capital's
            // night or day clip plays.
            AudioClip pick = wild && lib.wildFields != null ? lib.wildFields : night ? lib.capitalNight : lib.capitalDay;
            GameAudio.PlayMusic(pick, fade, true);
        }
    }

    /// The Secret Forest's (and the Volcano's) score: forest day theme, night theme in the
    /// deep-night hours.
    public sealed class ForestMusic : MonoBehaviour
    {
        public const string ForestScene = "Belvavio_SecretForest";

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Init()
        {
            SceneManager.sceneLoaded -= OnLoaded;
            SceneManager.sceneLoaded += OnLoaded;
            Spawn(SceneManager.GetActiveScene());
        }

        static void OnLoaded(Scene scene, LoadSceneMode mode) => Spawn(scene);

        static void Spawn(Scene scene)
        {
            // The Volcano scene reuses the forest score.
            if ((scene.name != ForestScene && scene.name != "Belvavio_Volcano")
                || FindAnyObjectByType<ForestMusic>() != null) return;
            new GameObject("~ForestMusic").AddComponent<ForestMusic>();
        }

        bool night;
        float timer;

        void Start() { night = SkyController.Instance != null && SkyController.Instance.NightFactor > 0.5f; Play(3f); }

        void Update()
        {
            timer += Time.unscaledDeltaTime;
            if (timer < 1f) return;
            timer = 0f;
            var lib = MusicLibrary.Get();
            // With no night clip assigned, the night flag is never updated, and the day theme
            // plays for the whole visit.
            if (lib == null || lib.secretForestNight == null || SkyController.Instance == null) return;
            float n = SkyController.Instance.NightFactor;
            bool now = night ? n > 0.4f : n > 0.6f;
            if (now == night) return;
            night = now;
            Play(4f);
        }

        void Play(float fade)
        {
            var lib = MusicLibrary.Get();
            if (lib == null) return;
            // If both forest and wild-fields clips are missing, PlayMusic receives null.
            var day = lib.secretForest != null ? lib.secretForest : lib.wildFields; // wild-fields theme as fallback
            GameAudio.PlayMusic(night && lib.secretForestNight != null ? lib.secretForestNight : day, fade, true);
        }
    }
}
