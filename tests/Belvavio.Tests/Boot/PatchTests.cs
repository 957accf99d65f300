/*
 * Runs the boot scene's patch view against a local HTTP server that answers every request with the
 * current manifest string, then checks the titles, buttons and saved content number the view
 * reaches. The constructor picks a free loopback port, starts the listener and a background loop
 * that serves manifest; Dispose closes the listener. Boot builds a PatchConfig with the manifest
 * URL and two store URLs, and sets the runtime platform in the prepare step. Tests change manifest
 * before a boot or between clicks to act out a content update, maintenance, a required app update
 * and the offline fallback.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Belvavio.Gameplay.Boot;
using Belvavio.UI.Boot;
using UnityEngine;
using Xunit;

namespace Belvavio.Tests.Boot
{
    public class PatchTests : IDisposable
    {
        readonly HttpListener http = new HttpListener();
        readonly string url;
        /// <summary>
        /// Volatile because the serving loop reads it on a pool thread while the test thread
        /// replaces it. "{}" is an empty manifest.
        /// </summary>
        volatile string manifest = "{}";
        PatchView patch;

        public PatchTests()
        {
            // Port 0 lets the OS choose a free port. The probe is stopped right away so
            // HttpListener can bind that same port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            http.Prefixes.Add(url);
            http.Start();
            Task.Run(async () =>
            {
                // Every request, whatever its path, gets the whole manifest as UTF-8. The loop
                // ends once the listener stops listening.
                while (http.IsListening)
                {
                    var c = await http.GetContextAsync();
                    var body = Encoding.UTF8.GetBytes(manifest);
                    await c.Response.OutputStream.WriteAsync(body);
                    c.Response.Close();
                }
            });
        }

        public void Dispose() => http.Close();

        void Boot(string manifestUrl, RuntimePlatform platform = RuntimePlatform.LinuxPlayer)
        {
            var config = ScriptableObject.CreateInstance<PatchConfig>();
            config.manifestUrl = manifestUrl;
            config.androidStoreUrl = "https://play.example/belvavio";
            config.iosStoreUrl = "https://apps.example/belvavio";
            // The platform is set in the prepare step, before the scene runs, so the store test
            // starts on the platform it asked for.
            BootScene.Flow(f => { patch = f.View<PatchView>("patch"); f.Set("config", config); }, _ => EngineHost.Platform = platform);
        }

        /// <summary>
        /// Polls for up to 10 s because the manifest fetch finishes on the listener's thread, not
        /// within one step.
        /// </summary>
        bool Shows(string title) => Play.Until(() => patch.Text("title") == title, 10f);

        [Fact]
        public void NewContentIsRecordedANewerAppSuggestedAndTheGameGoesOnUpToDate()
        {
            manifest = "{\"latestVersion\":\"1.1.0\",\"minVersion\":\"1.0.0\",\"contentVersion\":3}";
            Boot(url);
            EngineHost.Step(1);
            // After one step the version line shows content #0, because no content version has
            // been recorded yet.
            Assert.Equal("v1.0.0  ·  Game data #0", patch.Text("versionText"));
            Assert.True(Shows("New version")); // a newer app is only suggested
            Assert.Equal(("Update", "Later"), (patch.Text("primaryLabel"), patch.Text("secondaryLabel")));
            patch.Click("secondary");
            Assert.Equal("The game is up to date", patch.Text("status"));
            // The manifest's contentVersion of 3 is stored even though the app update was put off
            // with Later.
            Assert.Equal(3, PlayerPrefs.GetInt("belvavio.patch.content"));
            Assert.True(BootScene.Entered());
            Assert.Empty(Play.Errors);
        }

        [Fact]
        public void MaintenanceWaitsForRetry()
        {
            manifest = "{\"maintenance\":true,\"maintenanceMessage\":\"Back at noon\"}";
            Boot(url);
            Assert.True(Shows("Under maintenance"));
            Assert.Equal(("Back at noon", "Retry"), (patch.Text("status"), patch.Text("primaryLabel")));
            // A second of play with no click must leave maintenance showing. Only Retry fetches
            // again, and by then the manifest is empty.
            EngineHost.Run(1f);
            Assert.Equal("Under maintenance", patch.Text("title"));
            manifest = "{}";
            patch.Click("primary");
            Assert.True(BootScene.Entered());
        }

        [Fact]
        public void AppUpdateRequiredOpensThePlatformsStore()
        {
            manifest = "{\"minVersion\":\"1.2.0\",\"latestVersion\":\"1.2.0\"}";
            Boot(url, RuntimePlatform.IPhonePlayer);
            Assert.True(Shows("Update required"));
            Assert.Equal("Go to store", patch.Text("primaryLabel"));
            patch.Click("primary");
            // Changing the platform between clicks checks that the store URL is chosen at click
            // time, with one OpenURL per click.
            EngineHost.Platform = RuntimePlatform.Android;
            patch.Click("primary");
            Assert.Equal(new[] { "Application.OpenURL: https://apps.example/belvavio", "Application.OpenURL: https://play.example/belvavio" },
                Play.Log.FindAll(l => l.StartsWith("Application.OpenURL")));
            Assert.Equal("Go to store", patch.Text("primaryLabel"));
        }

        [Fact]
        public void NoManifestUrlOrNoServerPlaysOffline()
        {
            foreach (var manifestUrl in new[] { "", url })
            {
                // The first pass uses an empty URL, so no manifest is configured. The second pass
                // stops the listener, so the configured URL has no server behind it.
                if (manifestUrl != "") http.Stop();
                Boot(manifestUrl);
                Assert.True(Play.Until(() => patch.Text("status").StartsWith("Playing offline")));
                Assert.True(BootScene.Entered());
            }
        }
    }
}
