using System.Collections.Generic;
using Belvavio.Gameplay.World;
using Belvavio.UI.HUD;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static Belvavio.Tests.World.Build;

namespace Belvavio.Tests.World
{
    public class ClockWeatherTests
    {
        [Fact]
        public void EveningTurnsToNightAndTheWeatherChangesOnTheClockChip()
        {
            Text time = null, weather = null;
            Light sun = null;
            Material lava = new Material(Shader.Find("Universal Render Pipeline/Lit"));
            Play.Boot("Belvavio_SecretForest", () =>
            {
                // A 0.5-minute day runs 24 h in 30 s. From 17:30 to 02:00 is 8.5 h, about 10.6 s,
                // inside the 20 s limit.
                Add<WorldClock>("Clock", "startHour", 17.5f, "dayLengthMinutes", 0.5f);
                Add<WeatherSystem>("Weather");
                Add<SkyController>("Sky", "sun", sun = Add<Light>("Sun"), "moon", Add<Light>("Moon"),
                    "rain", Add<ParticleSystem>("Rain"), "fireflies", Add<ParticleSystem>("Fireflies"));
                Add<ForestMood>("ForestMood");
                Add<VolcanoMood>("VolcanoMood");
                Add<MeshRenderer>("Lava").sharedMaterial = lava;
                GameObject.Find("Lava").AddComponent<LavaFlow>();
                Add<FountainWater>("Fountain", "water", new Renderer[] { Add<MeshRenderer>("Pool") });
                Add<WindSway>("Tree");
                Add<WindFlag>("Flag").transform.SetParent(new GameObject("Pole").transform);
                new GameObject("Tamer");
                Add<ClockChip>("ClockChip", "timeText", time = Add<Text>("Time"), "weatherText", weather = Add<Text>("WeatherText"), "icon", Add<Image>("Icon"));
            });
            EngineHost.Step();
            var seen = new HashSet<string>();
            // Drops the first seven characters of the time text and keeps the period name. Throws
            // if the text is shorter.
            Assert.True(Play.Until(() => { seen.Add(time.text.Substring(7)); seen.Add(weather.text); return time.text.StartsWith("02:"); }, 20f));

            // The set mixes period names and weather names; exactly these must appear between
            // 17:30 and 02:00.
            Assert.Equal(new HashSet<string> { "เย็น", "พลบค่ำ", "กลางคืน", "แจ่มใส", "หมอก" }, seen);
            Assert.False(sun.enabled);
            Assert.True(GameObject.Find("NightCharacterLight").GetComponentInChildren<Light>().enabled);
            // The lava offset is read through .material, which gives the renderer its own
            // instance.
            Assert.NotEqual(Vector2.zero, GameObject.Find("Lava").GetComponent<Renderer>().material.mainTextureOffset);
            Assert.Empty(Play.Errors);
        }
    }
}
