// Stand-in for Addressables' ResourceManagement handles (Unity is not available here): plain state over operations that finish at once or follow a SceneManager load.
using System;
using System.Collections;

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus { None, Succeeded, Failed }

    public struct DownloadStatus
    {
        public long TotalBytes;
        public long DownloadedBytes;
        public bool IsDone;
        public float Percent => TotalBytes > 0 ? (float)DownloadedBytes / TotalBytes : (IsDone ? 1f : 0f);
    }

    // The work behind a handle; every copy of a handle shares one.
    internal abstract class ResourceOperation
    {
        public bool Released;
        public abstract AsyncOperationStatus Status { get; }
        public virtual float PercentComplete => Status == AsyncOperationStatus.None ? 0f : 1f;
        public virtual Exception Exception => null;
        public bool IsDone => Status != AsyncOperationStatus.None;
        /// <summary>
        /// The byte counts stay zero, so Percent is 0 until the operation is done and 1 after. Real
        /// handles report the bytes of actual downloads.
        /// </summary>
        public virtual DownloadStatus DownloadStatus => new DownloadStatus { IsDone = IsDone };
    }

    internal abstract class ResourceOperation<T> : ResourceOperation
    {
        public abstract T Result { get; }
    }

    // An operation that has already succeeded with its result (Addressables with nothing to fetch).
    internal sealed class CompletedOperation<T> : ResourceOperation<T>
    {
        readonly T result;
        public CompletedOperation(T result) { this.result = result; }
        public override AsyncOperationStatus Status => AsyncOperationStatus.Succeeded;
        public override T Result => result;
    }

    public struct AsyncOperationHandle : IEnumerator
    {
        readonly ResourceOperation op;
        internal AsyncOperationHandle(ResourceOperation op) { this.op = op; }
        internal ResourceOperation Operation => op;

        public bool IsValid() => op != null && !op.Released;
        public bool IsDone => !IsValid() || op.IsDone;
        public AsyncOperationStatus Status => Valid().Status;
        public Exception OperationException => Valid().Exception;
        public DownloadStatus GetDownloadStatus() => Valid().DownloadStatus;

        ResourceOperation Valid() => IsValid() ? op : throw new Exception("Attempting to use an invalid operation handle");

        object IEnumerator.Current => null;
        bool IEnumerator.MoveNext() => !IsDone;
        void IEnumerator.Reset() { }
    }

    public struct AsyncOperationHandle<TObject> : IEnumerator
    {
        readonly ResourceOperation<TObject> op;
        internal AsyncOperationHandle(ResourceOperation<TObject> op) { this.op = op; }
        internal ResourceOperation Operation => op;

        public bool IsValid() => op != null && !op.Released;
        public bool IsDone => !IsValid() || op.IsDone;
        public AsyncOperationStatus Status => Valid().Status;
        public TObject Result => Valid().Result;
        public float PercentComplete => Valid().PercentComplete;
        public Exception OperationException => Valid().Exception;

        ResourceOperation<TObject> Valid() => IsValid() ? op : throw new Exception("Attempting to use an invalid operation handle");

        public static implicit operator AsyncOperationHandle(AsyncOperationHandle<TObject> handle) => new AsyncOperationHandle(handle.op);

        object IEnumerator.Current => null;
        bool IEnumerator.MoveNext() => !IsDone;
        void IEnumerator.Reset() { }
    }
}

namespace UnityEngine.ResourceManagement.ResourceProviders
{
    public struct SceneInstance
    {
        readonly AsyncOperation load;
        internal SceneInstance(AsyncOperation load) { this.load = load; }

        public AsyncOperation ActivateAsync()
        {
            if (load != null) load.allowSceneActivation = true;
            return load;
        }
    }
}
