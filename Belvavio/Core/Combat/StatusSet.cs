using System.Collections.Generic;

namespace Belvavio.Core.Combat
{
    /// <summary>
    /// สถานะชั่วคราวบนนักรบ: <b>เชียร์</b> (พลัง+ ความเร็ว),
    /// <b>ปราการ</b> (รับดาเมจน้อย), <b>อ่อนแรง</b> (โจมตีน้อย รับมาก ช้า) — หมดเวลาเอง
    /// กลไก + ตัวคูณเป็น pure logic ที่เทสได้
    /// </summary>
    public enum StatusKind { Cheer, Guard, Hex, Daze }

    /// <summary>
    /// Apply keeps at most one effect per kind. Effects of different kinds multiply, so Guard 0.6
    /// with Hex 1.30 gives 0.78 damage taken.
    /// </summary>
    public sealed class StatusSet
    {
        /// <summary>
        /// attack, damageTaken and speed are multipliers where 1 means no change. endsAt is an
        /// absolute time on the same clock as the now arguments.
        /// </summary>
        public struct Effect{ public StatusKind kind; public double attack, damageTaken, speed, endsAt; }
        readonly List<Effect> effects=new List<Effect>(4);
        /// <summary>จำนวนสถานะที่ติดอยู่ (รวมที่อาจหมดเวลาแล้ว — เรียก Prune ก่อนถ้าต้องการเฉพาะที่ยังมีผล)</summary>
        public int Count=>effects.Count;

        /// <summary>ให้สถานะ (ต่าง kind ซ้อนกันได้) — kind เดียวกันแทนที่ของเก่า กันสะสมไม่รู้จบ</summary>
        public void Apply(StatusKind kind,double attack,double damageTaken,double speed,double seconds,double now)
        {
            // Removing first means reapplying a kind refreshes its duration instead of stacking.
            // Two Cheers would otherwise give 1.30 × 1.30 = 1.69 attack.
            Remove(kind);
            effects.Add(new Effect{kind=kind,attack=attack,damageTaken=damageTaken,speed=speed,endsAt=now+seconds});
        }
        /// <summary>ให้สถานะตาม preset</summary>
        public void Apply(StatusPreset p,double now){ Apply(p.Kind,p.Attack,p.DamageTaken,p.Speed,p.Seconds,now); }

        /// <summary>ลบสถานะที่ตรง kind ออก — คืน true ถ้าเจอ</summary>
        public bool Remove(StatusKind kind)
        {
            // Stops at the first match, which is enough because Apply never leaves two entries of
            // one kind.
            for(int i=0;i<effects.Count;i++) if(effects[i].kind==kind){ effects.RemoveAt(i); return true; }
            return false;
        }
        /// <summary>ลบ effect ที่หมดเวลาแล้วออก — คืน true ถ้ามีที่ลบ</summary>
        public bool Prune(double now)
        {
            bool any=false;
            // Walks backwards so RemoveAt does not skip the element after a removed one. endsAt <=
            // now counts as expired, which mirrors the endsAt > now test in the multipliers.
            for(int i=effects.Count-1;i>=0;i--) if(effects[i].endsAt<=now){ effects.RemoveAt(i); any=true; }
            return any;
        }
        /// <summary>ล้างสถานะทั้งหมด</summary>
        public void Clear() { effects.Clear(); }
        /// <summary>ติดสถานะ kind นี้อยู่หรือไม่ (ยังไม่หมดเวลา)</summary>
        public bool Has(StatusKind kind,double now){ return Remaining(kind,now)>0; }
        /// <summary>เวลาที่เหลือของ kind นี้ (0 ถ้าไม่ติด/หมด)</summary>
        public double Remaining(StatusKind kind,double now){ foreach(var e in effects) if(e.kind==kind) return e.endsAt>now?e.endsAt-now:0; return 0; }

        /// <summary>ตัวคูณพลังโจมตี (เชียร์เพิ่ม / อ่อนแรงลด)</summary>
        public double AttackMultiplier(double now)   { double m=1; foreach(var e in effects) if(e.endsAt>now) m*=e.attack;     return m; }
        /// <summary>ตัวคูณดาเมจที่รับ (ปราการลด / อ่อนแรงเพิ่ม)</summary>
        public double DamageTakenMultiplier(double now)
        {
            // Expired effects that have not been pruned are skipped here, so the result is correct
            // without calling Prune.
            double m=1; foreach(var e in effects) if(e.endsAt>now) m*=e.damageTaken; return m;
        }
        /// <summary>ตัวคูณความเร็ว (อ่อนแรงช้าลง)</summary>
        public double SpeedMultiplier(double now)    { double m=1; foreach(var e in effects) if(e.endsAt>now) m*=e.speed;        return m; }
    }
}
