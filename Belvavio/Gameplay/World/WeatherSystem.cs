using System;
using UnityEngine;
using Belvavio.Core.World;

namespace Belvavio.Gameplay.World
{
    /// <summary>
    /// The world's weather: picks the next one from the schedule whenever the
    /// current one's in-game hours run out, and cross-fades between weathers so the
    /// sky mood, fog and particles never snap. Mood consumers just read
    /// <see cref="Current"/> and <see cref="Weight"/>; the wind base of <see cref="WindField"/>
    /// is set from here. Sits in the scene next to WorldClock.
    /// </summary>
    [DefaultExecutionOrder(-40)]
    public class WeatherSystem : MonoBehaviour
    {
        public static WeatherSystem Instance { get; private set; }

        [SerializeField] private bool automatic = true;
        [SerializeField, Tooltip("Seconds to cross-fade between weathers")] private float transitionSeconds = 8f;
        [SerializeField] private Weather startWeather;
        [SerializeField] private int seed = 7;

        /// <summary>
        /// Per-weather wind level, indexed by weather: Clear breathes, a storm howls.
        /// </summary>
        private static readonly float[] WindByWeather = { 0.25f, 0.4f, 0.55f, 1f, 0.08f, 0.6f };

        /// <summary>
        /// One slot per Weather value. (int)Weather is used as the index, so the enum values must
        /// run 0..n-1.
        /// </summary>
        private readonly float[] weights = new float[Enum.GetValues(typeof(Weather)).Length];
        private WeatherSchedule schedule;
        private float hoursLeft;
        /// <summary>
        /// -1 means no clock reading yet, so the first Update only records the hour and does not
        /// count down.
        /// </summary>
        private float lastHours = -1f;
        public Weather Current { get; private set; }
        /// <summary>Fires once per change of <see cref="Current"/>.</summary>
        public event Action<Weather> Changed;

        /// <summary>0..1 blend of one weather right now (asking Current answers a different question).</summary>
        public float Weight(Weather w) => weights[(int)w];

        /// <summary>How much of the sky is covered right now. Lighting reads this to
        /// dim the sun: storms at full force, rain, cloud and fog less.</summary>
        public float Overcast => Mathf.Clamp01(weights[(int)Weather.Cloudy] * 0.6f
                                               + weights[(int)Weather.Rain] * 0.85f
                                               + weights[(int)Weather.Storm] * 1f
                                               + weights[(int)Weather.Fog] * 0.5f);

        /// <summary>What is actually hitting the ground right now: rain and storm
        /// count, fog and cloud do not.</summary>
        public float Wetness => Mathf.Clamp01(weights[(int)Weather.Rain] + weights[(int)Weather.Storm]);

        private void Awake()
        {
            Instance = this;
            schedule = new WeatherSchedule(seed);
            Current = startWeather;
            // Starts fully in the start weather with no fade at boot.
            weights[(int)Current] = 1f;
            hoursLeft = schedule.NextDurationHours();
        }

        private void OnDestroy()
        {
            // Scene change: drop the singleton only if it is still us — a dying
            // scene must not clobber the new one's instance.
            if (Instance == this) Instance = null;
        }

        /// <summary>Switch to a weather now and draw a fresh duration for it.</summary>
        public void Force(Weather w)
        {
            // Forcing the current weather does nothing: no fresh duration and no Changed event.
            if (w == Current) return;
            Current = w;
            hoursLeft = schedule.NextDurationHours();
            Changed?.Invoke(w);
        }

        /// <summary>Skip ahead by hand (a debug aid or a scene cutscene).</summary>
        public void Next()
        {
            var c = WorldClock.Instance;
            // With no clock, the schedule is asked as if it were night.
            Force(schedule.Next(Current, c != null ? c.Phase : DayPhase.Night));
        }

        private void Update()
        {
            var clock = WorldClock.Instance;
            if (automatic && clock != null)
            {
                if (lastHours >= 0f)
                {
                    float step = clock.Hours - lastHours;
                    // A drop of more than 12 hours is taken as passing midnight. With 24 hours a
                    // day, 23.5 → 0.5 gives −23 + 24 = 1 hour.
                    if (step < -12f) step += WorldTime.HoursPerDay; // day wrap
                    // Smaller backward jumps, such as the clock being set back, are ignored rather
                    // than refunded.
                    if (step > 0f) hoursLeft -= step;
                }
                lastHours = clock.Hours;
                // If the schedule returns the current weather, Force returns early and hoursLeft
                // stays ≤ 0, so Next is asked again next frame.
                if (hoursLeft <= 0f) Next();
            }

            // Per-frame weight step; a full 0→1 fade takes transitionSeconds. The 0.1 s floor
            // keeps a zero setting from dividing by zero. At 8 s and 60 fps, k ≈ 0.0021.
            float k = Time.deltaTime / Mathf.Max(0.1f, transitionSeconds);
            float wind = 0f;
            for (int i = 0; i < weights.Length; i++)
            {
                // When fading from a settled weather, the old one falls at the same rate the new
                // one rises, so the weights sum to 1 throughout.
                weights[i] = Mathf.MoveTowards(weights[i], i == (int)Current ? 1f : 0f, k);
                wind += weights[i] * WindByWeather[i];
            }
            WindField.SetBase(wind);
        }
    }
}
