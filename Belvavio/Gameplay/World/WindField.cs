using UnityEngine;

namespace Belvavio.Gameplay.World
{
    /// <summary>
    /// One shared answer to "which way and how hard is the wind" — read by
    /// everything that moves: grass and foliage lean, flags and banners stream.
    /// <see cref="WeatherSystem"/> sets the base intensity; gusts come from a slow
    /// noise over the world so a whole windy meadow doesn't bend as one card — it ripples.
    /// </summary>
    public static class WindField
    {
        /// <summary>
        /// Used until WeatherSystem first calls SetBase; SetBase keeps it within 0..1.
        /// </summary>
        private static float baseStrength = 0.25f;

        // Called by WeatherSystem each frame; the rest call Strength(pos).
        public static void SetBase(float strength) { baseStrength = Mathf.Clamp01(strength); }

        /// <summary>Current ground-plane wind direction. Slowly backs, never snaps.</summary>
        public static Vector3 Direction
        {
            get
            {
                // Swings between -5° and 75°, with one full cycle every 2π/0.013 ≈ 483 s.
                float heading = 35f + Mathf.Sin(Time.time * 0.013f) * 40f;
                return Quaternion.Euler(0, heading, 0) * Vector3.forward;
            }
        }

        /// <summary>0..1+ at a point: the shared base times a drifting gust field.</summary>
        public static float Strength(Vector3 pos)
        {
            float gust = Mathf.PerlinNoise(pos.x * 0.03f + Time.time * 0.35f,
                                           pos.z * 0.03f + Time.time * 0.21f);
            // Perlin noise is mostly 0..1, so the gust factor is 0.6..1.4. At base 1 the strength
            // can reach about 1.4. A scale of 0.03 puts gust features roughly 33 units apart.
            return baseStrength * (0.6f + gust * 0.8f);
        }

        public static float Base => baseStrength;
    }
}
