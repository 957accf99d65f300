// Stand-in for UnityEngine.SceneManagement and AsyncOperation (Unity is not available here): named scenes that
// hold their root objects, LoadScene and LoadSceneAsync (a single load destroys what was not kept), sceneLoaded.
// No scene file ships: a loaded scene starts empty, and whoever plays the host builds what it holds.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class AsyncOperation : YieldInstruction
    {
        volatile bool doneFlag;
        float progressValue;
        public bool isDone => doneFlag;
        public float progress => doneFlag ? 1f : progressValue;
        public bool allowSceneActivation { get; set; } = true;
        public event Action<AsyncOperation> completed;
        internal void SetProgress(float p) => progressValue = p;
        internal void SetDone()
        {
            doneFlag = true;
            completed?.Invoke(this);
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    internal sealed class SceneData
    {
        static int nextHandle;
        internal readonly int handle = ++nextHandle;
        internal string name;
        internal int buildIndex = -1;
        internal readonly List<GameObject> roots = new List<GameObject>();
    }

    public struct Scene : IEquatable<Scene>
    {
        readonly SceneData data;
        internal Scene(SceneData data) { this.data = data; }
        public string name => data?.name;
        public int buildIndex => data?.buildIndex ?? -1;
        public GameObject[] GetRootGameObjects() => data == null ? new GameObject[0] : data.roots.Where(g => g).ToArray();
        public bool Equals(Scene other) => data == other.data;
        public override bool Equals(object obj) => obj is Scene s && Equals(s);
        public override int GetHashCode() => data?.handle ?? 0;
    }

    public static class SceneManager
    {
        internal static readonly List<string> buildScenes = new List<string>();
        static readonly List<SceneData> loaded = new List<SceneData>();
        static readonly List<(string name, LoadSceneMode mode, AsyncOperation op, int frames)> pending = new List<(string, LoadSceneMode, AsyncOperation, int)>();
        internal static SceneData ActiveData { get; private set; }
        internal static SceneData DontDestroyScene { get; private set; }
        internal static IEnumerable<SceneData> LoadedData => DontDestroyScene == null ? loaded : loaded.Append(DontDestroyScene);

        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;
        public static event Action<Scene, Scene> activeSceneChanged;
        public static Scene GetActiveScene() => new Scene(ActiveData);

        internal static void Reset()
        {
            foreach (var s in LoadedData.ToArray())
                foreach (var root in s.roots.ToArray()) if (root) PlayerLoop.DestroyNow(root);
            loaded.Clear();
            pending.Clear();
            DontDestroyScene = new SceneData { name = "DontDestroyOnLoad" };
            ActiveData = null;
            sceneLoaded = null; sceneUnloaded = null; activeSceneChanged = null;
        }

        static string NameOf(int buildIndex)
        {
            if (buildIndex < 0 || buildIndex >= buildScenes.Count) throw new ArgumentException("Scene with build index " + buildIndex + " couldn't be loaded because it is not in the build settings");
            return buildScenes[buildIndex];
        }

        public static void LoadScene(int sceneBuildIndex) => LoadScene(NameOf(sceneBuildIndex));
        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
        public static void LoadScene(string sceneName, LoadSceneMode mode) => pending.Add((sceneName, mode, null, 0));
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            var op = new AsyncOperation();
            pending.Add((sceneName, mode, op, 0));
            return op;
        }

        // Called at the start of every frame: immediate loads happen now; an async load loads over a few frames,
        // holds at 0.9 while allowSceneActivation is false, then activates.
        internal static void ProcessPending()
        {
            foreach (var p in pending.ToArray())
            {
                int i = pending.IndexOf(p);
                if (p.op == null) { pending.RemoveAt(i); Load(p.name, p.mode); continue; }
                int frames = p.frames + 1;
                // Progress here is a fixed 0.3 per frame rather than real loading progress: 0.3,
                // then 0.6, then 0.9 in the third frame, when activation happens if it is allowed.
                p.op.SetProgress(Math.Min(0.9f, frames * 0.3f));
                pending[i] = (p.name, p.mode, p.op, frames);
                if (frames < 3 || !p.op.allowSceneActivation) continue;
                pending.RemoveAt(i);
                Load(p.name, p.mode);
                p.op.SetDone();
            }
        }

        internal static Scene Load(string name, LoadSceneMode mode)
        {
            if (mode == LoadSceneMode.Single)
                foreach (var s in loaded.ToArray()) Unload(s);
            // A name missing from buildScenes still loads here, as an empty scene with build index
            // -1, whereas Unity refuses to load a scene that is not in the build settings.
            var data = new SceneData { name = name, buildIndex = buildScenes.IndexOf(name) };
            loaded.Add(data);
            var scene = new Scene(data);
            if (mode == LoadSceneMode.Single || ActiveData == null)
            {
                var old = ActiveData;
                ActiveData = data;
                activeSceneChanged?.Invoke(new Scene(old), scene);
            }
            sceneLoaded?.Invoke(scene, mode);
            return scene;
        }

        static void Unload(SceneData data)
        {
            foreach (var root in data.roots.ToArray()) if (root) PlayerLoop.DestroyNow(root);
            loaded.Remove(data);
            if (ActiveData == data) ActiveData = loaded.FirstOrDefault();
            sceneUnloaded?.Invoke(new Scene(data));
        }
    }
}
