using Belvavio.Gameplay.Audio;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Belvavio.Tests.World
{
    public class MusicTests
    {
        static bool Has(string name) => GameObject.Find(name) != null;

        // No MusicLibrary asset ships (Resources holds no data file for it), so the map scores stay silent.
        [Fact]
        public void EachMapGetsItsOwnScoreAndStaysSilentWithoutTheMusicLibrary()
        {
            Play.Boot("Belvavio_Capital");
            EngineHost.Step(40);
            Assert.True(Has("~CityMusic") && !Has("~ForestMusic"));
            foreach (var map in new[] { "Belvavio_SecretForest", "Belvavio_Volcano" })
            {
                SceneManager.LoadScene(map);
                EngineHost.Step(40);
                Assert.True(Has("~ForestMusic") && !Has("~CityMusic"));
            }
            Assert.Null(GameAudio.CurrentMusic);
            Assert.Empty(Play.Errors);
        }

        [Fact]
        public void GameAudioCrossfadesAndKeepsTheVolumesAcrossARestart()
        {
            string dir = Play.Boot("Belvavio_Capital");
            AudioClip day = AudioClip.Create("day", 44100, 1, 44100, false), night = AudioClip.Create("night", 44100, 1, 44100, false);
            GameAudio.PlayMusic(day, 1f);
            EngineHost.Run(1.1f);
            var music = GameObject.Find("~GameAudio").GetComponents<AudioSource>();
            GameAudio.PlayMusic(night, 2f);
            EngineHost.Run(1f);
            Assert.True(music[0].isPlaying && music[1].isPlaying && music[0].volume is > 0.1f and < 0.7f && music[1].volume is > 0.1f and < 0.7f);
            EngineHost.Run(1.1f);
            GameAudio.PlayMusic(night);
            EngineHost.Step();
            Assert.Equal((false, night, 0.8f), (music[1].isPlaying, music[0].clip, music[0].volume));

            GameAudio.MusicVolume = 0.5f;
            GameAudio.SfxVolume = 0.3f;
            Assert.Equal(0.5f, music[0].volume);
            Application.Quit();
            Play.Boot("Belvavio_Capital", null, _ => EngineHost.PersistentDataPath = dir);
            Assert.Equal((0.5f, 0.3f), (GameAudio.MusicVolume, GameAudio.SfxVolume));
            Assert.Empty(Play.Errors);
        }
    }
}
