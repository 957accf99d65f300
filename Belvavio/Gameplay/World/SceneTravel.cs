using System.Collections;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Belvavio.Gameplay.Save;

namespace Belvavio.Gameplay.World
{
    /// <summary>
    /// Scene changes: await the new scene and set the tamer at a named
    /// <see cref="ArrivalPoint"/> of that scene (a SceneArrivalRunner does the
    /// rest after the scene activates). The destination is saved as the last scene.
    ///
    /// ตัวกลางการเปลี่ยนฉาก: โหลดฉากใหม่ → spawn ผู้เล่นที่ ArrivalPoint ในฉากนั้น
    /// แบบ async (ต่อด้วย SceneArrivalRunner) + บันทึกฉากล่าสุดลง SaveData
    /// </summary>
    public static class SceneTravel
    {
        static TravelRunner runner;
        static CanvasGroup fade;
        static TravelLoadingScreen screen;

        /// <summary>Arrival point consumed by the next scene activation.</summary>
        public static string PendingArrival { get; internal set; }

        public static bool Busy { get; private set; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            PendingArrival = null;
            Busy = false;
            runner = null;
            fade = null;
            screen = null;
        }

        /// <summary>
        /// Returns false and changes nothing while a travel runs or when the scene is unknown;
        /// after true, Busy stays set until Arrived or the 6 s fallback in Travel.
        /// </summary>
        public static bool Go(string scene, string arrivalId, string title = null)
        {
            if (Busy) return false;
            if (!SceneLoader.Known(scene))
            {
                GameMessages.Post(Loc.T("ยังไม่พบแผนที่ปลายทาง", "Destination map not found"));
                return false;
            }
            Ensure();
            Busy = true;
            // Set before the load starts, so the SceneArrivalRunner of the new scene can read it.
            PendingArrival = arrivalId;
            runner.StartCoroutine(Travel(scene, title));
            return true;
        }

        /// <summary>Called by the SceneArrivalRunner of the new scene once the tamer is placed.</summary>
        internal static void Arrived()
        {
            Busy = false;
            PendingArrival = null;
            if (runner != null)
                runner.StartCoroutine(Reveal(0.7f));
            // warm the map the player is most likely to walk into (เมืองหลวง/ป่าปริศนา)
            // while they're exploring, so flying there feels instant after
            SceneLoader.PrefetchNeighbours(SceneManager.GetActiveScene().name);
        }

        /// <summary>
        /// A loading screen is used once: it is cleared before fading, so any later Reveal falls
        /// back to the black overlay.
        /// </summary>
        static IEnumerator Reveal(float seconds)
        {
            if (screen != null)
            {
                var s = screen;
                screen = null;
                yield return s.FadeOut(seconds);
            }
            else yield return Fade(0f, seconds);
        }

        static IEnumerator Travel(string scene, string title)
        {
            // Create may return null; the black overlay from Ensure then covers the load instead.
            screen = TravelLoadingScreen.Create(scene);
            if (screen != null) yield return screen.FadeIn(0.4f);
            else yield return Fade(1f, 0.45f);

            // The destination is saved before loading, so quitting mid-load resumes in the
            // destination map.
            if (SaveSession.Instance != null)
            {
                SaveSession.Instance.Data.lastScene = scene;
                // the next spawn is placed at its ArrivalPoint; the within-scene
                // position recorded for this map belongs to where we left it
                SaveSession.Instance.Data.hasLastPos = false;
                SaveSession.Instance.Persist();
            }

            if (screen != null) yield return screen.Load(scene, title);
            else
            {
                // SceneLoader handles remote (Addressables) scenes too, with the same retry
                var op = SceneLoader.LoadAsync(scene);
                while (!op.isDone && !op.Failed) yield return null;
            }

            // Normally the SceneArrivalRunner clears Busy once the tamer is placed. If
            // that couldn't happen (no tamer / spawn point), don't trap the player.
            float t = 0f;
            // The 6 s, in unscaled time, counts from the end of the load; a failed load also ends
            // up here and is released by this timeout.
            while (Busy && t < 6f) { t += Time.unscaledDeltaTime; yield return null; }
            if (Busy)
            {
                Busy = false;
                PendingArrival = null;
                yield return Reveal(0.6f);
            }
        }

        static IEnumerator Fade(float to, float seconds)
        {
            // Relies on fade created by Ensure, which Go calls before starting Travel.
            float from = fade.alpha;
            for (float t = 0f; t < seconds; t += Time.unscaledDeltaTime)
            {
                fade.alpha = Mathf.Lerp(from, to, Mathf.SmoothStep(0f, 1f, t / seconds));
                yield return null;
            }
            fade.alpha = to;
            // Input is blocked only when the overlay is mostly opaque: alpha 1 blocks clicks,
            // alpha 0 lets them through.
            fade.blocksRaycasts = to > 0.5f;
        }

        static void Ensure()
        {
            if (runner != null) return;
            var go = new GameObject("~SceneTravel");
            Object.DontDestroyOnLoad(go);
            runner = go.AddComponent<TravelRunner>();
            var c = go.AddComponent<Canvas>();
            c.renderMode = RenderMode.ScreenSpaceOverlay;
            // 32000 keeps the overlay above other canvases such as the shop prompt at 300.
            c.sortingOrder = 32000;
            fade = go.AddComponent<CanvasGroup>();
            fade.alpha = 0f;
            fade.blocksRaycasts = false;
            var black = new GameObject("Black", typeof(RectTransform), typeof(Image));
            black.transform.SetParent(go.transform, false);
            var rt = (RectTransform)black.transform;
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one; rt.offsetMin = rt.offsetMax = Vector2.zero;
            black.GetComponent<Image>().color = Color.black;
            black.GetComponent<Image>().raycastTarget = true;
        }

        sealed class TravelRunner : MonoBehaviour { }
    }
}
