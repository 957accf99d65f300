namespace Belvavio.Core.Combat
{
    /// <summary>
    /// พรีเซ็ตสถานะ: ชนิด, ตัวคูณโจมตี, ตัวคูณดาเมจที่รับ, ตัวคูณความเร็ว, ระยะเวลา (วินาที)
    /// </summary>
    public readonly struct StatusPreset
    {
        public readonly StatusKind Kind;
        public readonly double Attack,DamageTaken,Speed,Seconds;
        /// <summary>
        /// Argument order is kind, attack, damageTaken, speed, seconds, and StatusSet.Apply reads
        /// them in that order.
        /// </summary>
        public StatusPreset(StatusKind kind,double attack,double damageTaken,double speed,double seconds){ Kind=kind;Attack=attack;DamageTaken=damageTaken;Speed=speed;Seconds=seconds; }
    }

    /// <summary>
    /// สถานะ Support ของ Tamer: เชียร์ = ตีแรงขึ้น+ไว, ปราการ = รับดาเมจน้อยลง, อ่อนแรง = debuff (ตีเบา รับแรง ช้า)
    /// </summary>
    public static class TamerSupportRules
    {
        /// <summary>
        /// Cheer gives 1.30 attack and 1.15 speed for 12 seconds and leaves damage taken unchanged.
        /// </summary>
        public static readonly StatusPreset Cheer=new StatusPreset(StatusKind.Cheer,1.30,1.0,1.15,12); // เชียร์ = ฮึกเหิม (ตีแรงขึ้น+ไว)
        public static readonly StatusPreset Guard=new StatusPreset(StatusKind.Guard,1.0,0.6,1.0,10); // ปราการ = ป้องกัน
        public static readonly StatusPreset Hex=new StatusPreset(StatusKind.Hex,0.75,1.30,0.6,10); // อ่อนแรง = debuff

        /// <summary>
        /// Any kind that is not Guard or Hex, Daze included, gets the Cheer preset.
        /// </summary>
        public static StatusPreset For(StatusKind kind) { return kind==StatusKind.Guard?Guard:(kind==StatusKind.Hex?Hex:Cheer); }
        /// <summary>ป้าย UI ของสถานะ (แปลผ่าน Loc.T)</summary>
        public static string Label(StatusKind kind) { return kind==StatusKind.Guard?Loc.T("ปราการ!","Guard!"):(kind==StatusKind.Hex?Loc.T("อ่อนแรง!","Weakened!"):kind==StatusKind.Daze?Loc.T("มึนงง!","Dazed!"):Loc.T("ฮึกเหิม!","Fired up!")); }
        /// <summary>สัดส่วน HP ที่เชียร์ฮีล</summary>
        public const double CheerHealFraction=0.12;
        /// <summary>
        /// Only Hex counts as a debuff. Daze does not.
        /// </summary>
        public static bool IsDebuff(StatusKind kind) { return kind==StatusKind.Hex; }
    }
}
