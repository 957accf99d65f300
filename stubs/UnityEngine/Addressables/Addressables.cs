// Stand-in for UnityEngine.AddressableAssets' Addressables (Unity is not available here): the catalog is up to date, nothing is downloaded, scenes load through SceneManager.
using System;
using System.Collections.Generic;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceProviders;
using UnityEngine.SceneManagement;

namespace UnityEngine.AddressableAssets.ResourceLocators
{
    public interface IResourceLocator
    {
        string LocatorId { get; }
    }
}

namespace UnityEngine.AddressableAssets
{
    using UnityEngine.AddressableAssets.ResourceLocators;

    public static class Addressables
    {
        sealed class MainCatalog : IResourceLocator
        {
            public string LocatorId => "AddressablesMainContentCatalog";
        }

        // A scene load handed to SceneManager: loaded once it waits for activation (progress 0.9) or is done.
        sealed class SceneLoadOperation : ResourceOperation<SceneInstance>
        {
            readonly AsyncOperation load;
            readonly Exception error;

            public SceneLoadOperation(string key, LoadSceneMode mode, bool activateOnLoad)
            {
                try { load = SceneManager.LoadSceneAsync(key, mode); }
                catch (Exception e) { error = e; }
                if (load == null && error == null) error = new Exception("No scene found for key '" + key + "'");
                if (load != null) load.allowSceneActivation = activateOnLoad;
            }

            public override AsyncOperationStatus Status
                => error != null ? AsyncOperationStatus.Failed
                 : load.isDone || load.progress >= 0.9f ? AsyncOperationStatus.Succeeded
                 : AsyncOperationStatus.None;
            public override float PercentComplete => error != null || load.isDone ? 1f : Math.Min(1f, load.progress / 0.9f);
            public override Exception Exception => error;
            public override SceneInstance Result => new SceneInstance(load);
        }

        static readonly IResourceLocator catalog = new MainCatalog();

        static AsyncOperationHandle<T> Completed<T>(T result, bool autoReleaseHandle)
            => new AsyncOperationHandle<T>(new CompletedOperation<T>(result) { Released = autoReleaseHandle });

        public static AsyncOperationHandle<IResourceLocator> InitializeAsync(bool autoReleaseHandle = true)
            => Completed(catalog, autoReleaseHandle);

        public static AsyncOperationHandle<List<string>> CheckForCatalogUpdates(bool autoReleaseHandle = true)
            => Completed(new List<string>(), autoReleaseHandle);

        public static AsyncOperationHandle<List<IResourceLocator>> UpdateCatalogs(IEnumerable<string> catalogs = null, bool autoReleaseHandle = true)
            => Completed(new List<IResourceLocator>(), autoReleaseHandle);

        public static AsyncOperationHandle<long> GetDownloadSizeAsync(object key)
            => Completed(0L, false);

        public static AsyncOperationHandle DownloadDependenciesAsync(object key, bool autoReleaseHandle = false)
            => Completed<object>(null, autoReleaseHandle);

        /// <summary>
        /// The key's string form goes straight to SceneManager as a scene name, and priority is
        /// ignored. Real Addressables resolve the key through the content catalog.
        /// </summary>
        public static AsyncOperationHandle<SceneInstance> LoadSceneAsync(object key, LoadSceneMode loadMode = LoadSceneMode.Single, bool activateOnLoad = true, int priority = 100)
            => new AsyncOperationHandle<SceneInstance>(new SceneLoadOperation(key?.ToString(), loadMode, activateOnLoad));

        /// <summary>
        /// Release only marks the handle invalid and nothing is unloaded. Real Addressables
        /// decrement a reference count and free the asset when it reaches zero.
        /// </summary>
        public static void Release(AsyncOperationHandle handle)
        {
            if (handle.Operation != null) handle.Operation.Released = true;
        }

        public static void Release<TObject>(AsyncOperationHandle<TObject> handle)
        {
            if (handle.Operation != null) handle.Operation.Released = true;
        }
    }
}
