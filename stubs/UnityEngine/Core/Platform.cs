// Stand-in for UnityEngine's Application, Debug, Screen, SystemInfo, PlayerPrefs, JsonUtility and Resources
// (Unity is not available here). PlayerPrefs are kept in a file under persistentDataPath on Save and when the
// player quits; JsonUtility keeps Unity's rules (public and [SerializeField] fields of [Serializable] types) and
// hands the work to Newtonsoft.Json; Resources loads a ScriptableObject from the project's own data file under a
// Resources/ folder, and art that the project does not ship as a blank placeholder of the asked type.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    public enum RuntimePlatform { IPhonePlayer = 8, Android = 11, LinuxPlayer = 13, WebGLPlayer = 17 }
    public enum NetworkReachability { NotReachable, ReachableViaCarrierDataNetwork, ReachableViaLocalAreaNetwork }
    public enum LogType { Error, Warning, Log, Exception }

    public static class Application
    {
        public static string persistentDataPath => EngineHost.PersistentDataPath;
        public static string version => EngineHost.Version;
        public static RuntimePlatform platform => EngineHost.Platform;
        public static bool isMobilePlatform => platform == RuntimePlatform.Android || platform == RuntimePlatform.IPhonePlayer;
        public static NetworkReachability internetReachability => EngineHost.Reachability;
        public static int targetFrameRate { get; set; } = -1;

        public static event Action<string, string, LogType> logMessageReceived;
        public static event Action quitting;

        public static bool CanStreamedLevelBeLoaded(string levelName) => SceneManagement.SceneManager.buildScenes.Contains(levelName);
        /// <summary>
        /// Only logs the address in this stub, while Unity opens it in the platform's browser or
        /// URL handler.
        /// </summary>
        public static void OpenURL(string url) => Debug.Log("Application.OpenURL: " + url);
        public static void Quit() => Quit(0);
        /// <summary>
        /// The exit code is ignored and the process keeps running; quitting only raises
        /// EngineHost.QuitRequested for the host to act on. Unity ends the player instead and
        /// passes the exit code on the platforms that support it.
        /// </summary>
        public static void Quit(int exitCode)
        {
            PlayerLoop.SendToAll("OnApplicationQuit", null);
            quitting?.Invoke();
            PlayerPrefs.Save();
            EngineHost.QuitRequested = true;
        }

        internal static void Log(string message, string stack, LogType type)
        {
            Console.WriteLine((type == LogType.Log ? "" : type + ": ") + message);
            logMessageReceived?.Invoke(message, stack, type);
        }
        internal static void ResetEvents() { logMessageReceived = null; quitting = null; targetFrameRate = -1; }
    }

    public static class Debug
    {
        public static bool isDebugBuild => EngineHost.IsDebugBuild;
        public static void Log(object message) => Application.Log(message?.ToString() ?? "Null", "", LogType.Log);
        public static void LogWarning(object message) => Application.Log(message?.ToString() ?? "Null", "", LogType.Warning);
        public static void LogError(object message) => Application.Log(message?.ToString() ?? "Null", "", LogType.Error);
        public static void LogException(Exception exception) => Application.Log(exception.GetType().Name + ": " + exception.Message, exception.StackTrace ?? "", LogType.Exception);
    }

    public static class Screen
    {
        /// <summary>
        /// Width and height are settable fixed values here, while Unity's Screen.width and
        /// Screen.height are read-only and follow the actual window or display.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
        /// <summary>
        /// Fixed at 96 in this stub, while Unity reports the display's real DPI, or 0 when it
        /// cannot be determined.
        /// </summary>
        public static float dpi => 96f;
        public static int sleepTimeout { get; set; }
    }

    public static class SleepTimeout
    {
        public const int NeverSleep = -1;
    }

    public static class SystemInfo
    {
        public static string deviceModel => "Stand-in host (" + Environment.OSVersion.Platform + ")";
        public static string graphicsDeviceName => "Null Device";
        public static int systemMemorySize => (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024));
    }

    public static class PlayerPrefs
    {
        sealed class Store
        {
            public Dictionary<string, int> ints = new Dictionary<string, int>();
            public Dictionary<string, float> floats = new Dictionary<string, float>();
            public Dictionary<string, string> strings = new Dictionary<string, string>();
        }

        static Store store;
        static string loadedFrom;
        static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");

        static Store Data
        {
            get
            {
                if (store != null && loadedFrom == FilePath) return store;
                loadedFrom = FilePath;
                store = File.Exists(loadedFrom) ? JsonConvert.DeserializeObject<Store>(File.ReadAllText(loadedFrom)) ?? new Store() : new Store();
                return store;
            }
        }

        public static int GetInt(string key, int defaultValue = 0) => Data.ints.TryGetValue(key, out var v) ? v : defaultValue;
        public static float GetFloat(string key, float defaultValue = 0f) => Data.floats.TryGetValue(key, out var v) ? v : defaultValue;
        public static string GetString(string key, string defaultValue = "") => Data.strings.TryGetValue(key, out var v) ? v : defaultValue;
        public static void SetInt(string key, int value) { DeleteKey(key); Data.ints[key] = value; }
        public static void SetFloat(string key, float value) { DeleteKey(key); Data.floats[key] = value; }
        public static void SetString(string key, string value) { DeleteKey(key); Data.strings[key] = value ?? ""; }
        public static void DeleteKey(string key) { Data.ints.Remove(key); Data.floats.Remove(key); Data.strings.Remove(key); }
        public static void Save() => Write(FilePath, Data);
        // Quitting writes what the session set to the file it was read from; the next read loads it again.
        internal static void SaveOnQuit()
        {
            if (store != null) Write(loadedFrom, store);
            Reload();
        }
        static void Write(string path, Store data)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, JsonConvert.SerializeObject(data, Formatting.Indented));
        }
        internal static void Reload() { store = null; loadedFrom = null; }
    }

    public static class JsonUtility
    {
        sealed class UnityRules : DefaultContractResolver
        {
            protected override List<MemberInfo> GetSerializableMembers(Type objectType)
            {
                var list = new List<MemberInfo>();
                for (var t = objectType; t != null && t != typeof(object) && t != typeof(Object) && t != typeof(ScriptableObject) && t != typeof(MonoBehaviour); t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (!f.IsNotSerialized && !f.IsInitOnly && (f.IsPublic || f.IsDefined(typeof(SerializeField), false)) && Serializable(f.FieldType))
                            list.Insert(0, f);
                return list;
            }

            internal bool assets;

            bool Serializable(Type t)
            {
                if (t.IsArray) return Serializable(t.GetElementType());
                if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Serializable(t.GetGenericArguments()[0]);
                if (t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal)) return true;
                // Outside asset loading, fields that reference a UnityEngine.Object are left out
                // of the JSON entirely, while Unity's JsonUtility writes such references as
                // instance IDs.
                if (typeof(Object).IsAssignableFrom(t)) return assets;
                return t.IsSerializable || t.Namespace == "UnityEngine";
            }

            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                var p = base.CreateProperty(member, memberSerialization);
                p.Readable = p.Writable = true;
                return p;
            }
        }

        static readonly JsonSerializerSettings settings = new JsonSerializerSettings
        {
            ContractResolver = new UnityRules(),
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            NullValueHandling = NullValueHandling.Include,
        };

        // A data asset's file holds the ScriptableObjects it references inline, as nested objects, and names the
        // art it references by its Resources path (art that does not ship loads as a blank placeholder).
        sealed class NestedAsset : JsonConverter
        {
            public override bool CanConvert(Type t) => typeof(Object).IsAssignableFrom(t);
            public override bool CanWrite => false;
            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) => throw new NotSupportedException();
            public override object ReadJson(JsonReader reader, Type t, object existing, JsonSerializer serializer)
            {
                if (reader.TokenType == JsonToken.Null) return null;
                if (reader.TokenType == JsonToken.String) return Resources.Load((string)reader.Value, t);
                var so = ScriptableObject.CreateInstance(t);
                serializer.Populate(reader, so);
                return so;
            }
        }

        static readonly JsonSerializerSettings assetSettings = new JsonSerializerSettings
        {
            ContractResolver = new UnityRules { assets = true },
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            Converters = { new NestedAsset() },
        };

        internal static void OverwriteAsset(string json, ScriptableObject asset) => JsonConvert.PopulateObject(json, asset, assetSettings);
        public static string ToJson(object obj, bool prettyPrint)
            => obj == null ? "" : JsonConvert.SerializeObject(obj, prettyPrint ? Formatting.Indented : Formatting.None, settings);
        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return null;
            try { return JsonConvert.DeserializeObject(json, type, settings); }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message, e); }
        }
    }

    public static class Resources
    {
        static readonly Dictionary<(string, Type), Object> loaded = new Dictionary<(string, Type), Object>();

        public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));
        public static Object Load(string path, Type type)
        {
            if (loaded.TryGetValue((path, type), out var cached) && cached) return cached;
            Object result;
            if (typeof(ScriptableObject).IsAssignableFrom(type))
            {
                var file = Path.Combine(AppContext.BaseDirectory, "Resources", path + ".json");
                if (!File.Exists(file)) return null;
                var so = ScriptableObject.CreateInstance(type);
                JsonUtility.OverwriteAsset(File.ReadAllText(file), so);
                result = so;
            }
            else result = Placeholder(type == typeof(Object) ? typeof(GameObject) : type, path);
            if (result != null) result.name = Path.GetFileName(path);
            loaded[(path, type)] = result;
            return result;
        }

        /// <summary>
        /// Gives a blank placeholder named after the path, while Unity returns the engine's own
        /// built-in asset.
        /// </summary>
        public static T GetBuiltinResource<T>(string path) where T : Object => (T)Placeholder(typeof(T), path);
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
            => PlayerLoop.FindAll(typeof(T), true).OfType<T>().Concat(loaded.Values.OfType<T>()).Distinct().ToArray();

        // Art the project does not ship: a blank object of the asked type (a prefab is an empty GameObject asset).
        static Object Placeholder(Type type, string path)
        {
            if (type == typeof(GameObject)) return GameObject.NewAsset(Path.GetFileName(path));
            if (typeof(Component).IsAssignableFrom(type)) return GameObject.NewAsset(Path.GetFileName(path)).AddComponent(type);
            var ctor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            var obj = ctor != null ? (Object)ctor.Invoke(null) : (Object)RuntimeHelpers.GetUninitializedObject(type);
            obj.name = Path.GetFileName(path);
            return obj;
        }

        internal static void Clear() => loaded.Clear();
    }
}
