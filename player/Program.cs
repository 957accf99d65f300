using System;
using System.Globalization;
using System.IO;
using Belvavio.UI.Boot;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Belvavio.Player
{
    /// The start: plays the host's part. Usage: dotnet run --project player [seconds] [data folder]
    /// It opens the boot scene Belvavio_Boot holding one GameObject with BootFlow, as the boot scene
    /// does, and steps frames for the seconds given, printing the log.
    public static class Program
    {
        public static int Main(string[] args)
        {
            float seconds = args.Length > 0 ? float.Parse(args[0], CultureInfo.InvariantCulture) : 5f;
            EngineHost.PersistentDataPath = args.Length > 1 ? args[1] : Path.Combine(Path.GetTempPath(), "belvavio-player");
            Console.WriteLine("Belvavio — data in " + EngineHost.PersistentDataPath);

            EngineHost.Boot("Belvavio_Boot", () =>
            {
                SceneManager.sceneLoaded += (scene, mode) => Console.WriteLine("Scene loaded: " + scene.name);
                new GameObject("BootFlow").AddComponent<BootFlow>();
            });
            EngineHost.Run(seconds);
            Console.WriteLine("Scene: " + SceneManager.GetActiveScene().name);
            EngineHost.Shutdown();
            return 0;
        }
    }
}
