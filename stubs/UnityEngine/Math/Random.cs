// Stand-in for UnityEngine's Random (Unity is not available here): a real pseudo-random source, only the members the project calls, and InitState for a repeatable run.
using System;

namespace UnityEngine
{
    public static class Random
    {
        static System.Random rng = new System.Random();

        public static void InitState(int seed) => rng = new System.Random(seed);

        /// 0..1, both ends included.
        public static float value => rng.Next(0, 0x1000001) / (float)0x1000000;

        /// min..max, both ends included.
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;

        /// min..max-1 (max excluded); min when the range is empty.
        public static int Range(int minInclusive, int maxExclusive)
        {
            if (minInclusive == maxExclusive) return minInclusive;
            if (maxExclusive > minInclusive) return (int)(minInclusive + (long)(rng.NextDouble() * ((long)maxExclusive - minInclusive)));
            return (int)(minInclusive - (long)(rng.NextDouble() * ((long)minInclusive - maxExclusive)));
        }

        /// Uniform point in the unit disc.
        public static Vector2 insideUnitCircle
        {
            get
            {
                float angle = (float)(rng.NextDouble() * 2.0 * Math.PI);
                float radius = MathF.Sqrt(value);
                return new Vector2(MathF.Cos(angle) * radius, MathF.Sin(angle) * radius);
            }
        }

        /// Uniform point on the unit sphere's surface.
        public static Vector3 onUnitSphere
        {
            get
            {
                float z = Range(-1f, 1f);
                float angle = (float)(rng.NextDouble() * 2.0 * Math.PI);
                float r = MathF.Sqrt(MathF.Max(0f, 1f - z * z));
                return new Vector3(r * MathF.Cos(angle), r * MathF.Sin(angle), z);
            }
        }

        /// Uniform point in the unit ball.
        public static Vector3 insideUnitSphere => onUnitSphere * MathF.Cbrt(value);
    }
}
