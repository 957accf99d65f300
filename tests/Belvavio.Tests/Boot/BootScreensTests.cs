/*
 * Drives the boot scene's intro and loading screens through their UI fields. BootScene.Flow boots
 * Belvavio_Boot with English text set before any prepare step, and its build callback wires
 * screens onto the new BootFlow. View creates a screen, gives each GameObject field, and each
 * field of a component type from GameObject's assembly, a child named after the field, and stores
 * the screen in the named BootFlow field. Ui, Text and Click read those fields back, and Entered
 * waits for a scene to become active.
 */
using System;
using System.Reflection;
using Belvavio.UI.Boot;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace Belvavio.Tests.Boot
{
    /// The boot scene as it is wired: BootFlow and the screens it runs.
    static class BootScene
    {
        public static void Flow(Action<BootFlow> build, Action<string> prepare = null)
            => Play.Boot("Belvavio_Boot", () => build(new GameObject("BootFlow").AddComponent<BootFlow>()),
                dir => { Loc.Set(Language.English); prepare?.Invoke(dir); });

        /// A screen, inactive until the flow opens it, with a child for each UI field it names.
        public static T View<T>(this BootFlow flow, string field) where T : MonoBehaviour
        {
            var go = new GameObject(typeof(T).Name);
            // The screen is deactivated before it is added, so under Unity's rules its Awake and
            // OnEnable wait until activation, after the loop below has filled its fields.
            go.SetActive(false);
            var view = go.AddComponent<T>();
            foreach (var f in typeof(T).GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly))
            {
                var t = f.FieldType;
                if (t != typeof(GameObject) && !(typeof(Component).IsAssignableFrom(t) && t.Assembly == typeof(GameObject).Assembly)) continue;
                var child = new GameObject(f.Name, typeof(RectTransform));
                child.transform.SetParent(go.transform, false);
                // The child is created with a RectTransform, so a RectTransform field gets that
                // existing one from GetComponent; any other type, such as Text, is added.
                f.SetValue(view, t == typeof(GameObject) ? child : child.GetComponent(t) ?? child.AddComponent(t));
            }
            // With a null flow the screen is built but wired into nothing.
            flow?.Set(field, view);
            return view;
        }

        public static T Ui<T>(this object view, string field) => (T)view.Get(field);
        public static string Text(this object view, string field) => view.Ui<Text>(field).text;
        public static void Click(this object view, string button) { view.Ui<Button>(button).onClick.Invoke(); EngineHost.Step(2); }
        public static bool Entered(string scene = "Belvavio_SecretForest", float seconds = 10f)
            => Play.Until(() => SceneManager.GetActiveScene().name == scene, seconds);
    }

    public class BootScreensTests
    {
        [Fact]
        public void IntroPlaysUntilATapSkipsItThenTheBootGoesOn()
        {
            IntroVideoView intro = null;
            BootScene.Flow(f => (intro = f.View<IntroVideoView>("intro")).Ui<UnityEngine.Video.VideoPlayer>("player").url = "intro.mp4");
            // Two steps are enough for the flow to have opened the intro, with the player's output
            // shown on the screen image.
            EngineHost.Step(2);
            Assert.True(intro.gameObject.activeSelf);
            Assert.NotNull(intro.Ui<RawImage>("screen").texture);
            EngineHost.Run(1.2f); // past the skip delay, before the stalled-video watchdog
            new UnityEngine.InputSystem.InputTestFixture().Press(UnityEngine.InputSystem.Keyboard.current.anyKey);
            Assert.True(BootScene.Entered(seconds: 0.8f)); // the tap skips it
            // This log line would mean the watchdog ended the video, so its absence shows the tap
            // did the skipping.
            Assert.DoesNotContain("Intro video did not advance; skipped.", Play.Log);
            Assert.Empty(Play.Errors);

            BootScene.Flow(f => f.View<IntroVideoView>("intro")); // no clip or URL: over at once
            Assert.True(BootScene.Entered(seconds: 0.1f));
        }

        [Fact]
        public void LoadingShowsProgressAndATipThenEntersTheWorld()
        {
            LoadingView loading = null;
            BootScene.Flow(f => loading = f.View<LoadingView>("loading"));
            // Waits until the percent label holds something other than empty or "0%", so loading
            // has visibly moved.
            Assert.True(Play.Until(() => loading.Text("percent") is { Length: > 0 } p && p != "0%"));
            Assert.Equal("Loading the world of Belvavio...", loading.Text("status"));
            Assert.NotEmpty(loading.Text("tip"));
            Assert.True(Play.Until(() => loading.Text("status") == "Entering the world..."));
            // At 100% the boot scene is still active: the entering status comes before the switch
            // to the world.
            Assert.Equal(("100%", "Belvavio_Boot"), (loading.Text("percent"), SceneManager.GetActiveScene().name));
            Assert.True(BootScene.Entered());
            Assert.Empty(Play.Errors);
        }
    }
}
