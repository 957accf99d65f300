using UnityEngine;

namespace Belvavio.Network
{
    /// <summary>
    /// On WebGL, PlayerPrefs live in browser storage that is only persisted when
    /// saved. This flushes them every few seconds, when the app is paused and when
    /// it loses focus, so closing the tab does not lose data.
    ///
    /// On editor or standalone builds this never runs.
    /// </summary>
    public sealed class WebStorageFlush : MonoBehaviour
    {
        static WebStorageFlush instance;
        float next;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Boot()
        {
            // At most one flusher per run, and only on WebGL. FlushNow can still be called
            // directly elsewhere.
            if (Application.platform != RuntimePlatform.WebGLPlayer || instance != null) return;

            var go = new GameObject("~WebStorageFlush");
            DontDestroyOnLoad(go);
            instance = go.AddComponent<WebStorageFlush>();
        }

        public static void FlushNow()
        {
            try { PlayerPrefs.Save(); }
            catch { /* a failed flush must never take the game down */ }
        }

        void Update()
        {
            if (Time.unscaledTime < next) return;
            // next starts at 0, so the first frame flushes, then every 8 seconds. Unscaled time
            // keeps flushing when timeScale is zero.
            next = Time.unscaledTime + 8f;
            FlushNow();
        }

        /// <summary>
        /// Flush on pause or focus loss, since the interval may not run again before the tab
        /// closes.
        /// </summary>
        void OnApplicationPause(bool paused) { if (paused) FlushNow(); }
        void OnApplicationFocus(bool focus) { if (!focus) FlushNow(); }
    }
}
