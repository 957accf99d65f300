using System;
using UnityEngine;
using Belvavio.Core.World;

namespace Belvavio.Gameplay.World
{
    /// <summary>
    /// The game clock: owns the hour, advances it, and fires when the phase
    /// changes. Scene-bound — no DontDestroyOnLoad, so the clock dies with its
    /// scene and nothing keeps a stale hour afterwards.
    /// </summary>
    [DefaultExecutionOrder(-50)] // read settled values the same frame
    public class WorldClock : MonoBehaviour
    {
        /// <summary>
        /// The most recently awakened clock wins.
        /// </summary>
        public static WorldClock Instance { get; private set; }

        [SerializeField, Range(0f, 24f)] private float startHour = 8f;
        [SerializeField, Tooltip("Real minutes per in-game day")]
        private float dayLengthMinutes = 24f;
        [SerializeField] private bool paused;

        public float Hours { get; private set; }
        public DayPhase Phase { get; private set; }
        public float Daylight => WorldTime.Daylight(Hours);
        public float Night => 1f - Daylight;
        public bool Paused { get => paused; set => paused = value; }

        public event Action<DayPhase> PhaseChanged;

        private void Awake()
        {
            // A clock from a newly loaded scene replaces this one here, and the old clock's
            // OnDestroy then leaves it alone.
            Instance = this;
            Hours = WorldTime.Wrap(startHour);
            Phase = WorldTime.PhaseOf(Hours);
        }

        private void OnDestroy()
        {
            // Same dying-scene guard as WeatherSystem: never clobber the new one.
            if (Instance == this) Instance = null;
        }

        /// <summary>Jump straight to an hour (e.g. after sleeping), firing the
        /// phase change if it crosses one.</summary>
        public void SetHour(float hours)
        {
            Hours = WorldTime.Wrap(hours);
            // A jump over several phases fires once with the final phase only. A jump back into
            // the same phase fires nothing.
            UpdatePhase();
        }

        private void Update()
        {
            // Scaled time, so a time scale of 0 also stops the clock.
            if (!paused)
                Hours = WorldTime.Advance(Hours, Time.deltaTime, dayLengthMinutes);
            UpdatePhase();
        }

        private void UpdatePhase()
        {
            DayPhase p = WorldTime.PhaseOf(Hours);
            // Fires only on a change, never for the starting phase, so subscribers should read
            // Phase when they subscribe.
            if (p == Phase) return;
            Phase = p;
            PhaseChanged?.Invoke(p);
        }
    }
}
