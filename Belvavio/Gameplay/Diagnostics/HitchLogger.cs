/*
 * Records frame-time spikes and scene loads in debug builds only, buffering them in memory and
 * rewriting a text file under the persistent data path. Boot creates one persistent object after
 * the first scene loads. Awake writes a device header and subscribes to game messages and scene
 * loads, and OnDestroy unsubscribes. Each Update logs a slow frame along with the latest game
 * message, then writes the whole buffer once three quiet seconds have passed since the last added
 * line; pausing the app also writes it.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;
using Belvavio.Gameplay.Save;

namespace Belvavio.Gameplay.Diagnostics
{
    /// <summary>
    /// Appends realtimeSinceStartup-stamped frame-time SPIKES and scene notes to hitch_log.txt
    /// under persistentDataPath — so a device stutter comes home as a file, not a memory.
    /// Every frame above SpikeMs is logged, up to MaxLines; the file is written 3 seconds after
    /// the last line and when the app is paused.
    /// </summary>
    public sealed class HitchLogger : MonoBehaviour
    {
        private const float SpikeMs = 50f;
        /// <summary>
        /// Caps the logged lines, not counting the header. Past it, Add drops lines and no longer
        /// schedules a write, so only a pause writes the file again.
        /// </summary>
        private const int MaxLines = 400;

        private readonly List<string> recent = new List<string>();
        private readonly StringBuilder file = new StringBuilder();
        private int lines;
        private float flushAt;
        private float worstSinceFlush;
        private string lastMessage = "";

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot()
        {
            if (!Debug.isDebugBuild)
            {
                return;
            }

            var go = new GameObject("~HitchLogger");
            DontDestroyOnLoad(go);
            go.AddComponent<HitchLogger>();
        }

        private static string PathOnDisk
        {
            get { return System.IO.Path.Combine(Application.persistentDataPath, "hitch_log.txt"); }
        }

        private void Awake()
        {
            file.AppendLine("Belvavio hitch log  v" + Application.version + "  " + SystemInfo.deviceModel
                            + "  gpu=" + SystemInfo.graphicsDeviceName + "  ram=" + SystemInfo.systemMemorySize
                            + "MB  target fps=" + Application.targetFrameRate);
            GameMessages.Posted += OnMessage;
            SceneManager.sceneLoaded += OnScene;
        }

        private void OnDestroy()
        {
            GameMessages.Posted -= OnMessage;
            SceneManager.sceneLoaded -= OnScene;
        }

        private void OnMessage(string text)
        {
            lastMessage = text;
        }

        private void OnScene(Scene s, LoadSceneMode m)
        {
            Add("scene loaded: " + s.name);
        }

        private void Add(string line)
        {
            if (lines >= MaxLines)
            {
                return;
            }

            file.AppendLine(Time.realtimeSinceStartup.ToString("F1") + "s  " + line);
            lines++;
            // Each new line pushes the write three seconds further out, so a burst of spikes ends
            // in a single write.
            flushAt = Time.realtimeSinceStartup + 3f;
        }

        private void Update()
        {
            float ms = Time.unscaledDeltaTime * 1000f;
            // Spikes count only after five seconds of real time since startup. A frame with an
            // unscaled delta of 0.062 then gives 62 ms and passes the 50 ms test.
            if (ms >= SpikeMs && Time.realtimeSinceStartup > 5f)
            {
                Add("SPIKE " + ms.ToString("F0") + "ms  scene=" + SceneManager.GetActiveScene().name
                    + "  lastMsg='" + lastMessage + "'  mem=" + (System.GC.GetTotalMemory(false) / 1048576) + "MB");
            }

            if (flushAt > 0 && Time.realtimeSinceStartup >= flushAt)
            {
                // Zero marks that no write is pending. The whole buffer is rewritten each time, so
                // the file holds everything logged since launch, and a write that throws is
                // ignored.
                flushAt = 0;
                try { System.IO.File.WriteAllText(PathOnDisk, file.ToString()); } catch { }
            }
        }

        private void OnApplicationPause(bool paused)
        {
            if (!paused)
            {
                return;
            }

            try { System.IO.File.WriteAllText(PathOnDisk, file.ToString()); } catch { }
        }
    }
}
