/*
 * Picks weather with a seeded Random. Next draws a weighted choice from the phase's weights after
 * zeroing the current weather's weight, and NextDurationHours draws a length. The same seed and
 * the same call order repeat the same sequence.
 */
using System;

namespace Belvavio.Core.World
{
    /// <summary>น้ำหนักโอกาสอากาศรายช่วงเวลา (ไม่การันตีอะไร = "น่าเกิดสูง/ต่ำ")</summary>
    public sealed class WeatherSchedule
    {
        private readonly Random rng;

        public WeatherSchedule(int seed)
        {
            rng = new Random(seed);
        }

        /// <summary>สุ่ม weather แบบถ่วงน้ำหนัก — ไม่คืนตัวเดิม (บังคับเปลี่ยน ไม่ค้าง)</summary>
        public Weather Next(Weather current, DayPhase phase)
        {
            var w = Weights(phase);
            // กันคืนตัวเดิม — เปลี่ยนไปทันที
            w[(int)current] = 0f;
            float total = 0f;
            foreach (var v in w) total += v;
            // Example: at Night with Clear current the weights are {0,22,14,5,6,4}, total 51. A
            // draw of r = 20 passes Clear and lands on Cloudy, since 20 − 22 = −2.
            double r = rng.NextDouble() * total;
            for (int i = 0; i < w.Length; i++)
            {
                r -= w[i];
                // The weight check keeps a zero-weight entry, the current one included, from being
                // picked when r is exactly 0.
                if (r <= 0d && w[i] > 0f) return (Weather)i;
            }

            return Weather.Clear; // กันพลาด floating point
        }

        /// <summary>ระยะเวลาอากาศปกติ (ชม.) — cut-scene หรือ event caller set duration เอง</summary>
        public float NextDurationHours()
        {
            // Uniform in [2, 6) hours.
            return 2f + (float)rng.NextDouble() * 4f; // 2-6 ชม.
        }

        // น้ำหนักรวม ~100 ต่อช่วง — Clear ยังเป็นหลัก
        public static float[] Weights(DayPhase phase)
        {
            //            Clear Cloudy Rain Storm Fog PetalBreeze
            var w = new float[] { 40, 22, 14, 5, 6, 13 };
            // A fresh array is built on each call, so Next can zero an entry without affecting
            // later calls. Noon, Afternoon and Evening keep the base weights.
            switch (phase)
            {
                case DayPhase.Dawn: // หมอกยามรุ่งอรุณมากขึ้น
                    w[(int)Weather.Fog] = 22;
                    break;
                case DayPhase.Morning: // หมอกมากขึ้น + สายลมแสงละอองร่าเริงยามเช้า
                    w[(int)Weather.Fog] = 12;
                    w[(int)Weather.PetalBreeze] = 16;
                    break;
                case DayPhase.Night: // สายลมแสงละอองน้อยลง ฟ้าแจ่มใสมากขึ้น
                    w[(int)Weather.PetalBreeze] = 4;
                    w[(int)Weather.Clear] = 48;
                    break;
                case DayPhase.Dusk:
                    w[(int)Weather.PetalBreeze] = 6;
                    break;
            }

            return w;
        }
    }
}
