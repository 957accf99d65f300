/*
 * Turns a wild monster's remaining HP fraction and its level lead over the Tamer into a capture
 * probability clamped to Min..Max, and Roll succeeds when a caller-supplied random number in [0,1)
 * falls below that probability.
 */
using System;

namespace Belvavio.Core.Party
{
    /// <summary>โอกาสจับมอน — ยิ่ง HP เหลือน้อยยิ่งจับง่าย, มอนเลเวลสูงกว่า Tamer
    /// จับยากขึ้น; ผลจำกัดอยู่ในช่วง Min..Max</summary>
    public static class CaptureRules
    {
        public const float Min = 0.05f;
        public const float Max = 0.95f;

        public static float Chance(float hp01, int wildLevel, int tamerLevel)
        {
            float low = 1f - Clamp01(hp01);
            // At half HP this gives 0.15 + 0.75 × 0.5^1.2 ≈ 0.48, and at full HP it gives 0.15.
            float chance = 0.15f + 0.75f * (float)Math.Pow(low, 1.2);
            int overLevel = wildLevel - tamerLevel;
            if (overLevel > 0) chance -= 0.05f * overLevel; // มอนเลเวลสูงกว่า = ยากขึ้น
            return chance < Min ? Min : (chance > Max ? Max : chance);
        }

        public static bool Roll(float hp01, int wildLevel, int tamerLevel, double random01)
        {
            return random01 < Chance(hp01, wildLevel, tamerLevel);
        }

        private static float Clamp01(float v) => v < 0f ? 0f : (v > 1f ? 1f : v);
    }


}
