/*
 * Describes Tamer careers as permanent bonuses, each with Thai and English texts and perk lines
 * unlocked at career levels, plus the rules that turn a career level into numbers. CareerCatalog
 * builds its three definitions once in its static constructor, CareerProgress is the serializable
 * per-career exp and level record, and CareerRules derives costs, caps and multipliers. For
 * example ExpToNext(1) is 65 and level 0 is treated as 1; LevelCap gives 1 for Tamer levels 0 to 3
 * and reaches 10 at 36. Perk thresholds in the catalog texts match the levels CareerRules tests,
 * so change both together.
 */
using System;
using System.Collections.Generic;

namespace Belvavio.Core.Careers
{
    /// <summary>
    /// ความคืบหน้าอาชีพของ Tamer — อาชีพ (Career) = บัฟถาวรของ Tamer แยกตามความเชี่ยวชาญ
    /// core ล้วน ไม่ต้อง reference Unity (test ได้)
    /// </summary>
    [Serializable]
    public class CareerProgress { public string id; public int exp; public int level=1; }

    /// <summary>
    /// Static definition of one career; each Th/En pair is passed to Loc.T by the matching
    /// localized getter.
    /// </summary>
    public sealed class CareerDef
    {
        public string id;
        public string teacher;
        public string nameTh,nameEn;
        /// <summary>
        /// The setter writes only the Thai field, so an initializer setting name and nameEn fills
        /// both languages.
        /// </summary>
        public string name { get=>Loc.T(nameTh,nameEn); set=>nameTh=value; }
        public string descTh,descEn;
        public string desc { get=>Loc.T(descTh,descEn); set=>descTh=value; }
        public string xpFromTh,xpFromEn;
        public string xpFrom { get=>Loc.T(xpFromTh,xpFromEn); set=>xpFromTh=value; }
        /// <summary>
        /// Adds to both lists together so perksEn stays index-aligned with perksTh; en may be left
        /// null.
        /// </summary>
        public void AddPerk(int level, string th, string en=null) { perksTh.Add(new KeyValuePair<int,string>(level,th)); perksEn.Add(en); }
        public List<KeyValuePair<int,string>> perks {
            // Builds a fresh list on every read, in insertion order rather than sorted by level,
            // so changing the result leaves the definition intact.
            get { var r=new List<KeyValuePair<int,string>>(perksTh.Count); for(int i=0;i<perksTh.Count;i++) r.Add(new KeyValuePair<int,string>(perksTh[i].Key,Loc.T(perksTh[i].Value,perksEn[i]))); return r; }
        }
        readonly List<KeyValuePair<int,string>> perksTh=new List<KeyValuePair<int,string>>();
        readonly List<string> perksEn=new List<string>(); // index ตรงกับ perksTh
    }

    public static class CareerCatalog
    {
        public const int MaxLevel=10;
        /// <summary>อาชีพแรก = ฟรี; อาชีพที่ 2 ขึ้นไป = 150</summary>
        public const int FirstCareerCost=0;
        public const int NextCareerCost=150;
        public static readonly List<CareerDef> All=new List<CareerDef>();
        /// <summary>
        /// Linear scan over All; returns the first matching id, or null for an unknown id.
        /// </summary>
        public static CareerDef Get(string id){ foreach(var c in All) if(c.id==id) return c; return null; }

        /// <summary>
        /// Runs once before CareerCatalog is first used; the id literals match the CareerIds
        /// constants.
        /// </summary>
        static CareerCatalog(){
            var h=new CareerDef{
                id="harmonist",name="ผู้ประสาน",nameEn="Harmonist",teacher="may", xpFrom="ใช้ เชียร์ / ปราการ ให้คู่หู",xpFromEn="Using Cheer / Guard on your partner",
                desc="ผู้ให้กำลังใจและปกป้องคู่หูในสนามรบ",descEn="Cheers on and protects partners in battle"};
            // These match CheerEnergyFactor 1.1 from level 1 and SupportCooldownFactor 0.9 at 5,
            // 0.8 at 8.
            h.AddPerk(1,"เชียร์ให้พลังวิวัฒน์ +10%", "Cheer gives +10% Evolve energy");
            h.AddPerk(5,"คูลดาวน์เชียร์/ปราการ −10%", "Cheer/Guard cooldown −10%");
            h.AddPerk(8,"คูลดาวน์เชียร์/ปราการ −20%", "Cheer/Guard cooldown −20%");
            All.Add(h);

            var b=new CareerDef{
                id="bondcatcher",name="นักล่าผูกพัน",nameEn="Bondcatcher",teacher="may", xpFrom="ใช้ Bond Capture (จับสำเร็จได้มากกว่า)",xpFromEn="Using Bond Capture (more for a successful capture)",
                desc="ผู้เชี่ยวชาญการผูกพันกับมอนสเตอร์ป่า",descEn="An expert at bonding with wild monsters"};
            // These match CaptureBonus 0.03 at 3 and 0.06 at 7, and CaptureSpFactor 0.8 at 5.
            b.AddPerk(3,"โอกาสจับ +3%", "Capture chance +3%");
            b.AddPerk(5,"SP ที่ใช้จับ −20%", "Capture SP cost −20%");
            b.AddPerk(7,"โอกาสจับ +6% (รวม)", "Capture chance +6% (total)");
            All.Add(b);

            var n=new CareerDef{
                id="nestkeeper",name="ผู้ดูแลไข่",nameEn="Nestkeeper",teacher="ren", xpFrom="ไข่ฟัก, ใช้ Warmth / Catalyst",xpFromEn="Hatching eggs, using Warmth / Catalyst",
                desc="ผู้ดูแลไข่และเครื่องฟัก ทำให้ไข่ฟักไวขึ้น",descEn="Cares for eggs and incubators so eggs hatch faster"};
            // These match WarmthFraction 0.55 from 1 and 0.65 from 7, and HatchTimeFactor 0.95 at
            // 3, 0.9 at 5.
            n.AddPerk(1,"Warmth ลดเวลาฟัก 55% (จาก 50%)", "Warmth cuts hatch time by 55% (up from 50%)");
            n.AddPerk(3,"เวลาฟักไข่ −5%", "Egg hatch time −5%");
            n.AddPerk(5,"เวลาฟักไข่ −10%", "Egg hatch time −10%");
            n.AddPerk(7,"Warmth ลดเวลาฟัก 65%", "Warmth cuts hatch time by 65%");
            All.Add(n);
        }
    }

    /// <summary>กฎอาชีพ (เลเวล/ค่าเรียน/ผลของ perk) — pure logic เทสได้</summary>
    public static class CareerRules
    {
        /// <summary>XP ที่ต้องใช้ขึ้นเลเวลถัดไปของอาชีพ</summary>
        public static int ExpToNext(int level) { return 40+25*Math.Max(1,level); }
        /// <summary>เพดานเลเวลอาชีพตามเลเวล Tamer (ทุก 4 เลเวล +1 · สูงสุด 10)</summary>
        public static int LevelCap(int tamerLevel) { return Math.Min(CareerCatalog.MaxLevel,1+Math.Max(0,tamerLevel)/4); }
        /// <summary>ค่าเรียนตามลำดับ: ใบแรกฟรี 0 · ใบที่ 2 ขึ้นไป 150 · careersAlreadyLearned=จำนวนอาชีพที่มีแล้ว</summary>
        public static int LearnCost(int careersAlreadyLearned) { return careersAlreadyLearned>0 ? CareerCatalog.NextCareerCost : CareerCatalog.FirstCareerCost; }
        /// <summary>สัดส่วนเวลาฟักที่ Warmth ลด: 50% · 55% @nestkeeper 1 · 65% @nestkeeper 7</summary>
        public static double WarmthFraction(int nestkeeper) { return nestkeeper>=7?0.65:(nestkeeper>=1?0.55:0.5); }
        /// <summary>ตัวคูณเวลาฟักไข่: −5% @nestkeeper 3 · −10% @nestkeeper 5</summary>
        public static double HatchTimeFactor(int nestkeeper) { return nestkeeper>=5?0.9:(nestkeeper>=3?0.95:1.0); }
        /// <summary>โอกาสจับเพิ่ม: +3% @bondcatcher 3 · +6% @bondcatcher 7</summary>
        public static double CaptureBonus(int bondcatcher) { return bondcatcher>=7?0.06:(bondcatcher>=3?0.03:0.0); }
        /// <summary>ตัวคูณ SP ที่ใช้จับ: −20% @bondcatcher 5</summary>
        public static double CaptureSpFactor(int bondcatcher) { return bondcatcher>=5?0.8:1.0; }
        /// <summary>ตัวคูณพลังวิวัฒน์จากเชียร์: +10% @harmonist 1</summary>
        public static double CheerEnergyFactor(int harmonist) { return harmonist>=1?1.1:1.0; }
        /// <summary>ตัวคูณคูลดาวน์เชียร์/ปราการ: −10% @harmonist 5 · −20% @harmonist 8</summary>
        public static double SupportCooldownFactor(int harmonist) { return harmonist>=8?0.8:(harmonist>=5?0.9:1.0); }
    }
}
