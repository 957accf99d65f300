/*
 * Picks and records boss rewards with a per-boss win count and last-reward day kept in the save.
 * For chooses the tier from the wins and day that Lookup reports, compared against a ThaiDay
 * number, which shifts UTC by seven hours before dividing into whole days. Record adds one win and
 * takes the tier For returned, so a repeat win keeps the stored day. Saves holding only a single
 * total for sperm_cell are read through stats.bosses and bossDay until Record moves that total
 * into its own row.
 */
using System;
using Belvavio.Core.Save;

namespace Belvavio.Core.Boss
{
    /// <summary>
    /// รางวัลบอส: ชนะครั้งแรก > รายวัน > ชนะซ้ำวันเดิม — บันทึก wins/day ต่อบอส
    /// core ล้วน ไม่ต้อง reference Unity (test ได้) — วันเกม = UTC+7 (ไทย) ไม่ใช่ DateTime.UtcNow ตรงๆ
    /// </summary>
    public static class BossRewards
    {
        /// <summary>บอสสนามใหญ่</summary>
        public const string SpermCell="sperm_cell";
        /// <summary>บอสปากปล่อง</summary>
        public const string Pyroclast="pyroclast";
        public const int MinFightSeconds=25;

        /// <summary>เลขวันเกม (UTC+7) นับจาก epoch</summary>
        public static int ThaiDay(DateTime utc){ return (int)Math.Floor(((utc-new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc)).TotalMilliseconds+25200000d)/86400000d); }

        /// <summary>อ่าน wins/day ของบอสจาก save (bossRecords · fallback ค่ารวมเดิม stats.bosses/bossDay ของสนามใหญ่)</summary>
        public static void Lookup(SaveData d, string bossId, out int wins, out int day)
        {
            wins=0; day=0;
            if(d==null) return;
            if(d.bossRecords!=null) foreach(var r in d.bossRecords) if(r.id==bossId){ wins=r.wins; day=r.day; return; }
            // Only sperm_cell falls back to the legacy totals; other bosses without a row stay at
            // 0 wins, day 0, which For treats as a first win.
            if(bossId==SpermCell){ wins=d.stats!=null?d.stats.bosses:0; day=d.bossDay; }
        }

        /// <summary>บันทึกชัย (+1) และวันของบอส — tier "repeat" คงวันเดิมไว้</summary>
        public static void Record(SaveData d, string bossId, string tier, int today)
        {
            // Unlike Lookup, Record needs a non-null save, since d is dereferenced here.
            if(d.bossRecords==null) d.bossRecords=new System.Collections.Generic.List<BossRecord>();
            // ย้ายตัวนับรวมเดิม (stats.bosses) ของสนามใหญ่เข้าเป็นแถวต่อบอส ก่อนบวกด้านล่าง
            if(d.bossRecords.Find(r=>r.id==SpermCell)==null && d.stats!=null && d.stats.bosses>0)
                d.bossRecords.Add(new BossRecord{id=SpermCell,wins=d.stats.bosses,day=d.bossDay});
            Lookup(d,bossId,out int wins,out int day);
            var row=d.bossRecords.Find(r=>r.id==bossId);
            if(row==null){ row=new BossRecord{id=bossId}; d.bossRecords.Add(row); }
            // Example: 3 wins stored on day 19800 and a repeat on day 19800 gives 4 wins, day
            // 19800; any tier string other than repeat stamps today.
            row.wins=wins+1; row.day=tier!="repeat"?today:day;
        }

        /// <summary>ตัดสิน tier+ของรางวัล: "first" = ยังไม่เคยชนะ · "daily" = ชัยแรกของวัน · "repeat" = ชนะซ้ำวันเดิม (ของเล็ก ไม่มี exp)</summary>
        public static BossReward For(string bossId, int wins, int bossDay, int today)
        {
            // Any id other than pyroclast, unknown ones too, gets the sperm_cell table below.
            if(bossId==Pyroclast)
            {
                if(wins<=0) return new BossReward{tier="first",gold=40000,exp=8000,items=new[]{"charm_storm_feather","hatch_catalyst","incubator_warmth"},counts=new[]{2,5,5}};
                if(bossDay!=today) return new BossReward{tier="daily",gold=5000,exp=1000,items=new[]{"hatch_catalyst","incubator_warmth"},counts=new[]{1,3}};
                return new BossReward{tier="repeat",gold=400,items=new string[0],counts=new int[0]};
            }
            if(wins<=0) return new BossReward{tier="first",gold=6000,exp=3000,items=new[]{"charm_storm_feather","hatch_catalyst"},counts=new[]{1,2}};
            if(bossDay!=today) return new BossReward{tier="daily",gold=1000,exp=400,items=new[]{"incubator_warmth"},counts=new[]{2}};
            return new BossReward{tier="repeat",gold=100,items=new string[0],counts=new int[0]};
        }
    }
    public struct BossReward { public int gold,exp; public string[] items; public int[] counts; public string tier; }
}
