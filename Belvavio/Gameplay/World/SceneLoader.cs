using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceProviders;
using UnityEngine.SceneManagement;

namespace Belvavio.Gameplay.World
{
    /// <summary>Base URL of the remote asset bundles, by texture format.</summary>
    public static class BundlePaths
    {
        /// <summary>
        /// Mobile platforms read the astc folder and every other platform the dxt one; only the
        /// suffix varies.
        /// </summary>
        public static string Url
            => "https://bundles.example/aa/" + (Application.isMobilePlatform ? "astc" : "dxt");
    }

    /// <summary>
    /// Scene loading that also works for maps the server streams. Locally built
    /// scenes go through the classic <see cref="SceneManager"/>; scenes that exist
    /// only as Addressables (served from the bundle server) go through Addressables
    /// with retry + progress, so the caller's flow — allowSceneActivation, progress,
    /// isDone — works the same either way.
    ///
    /// ฉากอาจมาจากสองทาง: ใน build เอง หรือดาวน์โหลดจากเซิร์ฟเวอร์ ตัวช่วยนี้
    /// ซ่อนความต่างไว้ให้โค้ดเดิมใช้ API เดิมได้ ถ้าดาวน์โหลดล้มเหลวจะลองใหม่อัตโนมัติ
    /// และบอกสาเหตุผ่าน <see cref="SceneLoadOp.Error"/> แทนการหยุดนิ่งเงียบ ๆ
    /// </summary>
    public static class SceneLoader
    {
        // scenes the server streams as Addressables
        public static readonly string[] RemoteScenes = new string[] { "Belvavio_SecretForest", "Belvavio_Capital", "Belvavio_Volcano" };
        /// <summary>
        /// A scene built into the player always goes the local way, even if it is also listed in
        /// RemoteScenes.
        /// </summary>
        public static bool IsRemote(string scene)
            => !Application.CanStreamedLevelBeLoaded(scene) && Array.IndexOf(RemoteScenes, scene) >= 0;

        /// <summary>
        /// False for a name that is neither built in nor listed, so SceneTravel.Go can refuse
        /// before any fade starts.
        /// </summary>
        public static bool Known(string scene)
            => Application.CanStreamedLevelBeLoaded(scene) || Array.IndexOf(RemoteScenes, scene) >= 0;

        static SceneLoader.Runner runner;

        /// <summary>
        /// Runs before each play session, so a destroyed runner or stale prefetch sets from an
        /// earlier session are not reused.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            runner = null;
            prefetching.Clear();
            prefetched.Clear();
        }

        public static SceneLoadOp LoadAsync(string scene)
            => new SceneLoadOp(scene, single: true);

        // bundles already on disk — so a later visit loads instantly
        static readonly HashSet<string> prefetching = new HashSet<string>();
        static readonly HashSet<string> prefetched = new HashSet<string>();

        /// <summary>
        /// Download a remote scene into the Addressables cache ahead of time (the
        /// standard Addressables workflow). Safe to call repeatedly; failures are
        /// retried later, and load errors still go through the loader's own retry.
        /// โหลดแมพล่วงหน้าเบื้องหลัง เพื่อให้เปิดฉากทีหลังไม่ต้องรอดาวน์โหลด
        /// </summary>
        public static void Prefetch(string scene)
        {
            // One download per scene at a time, and none once it has succeeded; a failed prefetch
            // is in neither set, so a later call retries it.
            if (string.IsNullOrEmpty(scene) || !IsRemote(scene) || prefetching.Contains(scene) || prefetched.Contains(scene))
                return;
            prefetching.Add(scene);
            Ensure().StartCoroutine(PrefetchRoutine(scene));
        }

        /// <summary>Warm up the maps most likely to be visited next (เมืองหลวง/ป่าปริศนา).</summary>
        public static void PrefetchNeighbours(string currentScene)
        {
            foreach (var s in new[] { "Belvavio_Capital", "Belvavio_SecretForest" })
                if (s != currentScene) Prefetch(s);
        }

        static IEnumerator PrefetchRoutine(string scene)
        {
            bool ok = false;
            // Up to 3 attempts with a 5 s realtime pause after each failure, including the last,
            // so a scene that never downloads stays in prefetching for about 15 s of pauses.
            for (int attempt = 0; attempt < 3 && !ok; attempt++)
            {
                var handle = Addressables.DownloadDependenciesAsync(scene, false);
                yield return handle;
                ok = handle.Status == AsyncOperationStatus.Succeeded;
                // The handle was requested without auto release, so it is released here on every
                // attempt, after its Status has been read.
                Addressables.Release(handle);
                if (!ok) yield return new WaitForSecondsRealtime(5f);
            }
            prefetching.Remove(scene);
            if (ok) prefetched.Add(scene);
        }

        static SceneLoader.Runner Ensure()
        {
            if (runner != null) return runner;
            // Kept across scene loads so prefetch coroutines survive a Single-mode load.
            var go = new GameObject("~SceneLoader");
            UnityEngine.Object.DontDestroyOnLoad(go);
            runner = go.AddComponent<Runner>();
            return runner;
        }

        /// <summary>
        /// Exists only to host coroutines.
        /// </summary>
        sealed class Runner : MonoBehaviour { }
    }

    /// <summary>One in-flight scene load. Consumed by SceneTravel.
    /// การโหลดแต่ละครั้ง — ใช้ API เดียวกับ SceneManager.LoadSceneAsync</summary>
    public sealed class SceneLoadOp
    {
        readonly string scene;
        readonly bool single;

        /// <summary>
        /// A non-null legacy marks the local path; Tick and the remote branches of the properties
        /// then do nothing.
        /// </summary>
        AsyncOperation legacy;                       // local scenes
        AsyncOperationHandle<SceneInstance> handle;  // remote scenes
        AsyncOperation activation;

        int tries;
        float retryAt;

        public bool Failed { get; private set; }
        public string Error { get; private set; }

        internal SceneLoadOp(string scene, bool single)
        {
            this.scene = scene;
            this.single = single;
            // The route is fixed when the operation is created; a remote retry reuses the same
            // scene and mode.
            if (SceneLoader.IsRemote(scene)) StartRemote();
            else legacy = SceneManager.LoadSceneAsync(scene, single ? LoadSceneMode.Single : LoadSceneMode.Additive);
        }

        /// <summary>
        /// The scene loads but stays inactive until Tick calls ActivateAsync, which is how
        /// allowSceneActivation is mirrored.
        /// </summary>
        void StartRemote()
        {
            // remote maps load through Addressables (retry + progress), activated later
            handle = Addressables.LoadSceneAsync(scene,
                single ? LoadSceneMode.Single : LoadSceneMode.Additive,
                activateOnLoad: false);
        }

        /// <summary>
        /// Starts true, the same default as AsyncOperation.allowSceneActivation.
        /// </summary>
        bool allow = true;

        /// <summary>Mirror of AsyncOperation.allowSceneActivation. Setting it true
        /// for a remote scene starts activation once the scene has loaded.</summary>
        public bool allowSceneActivation
        {
            get => legacy != null ? legacy.allowSceneActivation : allow;
            // Ticks right away so a remote scene that already finished loading begins activating
            // on this set.
            set { if (legacy != null) legacy.allowSceneActivation = value; else { allow = value; Tick(); } }
        }

        /// <summary>Mirror of AsyncOperation.progress (0..0.9 while downloading/loading,
        /// 0.9..1.0 while activating, 1.0 when done) so existing progress bars keep working.</summary>
        public float progress
        {
            get
            {
                // Retries and activation advance only when a caller reads progress, isDone or sets
                // allowSceneActivation; an operation nobody polls stays where it is.
                Tick();
                if (legacy != null) return legacy.progress;
                if (activation != null) return activation.isDone ? 1f : 0.9f;
                if (!handle.IsValid()) return 0f;
                return handle.Status == AsyncOperationStatus.Succeeded
                    ? 0.9f
                    : Mathf.Min(0.89f, handle.PercentComplete * 0.9f);
            }
        }

        public bool isDone
        {
            // A remote load is done only once activation has finished; Failed never makes isDone
            // true, so callers must also check Failed.
            get { Tick(); return legacy != null ? legacy.isDone : (activation != null && activation.isDone); }
        }

        void Tick()
        {
            if (legacy != null || Failed) return;

            if (handle.IsValid() && handle.Status == AsyncOperationStatus.Failed)
            {
                // retryAt of 0 means no retry is scheduled; the first Tick after a failure records
                // the message and waits 2 s of unscaled time.
                if (retryAt == 0f)
                {
                    Error = handle.OperationException != null ? handle.OperationException.Message : "download failed";
                    retryAt = Time.unscaledTime + 2f;          // wait a bit before retrying
                }
                if (Time.unscaledTime >= retryAt)
                {
                    tries++;
                    Addressables.Release(handle);
                    retryAt = 0f;
                    // The first load plus 4 restarts: the fifth failure sets Failed, and Error
                    // keeps the latest failure's message.
                    if (tries > 4) { Failed = true; return; }   // caller decides what to do
                    StartRemote();
                }
                return;
            }

            // activation == null means ActivateAsync is called once per operation.
            if (handle.IsValid() && handle.Status == AsyncOperationStatus.Succeeded && allow && activation == null)
                activation = handle.Result.ActivateAsync();
        }
    }
}
