using System;

namespace Belvavio
{
    /// <summary>เลือกภาษาทั่วเกม — th คือภาษาหลัก en คือคำแปล (fallback ไป th เสมอถ้า
    /// คำแปลคำใดคำหนึ่งหาย ระบบนี้จะ graceful degrade เป็น "ไทยล้วน" เหมือนเดิม
    /// ไม่มีบั๊ก). NeoThai SDF มี Latin ครบอยู่แล้ว (ยืนยัน 12 ต.ค. 69) → ไม่ต้องสลับ font</summary>
    public static class Loc
    {
        public static Language Current { get; private set; } = Language.Thai;
        public static bool English => Current == Language.English;

        /// <summary>ยิงเมื่อเปลี่ยนภาษา — view ที่สร้าง text แบบ static จะ subscribe
        /// เพื่อเขียนข้อความใหม่</summary>
        public static event Action Changed;

        public static void Set(Language language)
        {
            // Setting the same language fires nothing, so subscribers rebuild text only on a real
            // change.
            if (language == Current) return;
            Current = language;
            Changed?.Invoke();
        }

        /// <summary>คืน (th, en) ตามภาษาปัจจุบัน — Thai คืน th เสมอ / English คืน en
        /// ถ้า en ว่าง/null ให้ th แทน (defensive: ปลอดภัยต่อข้อมูลที่ยังไม่แปล)</summary>
        public static string T(string th, string en)
        {
            // Thai mode returns th even when it is empty. English falls back to th only when en is
            // null or empty.
            if (Current != Language.English || string.IsNullOrEmpty(en)) return th;
            return en;
        }
    }
}
