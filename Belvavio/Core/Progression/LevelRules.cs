/*
 * Static formulas for partner and Tamer EXP thresholds, the level-gap rule for earning EXP, level
 * caps tied to released form stages, bond point thresholds and a stat multiplier. The AddExp and
 * AddBond loops subtract these thresholds one level at a time. Partner EXP needs 28 at both level
 * 0 and level 1, and 60 at level 5. Bond level 0 needs 30 points and level 9 needs 165.
 * StatMultiplier(11) is 1.6.
 */
using System;
using Belvavio.Core.Eggs;
using Belvavio.Core.Forms;

namespace Belvavio.Core.Progression
{
    /// <summary>สูตรเลเวล/EXP/ความสนิท (Spec v2.0)</summary>
    public static class LevelRules
    {
        public const int TamerMaxLevel = 300;

        /// <summary>ส่วนต่างเลเวลสูงสุดระหว่างคู่หูกับศัตรูที่ยังได้ EXP</summary>
        public const int MaxLevelGap = 15;
        public const int MonsterAboveTamer = 5;
        public const int MaxBondLevel = 10;

        /// <summary>EXP ที่ต้องใช้จาก level ปัจจุบันไปเลเวลถัดไป:
        /// `20 + (8 * max(1, level))`</summary>
        public static int ExpToNext(int level) => 20 + (8 * Math.Max(1, level));

        /// <summary>EXP ของ Tamer ต่อเลเวล — แบ่งเป็นช่วงละ 10 เลเวล:
        /// `100 + 140 * block + 12 * block^2`</summary>
        public static int TamerExpToNext(int level)
        {
            // Levels 1–10 are block 0 (100 EXP), 11–20 are block 1 (252) and 21–30 are block 2
            // (428).
            int block = (Math.Max(1, level) - 1) / 10; // ช่วงละ 10 เลเวล
            return 100 + (140 * block) + (12 * block * block);
        }

        /// <summary>ได้ EXP เฉพาะเมื่อเลเวลห่างกันไม่เกิน MaxLevelGap</summary>
        public static bool ExpAllowed(int ownLevel, int enemyLevel) => Math.Abs(ownLevel - enemyLevel) <= MaxLevelGap;

        /// <summary>ปลด stage → เลเวลขั้นต่ำ</summary>
        public static int UnlockLevel(FormStage stage) => HatchRules.MinLevelForStage(stage);

        /// <summary>Spec v2.0 3.6/3.8: เลเวลเพดานขึ้นกับขั้นสูงสุดที่ปลดไว้
        /// (หนึ่งเลเวลก่อนถึงเลเวลปลดขั้นถัดไป)</summary>
        public static int LevelCap(FormStage highestReleased)
        {
            // Each cap is one below the unlock level of the next stage, so a monster stops just
            // short of it; any other stage, Ascended included, gets 75.
            switch (highestReleased)
            {
                case FormStage.Sprout: return UnlockLevel(FormStage.Bloom) - 1;
                case FormStage.Bloom: return UnlockLevel(FormStage.Apex) - 1;
                case FormStage.Apex: return UnlockLevel(FormStage.Resonance) - 1;
                case FormStage.Resonance: return UnlockLevel(FormStage.Ascended) - 1;
                default: return 75;
            }
        }

        /// <summary>แต้มสนิทที่ต้องใช้ไปความสนิทระดับถัดไป (Spec v2.0 3.10)</summary>
        public static int BondPointsToNext(int bondLevel) => 30 + (15 * Math.Max(0, bondLevel));

        /// <summary>ตัวคูณ stat ตามเลเวล: `1 + (0.06 * (level - 1))`</summary>
        public static float StatMultiplier(int level) => 1f + 0.06f * (Math.Max(1, level) - 1);
    }
}
