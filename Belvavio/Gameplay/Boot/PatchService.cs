/*
 * The first step fetches a JSON manifest that can block startup for maintenance or a required app
 * update. The second step refreshes the Addressables catalog and measures how much labelled
 * content still has to download. Check and Download are coroutines that the caller runs, then
 * reads Current, Error, DownloadBytes and Progress. When Check ends in AskDownload, the caller may
 * consult ShouldAskBeforeDownload and then run Download. The last fully installed content version
 * is persisted in PlayerPrefs across launches.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.ResourceManagement.AsyncOperations;
using Belvavio.Core.Boot;

namespace Belvavio.Gameplay.Boot
{
    /// The patch stage: version.json + Addressables catalog/content. Two independent tracks:
    /// client builds ship via stores; content ships via Addressables.
    [CreateAssetMenu(menuName = "Belvavio/Patch Config", fileName = "PatchConfig")]
    public class PatchConfig : ScriptableObject
    {
        /// <summary>
        /// An empty URL skips the manifest step entirely.
        /// </summary>
        [Tooltip("version.json on your server / CDN, e.g. https://cdn.example.com/belvavio/version.json. Empty = offline.")]
        public string manifestUrl = "";
        /// <summary>
        /// The value is rounded up to whole seconds for UnityWebRequest, so 8.3 becomes 9.
        /// </summary>
        [Min(2f)] public float timeoutSeconds = 8f;
        [Tooltip("Assets with this Addressables label are downloaded by the patch screen.")]
        public string contentLabel = "remote";
        /// <summary>
        /// The value is compared in bytes. The default of 20 MB is 20 × 1024 × 1024 = 20,971,520
        /// bytes.
        /// </summary>
        [Tooltip("Ask before downloading more than this on mobile data (MB).")]
        public float askAboveMb = 20f;

        [Header("Downloadable content (Addressables)")]
        [Tooltip("Turn on after Addressables groups are set to a Remote load path and the content is uploaded.")]
        public bool useAddressables;

        [Header("Store / legal links")]
        public string androidStoreUrl = "";
        public string iosStoreUrl = "";
        public string termsUrl = "";
        public string privacyUrl = "";

        /// The store URL the app-update button points to.
        public string StoreUrl => Application.platform == RuntimePlatform.IPhonePlayer ? iosStoreUrl : androidStoreUrl;
    }

    public class PatchService
    {
        /// <summary>
        /// Current stays Idle until Check first runs.
        /// </summary>
        public enum Stage { Idle, Checking, Offline, UpToDate, Maintenance, AppUpdateRequired, AskDownload, Downloading, Done, Error }

        readonly PatchConfig config;
        public Stage Current { get; private set; }
        public PatchManifest Manifest { get; private set; }
        public long DownloadBytes { get; private set; }
        public float Progress { get; private set; }
        public string Error { get; private set; }

        /// <summary>
        /// This is an optional update prompt, unlike RequiresAppUpdate, which stops Check.
        /// </summary>
        public bool AppUpdateAvailable => Manifest != null && Manifest.AppUpdateAvailable(Application.version);

        const string ContentKey = "belvavio.patch.content";
        /// Last content version the client finished downloading. The Addressables cache holds the
        /// bytes between launches; this is the version gate.
        public static int InstalledContentVersion
        {
            // A failing PlayerPrefs read counts as "nothing installed" (version 0).
            get { try { return PlayerPrefs.GetInt(ContentKey, 0); } catch { return 0; } }
            private set { try { PlayerPrefs.SetInt(ContentKey, value); PlayerPrefs.Save(); } catch { } }
        }

        public PatchService(PatchConfig config) { this.config = config; }

        public IEnumerator Check()
        {
            // Every field is reset so that a retried Check starts from scratch.
            Current = Stage.Checking;
            Error = null;
            Manifest = null;
            DownloadBytes = 0;
            Progress = 0f;

            // 1) version.json — the remote gate.
            if (config != null && !string.IsNullOrEmpty(config.manifestUrl))
            {
                using var req = UnityWebRequest.Get(config.manifestUrl);
                req.timeout = Mathf.CeilToInt(config.timeoutSeconds);
                yield return req.SendWebRequest();
                // A network failure leads to Offline, not Error, so the game can still start
                // without the server.
                if (req.result != UnityWebRequest.Result.Success)
                {
                    Error = req.error;
                    Current = Stage.Offline;
                    yield break;
                }
                // A parse exception keeps its message in Error but leaves Manifest null, which
                // also ends as Offline.
                try { Manifest = JsonUtility.FromJson<PatchManifest>(req.downloadHandler.text); }
                catch (Exception e) { Error = e.Message; }
                if (Manifest == null) { Current = Stage.Offline; yield break; }
                // Maintenance is checked before the version gate, so it wins when both are set.
                if (Manifest.maintenance) { Current = Stage.Maintenance; yield break; }
                if (Manifest.RequiresAppUpdate(Application.version))
                {
                    Current = Stage.AppUpdateRequired; yield break;
                }
            }

            // 2) Addressables content.
            if (config != null && config.useAddressables)
            {
                // Passing false means the handle is not auto-released. The status is copied out
                // before the explicit Release below.
                var init = Addressables.InitializeAsync(false);
                yield return init;
                bool initOk = init.Status == AsyncOperationStatus.Succeeded;
                Addressables.Release(init);
                if (!initOk) { Error = "Addressables init failed"; Current = Stage.Error; yield break; }

                // Catalog FIRST, then sizes: a new catalog ships with a new content version, so a
                // size read before the update is stale and the updated assets never download.
                var check = Addressables.CheckForCatalogUpdates(autoReleaseHandle: false);
                yield return check;
                // A failed catalog check is treated as "no catalog updates" rather than an error.
                var updated = check.Status == AsyncOperationStatus.Succeeded ? check.Result : null;
                Addressables.Release(check);
                if (updated != null && updated.Count > 0)
                {
                    var update = Addressables.UpdateCatalogs(updated, autoReleaseHandle: false);
                    yield return update;
                    Addressables.Release(update);
                }

                var size = Addressables.GetDownloadSizeAsync(config.contentLabel);
                yield return size;
                // A failed size query reads as 0 bytes and falls through to UpToDate.
                DownloadBytes = size.Status == AsyncOperationStatus.Succeeded ? size.Result : 0;
                Addressables.Release(size);

                if (DownloadBytes > 0) { Current = Stage.AskDownload; yield break; }
            }

            // Nothing left to download: record the announced content version as installed.
            if (Manifest != null && Manifest.HasNewContent(InstalledContentVersion))
            {
                // The version is recorded here only when no download is pending. Otherwise
                // Download records it after it succeeds.
                InstalledContentVersion = Manifest.contentVersion;
            }
            // With no manifest URL and Addressables off, the result is Offline. With either source
            // active, it is UpToDate.
            Current = (Manifest != null || (config != null && config.useAddressables)) ? Stage.UpToDate : Stage.Offline;
        }

        /// Downloads the label when the patch screen asks.
        public IEnumerator Download()
        {
            Current = Stage.Downloading;
            Progress = 0f;
            var dl = Addressables.DownloadDependenciesAsync(config.contentLabel, autoReleaseHandle: false);
            while (!dl.IsDone)
            {
                // Progress is sampled once per frame while the download runs.
                Progress = dl.GetDownloadStatus().Percent;
                yield return null;
            }
            bool ok = dl.Status == AsyncOperationStatus.Succeeded;
            // The exception message is read before Release, while the handle is still valid.
            Error = ok ? null : (dl.OperationException != null ? dl.OperationException.Message : "download failed");
            Addressables.Release(dl);
            if (!ok) { Current = Stage.Error; yield break; }
            Progress = 1f;
            // The installed version advances only after a successful download.
            if (Manifest != null) InstalledContentVersion = Manifest.contentVersion; // verified gate
            Current = Stage.Done;
        }

        /// <summary>
        /// The prompt appears only on mobile data. For example, 25 MB is above the 20 MB default
        /// and asks first, while the same download on Wi-Fi does not.
        /// </summary>
        public bool ShouldAskBeforeDownload => Application.internetReachability == NetworkReachability.ReachableViaCarrierDataNetwork
                                               && DownloadBytes > (config != null ? config.askAboveMb : 20f) * 1024f * 1024f;
    }
}
