/*
 * Game-clock math on hours held as floats wrapped into [0, 24). It maps an hour to a day phase and
 * derives sun height with a sine. From sun height it computes daylight and golden-hour factors for
 * lighting. It also advances the clock from real seconds, formats HH:MM, and gives localized names
 * for phases and weather.
 */
using System;

namespace Belvavio.Core.World
{
    /// <summary>เวลาในเกม 24 ชม. — pure logic, ไม่มี Unity ให้ test ได้ใน core</summary>
    public static class WorldTime
    {
        public const float HoursPerDay = 24f;

        public static float Wrap(float hours)
        {
            // C# % keeps the sign of the dividend: -1 % 24 is -1, which is shifted to 23; 25
            // becomes 1.
            float h = hours % HoursPerDay;
            return h < 0f ? h + HoursPerDay : h;
        }

        public static DayPhase PhaseOf(float hours)
        {
            float h = Wrap(hours);
            // Night spans both ends of the day: before 05:00 and from 20:30 on.
            if (h < 5f) return DayPhase.Night;
            if (h < 7f) return DayPhase.Dawn;
            if (h < 11f) return DayPhase.Morning;
            if (h < 14f) return DayPhase.Noon;
            if (h < 17f) return DayPhase.Afternoon;
            if (h < 19f) return DayPhase.Evening;
            if (h < 20.5f) return DayPhase.Dusk;
            return DayPhase.Night;
        }

        /// <summary>ความสูงดวงอาทิตย์ -1..1: 06:00 ขึ้น=0, 12:00 จุดสุด=1, 18:00 ตก=0,
        /// 00:00 กลางคืน=-1</summary>
        public static float SunHeight(float hours)
        {
            // At 09:00 this gives sin(π/4) ≈ 0.71; at 00:00 it gives sin(−π/2) = −1.
            return (float)Math.Sin((Wrap(hours) - 6f) / 12f * Math.PI);
        }

        /// <summary>แสงกลางวัน 0..1 — เริ่มขึ้นก่อน sunrise นิดหน่อย (-0.12 ใต้ขอบฟ้า=มืด)
        /// ขึ้นเร็ว จางห่างหน่อย + smoothstep</summary>
        public static float Daylight(float hours)
        {
            // Maps sun height −0.12..0.30 onto 0..1, then applies smoothstep. Height 0 (06:00 or
            // 18:00) gives t ≈ 0.29, which is about 0.20 daylight.
            float t = Clamp01((SunHeight(hours) + 0.12f) / 0.42f);
            return t * t * (3f - 2f * t);
        }

        /// <summary>Golden Hour 0..1 — รุ่งอรุณ+พลบค่ำ (ดวงอาทิตย์ต่ำใกล้ขอบฟ้า)
        /// ใช้ปรับสีท้องฟ้าให้อบอุ่นกว่าเที่ยงตรง</summary>
        public static float GoldenHour(float hours)
        {
            float h = SunHeight(hours);
            // Peaks at height 0.12 and is zero once the height differs from that by 0.32 or more,
            // i.e. below −0.20 or above 0.44.
            return Clamp01(1f - Math.Abs(h - 0.12f) / 0.32f);
        }

        /// <summary>เดิน dayLengthMinutes นาทีจริง = 1 วันในเกม</summary>
        public static float Advance(float hours, float realSeconds, float dayLengthMinutes)
        {
            // A non-positive day length freezes the clock and only wraps the input.
            if (dayLengthMinutes <= 0f) return Wrap(hours);
            // A 24-minute day gives 24 / 1440 = 1/60 hour per real second, so one real minute is
            // one game hour.
            float hoursPerRealSec = HoursPerDay / (dayLengthMinutes * 60f);
            return Wrap(hours + realSeconds * hoursPerRealSec);
        }

        public static string Format(float hours)
        {
            float h = Wrap(hours);
            int hh = (int)h;
            int mm = (int)((h - hh) * 60f);
            // Covers float rounding that yields 60 minutes; the hour then rolls over, with 23
            // going to 0.
            if (mm >= 60)
            {
                mm = 0;
                hh = (hh + 1) % 24;
            }

            return hh.ToString("00") + ":" + mm.ToString("00");
        }

        public static string ThaiName(DayPhase p)
        {
            switch (p)
            {
                case DayPhase.Dawn: return Loc.T("รุ่งอรุณ", "Dawn");
                case DayPhase.Morning: return Loc.T("เช้า", "Morning");
                case DayPhase.Noon: return Loc.T("กลางวัน", "Noon");
                case DayPhase.Afternoon: return Loc.T("บ่าย", "Afternoon");
                case DayPhase.Evening: return Loc.T("เย็น", "Evening");
                case DayPhase.Dusk: return Loc.T("พลบค่ำ", "Dusk");
                default: return Loc.T("กลางคืน", "Night");
            }
        }

        public static string ThaiName(Weather w)
        {
            switch (w)
            {
                case Weather.Cloudy: return Loc.T("มีเมฆ", "Cloudy");
                case Weather.Rain: return Loc.T("ฝนตก", "Rain");
                case Weather.Storm: return Loc.T("พายุ", "Storm");
                case Weather.Fog: return Loc.T("หมอก", "Fog");
                case Weather.PetalBreeze: return Loc.T("สายลมแสงละออง", "Glow dust breeze");
                default: return Loc.T("แจ่มใส", "Clear");
            }
        }

        private static float Clamp01(float v)
        {
            return v < 0f ? 0f : (v > 1f ? 1f : v);
        }
    }
}
