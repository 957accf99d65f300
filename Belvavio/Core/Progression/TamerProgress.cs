using System;

namespace Belvavio.Core.Progression
{
    /// <summary>Tamer EXP/level – เพดานเลเวล 1-300</summary>
    [Serializable]
    public class TamerProgress
    {
        public int level = 1; // เพดาน 300 — Spec 3.6
        public int exp; // ภายในเลเวล — ล้น level up ต่อ

        /// <summary>เพิ่ม EXP → คืนจำนวน level ที่ level up (ใช้ส่งกลับ guide สำหรับ cue เสียง)</summary>
        public int AddExp(int amount)
        {
            if (amount <= 0 || level >= LevelRules.TamerMaxLevel) return 0;
            int gained = 0;
            exp += amount;
            while (level < LevelRules.TamerMaxLevel && exp >= LevelRules.TamerExpToNext(level))
            {
                exp -= LevelRules.TamerExpToNext(level);
                level += 1;
                gained += 1;
            }

            // At the cap any leftover EXP is thrown away, so exp stays 0 at TamerMaxLevel and
            // later AddExp calls return 0 without touching it.
            if (level >= LevelRules.TamerMaxLevel) exp = 0;
            return gained;
        }
    }
}
