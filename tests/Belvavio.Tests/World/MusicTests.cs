/*
 * Checks music selection and GameAudio's two-source crossfading. The first test drives WorldClock,
 * the Tamer's position and scene loads, then polls which clip GameAudio reports as current. The
 * second test calls GameAudio directly. It inspects its two AudioSources on the ~GameAudio object
 * and checks that volume settings survive a reboot into the same data directory.
 */
using Belvavio.Gameplay.Audio;
using Belvavio.Gameplay.World;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using static Belvavio.Tests.World.Build;

namespace Belvavio.Tests.World
{
    public class MusicTests
    {
        /// <summary>
        /// This reads null, not an exception, while GameAudio has no current clip.
        /// </summary>
        static string Theme => GameAudio.CurrentMusic?.name;

        [Fact]
        public void EachMapPicksItsThemeByNightAndByTheTamersPlace()
        {
            WorldClock clock = null;
            GameObject tamer = null;
            Play.Boot("Belvavio_Capital", () =>
            {
                clock = Add<WorldClock>("Clock", "startHour", 12f);
                Add<SkyController>("Sky");
                tamer = new GameObject("Tamer");
            });
            Assert.True(Play.Until(() => Theme == "capital_day", 2f));
            clock.SetHour(0f);
            Assert.True(Play.Until(() => Theme == "capital_night", 2f));
            // At the same midnight hour only the Tamer's position changes. The switch to the wild
            // theme therefore comes from its place alone.
            tamer.transform.position = new Vector3(130f, 0f, 0f);
            Assert.True(Play.Until(() => Theme == "wild_fields", 2f));
            SceneManager.LoadScene("Belvavio_SecretForest");
            Assert.True(Play.Until(() => Theme == "secret_forest", 2f));
            Add<WorldClock>("Clock", "startHour", 0f);
            Add<SkyController>("Sky");
            Assert.True(Play.Until(() => Theme == "secret_forest_night", 2f));
            Assert.True(GameObject.Find("~ForestMusic") && !GameObject.Find("~CityMusic"));
            Assert.Empty(Play.Errors);
        }

        [Fact]
        public void GameAudioCrossfadesAndKeepsTheVolumesAcrossARestart()
        {
            string dir = Play.Boot("Belvavio_Boot");
            AudioClip day = AudioClip.Create("day", 44100, 1, 44100, false), night = AudioClip.Create("night", 44100, 1, 44100, false);
            GameAudio.PlayMusic(day, 1f);
            EngineHost.Run(1.1f);
            var music = GameObject.Find("~GameAudio").GetComponents<AudioSource>();
            GameAudio.PlayMusic(night, 2f);
            EngineHost.Run(1f);
            // One second into a two-second crossfade, both sources are playing. Neither volume has
            // reached either end of the fade.
            Assert.True(music[0].isPlaying && music[1].isPlaying && music[0].volume is > 0.1f and < 0.7f && music[1].volume is > 0.1f and < 0.7f);
            EngineHost.Run(1.1f);
            // Asking again, with no fade, for the clip that is already current leaves only the
            // first source playing. That source holds the night clip at 0.8.
            GameAudio.PlayMusic(night);
            EngineHost.Step();
            Assert.Equal((false, night, 0.8f), (music[1].isPlaying, music[0].clip, music[0].volume));

            GameAudio.MusicVolume = 0.5f;
            GameAudio.SfxVolume = 0.3f;
            // The music volume setting reaches the playing source at once, without a fade.
            Assert.Equal(0.5f, music[0].volume);
            // Set right before the player quits, with no PlayerPrefs.Save: quitting saves them, as Unity does.
            Play.Boot("Belvavio_Boot", null, _ => EngineHost.PersistentDataPath = dir);
            Assert.Equal((0.5f, 0.3f), (GameAudio.MusicVolume, GameAudio.SfxVolume));

            // Stopped in the middle of a crossfade, both themes fall silent.
            GameAudio.PlayMusic(day, 1f);
            EngineHost.Run(1.1f);
            GameAudio.PlayMusic(night, 2f);
            EngineHost.Run(1f);
            GameAudio.StopMusic(0.5f);
            EngineHost.Run(1f);
            // After the restart, the sources are looked up again instead of read from the array
            // taken before it.
            music = GameObject.Find("~GameAudio").GetComponents<AudioSource>();
            Assert.False(music[0].isPlaying || music[1].isPlaying);
            Assert.Empty(Play.Errors);
        }
    }
}
