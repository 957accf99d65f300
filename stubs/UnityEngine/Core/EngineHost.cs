// The host's part (Unity's player is not available here): the one entry that is not Unity's own. It runs the
// [RuntimeInitializeOnLoadMethod] hooks in Unity's order, opens the first scene, and steps frames. Shared by the
// start (player/) and the tests.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class EngineHost
    {
        /// Settings of the player that Unity would read from its build: where persistent data lives, the version,
        /// the platform and whether this is a debug build.
        public static string PersistentDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Belvavio");
        public static string Version = "1.0.0";
        public static RuntimePlatform Platform = RuntimePlatform.LinuxPlayer;
        public static bool IsDebugBuild;
        /// The device's network (Application.internetReachability): Cloud Code calls fail without one.
        public static NetworkReachability Reachability = NetworkReachability.ReachableViaLocalAreaNetwork;
        public static bool QuitRequested { get; internal set; }

        static List<MethodInfo> hooks;

        /// Starts the player: resets the engine, runs the hooks up to BeforeSceneLoad, opens <paramref name="firstScene"/>
        /// (index 0 of the build), lets <paramref name="buildScene"/> create what that scene holds, then runs the
        /// AfterSceneLoad hooks. Nothing has had a frame yet when it returns.
        public static void Boot(string firstScene, Action buildScene = null)
        {
            Shutdown();
            QuitRequested = false;
            Application.ResetEvents();
            PlayerPrefs.Reload();
            Resources.Clear();
            PlayerLoop.Clear();
            SceneManager.Reset();
            SceneManager.buildScenes.Clear();
            SceneManager.buildScenes.Add(firstScene);
            RunHooks(RuntimeInitializeLoadType.SubsystemRegistration);
            RunHooks(RuntimeInitializeLoadType.AfterAssembliesLoaded);
            RunHooks(RuntimeInitializeLoadType.BeforeSplashScreen);
            RunHooks(RuntimeInitializeLoadType.BeforeSceneLoad);
            SceneManager.Load(firstScene, LoadSceneMode.Single);
            buildScene?.Invoke();
            RunHooks(RuntimeInitializeLoadType.AfterSceneLoad);
        }

        /// Plays the given number of frames (each a fixed step of Time.fixedStep seconds).
        public static void Step(int frames = 1)
        {
            for (int i = 0; i < frames; i++) PlayerLoop.Frame();
        }

        /// Plays frames for the given seconds of game time, giving background work (a web request, a task) a moment
        /// of real time between frames.
        public static void Run(float seconds)
        {
            // Game time here never follows the clock: Run(1f) at the default step of 1/30 s plays
            // 30 frames, each moving Time by exactly one step however long it takes, unlike a
            // Unity player.
            int frames = (int)Math.Ceiling(seconds / Time.fixedStep);
            for (int i = 0; i < frames && !QuitRequested; i++) { PlayerLoop.Frame(); Thread.Sleep(1); }
        }

        /// Plays frames until the condition holds or the seconds run out; returns whether it holds.
        public static bool RunUntil(Func<bool> condition, float maxSeconds = 30f)
        {
            int frames = (int)Math.Ceiling(maxSeconds / Time.fixedStep);
            for (int i = 0; i < frames; i++)
            {
                if (condition()) return true;
                PlayerLoop.Frame();
                Thread.Sleep(1);
            }
            return condition();
        }

        /// Ends the session as the player's exit does: OnApplicationQuit, PlayerPrefs saved as Unity saves them when
        /// the player quits, then every object is destroyed.
        public static void Shutdown()
        {
            if (hooks != null)
            {
                PlayerLoop.SendToAll("OnApplicationQuit", null);
                PlayerPrefs.SaveOnQuit();
            }
            SceneManager.Reset();
        }

        static void RunHooks(RuntimeInitializeLoadType type)
        {
            hooks ??= FindHooks();
            foreach (var m in hooks.Where(m => m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>().loadType == type))
            {
                try { m.Invoke(null, null); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
            }
        }

        static List<MethodInfo> FindHooks()
        {
            var stubs = typeof(EngineHost).Assembly.GetName().Name;
            var found = new List<MethodInfo>();
            foreach (var file in Directory.GetFiles(AppContext.BaseDirectory, "*.dll"))
            {
                Assembly asm;
                try
                {
                    var name = AssemblyName.GetAssemblyName(file);
                    asm = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name.Name) ?? Assembly.Load(name);
                }
                catch (Exception) { continue; }
                if (asm.GetName().Name != stubs && !asm.GetReferencedAssemblies().Any(r => r.Name == stubs)) continue;
                foreach (var t in asm.GetTypes())
                    foreach (var m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (m.IsDefined(typeof(RuntimeInitializeOnLoadMethodAttribute), false) && !m.ContainsGenericParameters) found.Add(m);
            }
            return found;
        }
    }
}
