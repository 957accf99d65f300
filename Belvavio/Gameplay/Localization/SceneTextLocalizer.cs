using System.Collections.Generic;

namespace Belvavio.Gameplay.Localization
{
    /// <summary>
    /// English of the Thai texts authored on scene objects (shop, gate and screen names).
    /// ข้อความในฉากเขียนเป็นไทย — ตอนเล่นภาษาอังกฤษคืนคำแปลจากตาราง ไม่มีในตารางคืนข้อความเดิม
    /// </summary>
    public static class SceneTextLocalizer
    {
        static readonly Dictionary<string, string> English = new Dictionary<string, string>
        {
            { "ร้านคู่หู", "Partner Shop" },
            { "ประตูวาปตะวันออก", "East Warp Gate" },
            { "กระเป๋า", "Bag" },
            { "ตัวละคร", "Character" },
            { "เมนู", "Menu" },
            { "ภารกิจ", "Quests" },
            { "กาชา", "Gacha" },
        };

        public static string Translate(string text)
        {
            // Thai play and empty text pass through unchanged.
            if (!Loc.English || string.IsNullOrEmpty(text)) return text;
            // Lookup trims the text, but a miss returns the original untrimmed text.
            return English.TryGetValue(text.Trim(), out var en) ? en : text;
        }
    }
}
