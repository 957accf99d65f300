using System;

namespace Belvavio.Core.Boot
{
    /// <summary>
    /// เทียบเวอร์ชัน (X.X.X) ทีละส่วนเป็นตัวเลข — core ล้วน ไม่ต้อง reference Unity (test ได้)
    /// </summary>
    public static class VersionCompare
    {
        /// <summary>-1 ถ้า a เก่ากว่า b · 0 เท่ากัน · 1 ถ้า a ใหม่กว่า — เทียบทีละส่วนเป็นตัวเลข (ไม่ใช่ string sort)</summary>
        public static int Compare(string a,string b)
        {
            // Null counts as empty, which compares like version 0.
            string[] pa=(a??"").Split('.'), pb=(b??"").Split('.');
            int n=Math.Max(pa.Length,pb.Length);
            for(int i=0;i<n;i++)
            {
                // A missing part counts as 0, so "1.2" equals "1.2.0". Parts compare as numbers,
                // so "1.10" is newer than "1.9". Part reads only leading digits and stops just
                // past 1,000,000 so a long part cannot overflow.
                int va=i<pa.Length?Part(pa[i]):0, vb=i<pb.Length?Part(pb[i]):0;
                if(va!=vb) return va<vb?-1:1;
            }
            return 0; // เท่ากัน
        }
        /// <summary>version เก่ากว่า than หรือไม่</summary>
        public static bool IsOlder(string version,string than) { return Compare(version,than)<0; }

        /// <summary>ตัวเลขนำหน้าของส่วนนั้น (เช่น "4-rc" → 4) · ไม่ขึ้นต้นด้วยตัวเลข → 0</summary>
        static int Part(string s) { int v=0; var t=s.Trim(); for(int i=0;i<t.Length;i++){ char c=t[i]; if(c<'0'||c>'9') break; v=v*10+(c-'0'); if(v>1000000) break; } return v; }
    }

    /// <summary>
    /// กฎชื่อ Tamer: ยาว 2-12 ตัว · อักษรไทย/ลาติน/ตัวเลข/เว้นวรรค/_ · ห้ามเว้นวรรคติดกัน
    /// </summary>
    public static class NameRules
    {
        /// <summary>
        /// The limits apply to the trimmed name, counted in UTF-16 chars, so a Thai mark counts as
        /// its own char.
        /// </summary>
        public const int MinLength=2, MaxLength=12;

        /// <summary>คืน null = ผ่าน · คืนข้อความ = ผิดพลาด</summary>
        public static string Validate(string name)
        {
            // Trim first so edge spaces neither count toward length nor trip the double space
            // check. Null behaves as empty.
            string s=(name??"").Trim();
            if(s.Length<MinLength) return Loc.T("ชื่อต้องยาวอย่างน้อย "+MinLength+" ตัวอักษร","Name must be at least "+MinLength+" characters");
            if(s.Length>MaxLength) return Loc.T("ชื่อยาวได้ไม่เกิน "+MaxLength+" ตัวอักษร","Name can be at most "+MaxLength+" characters");
            // The 0x0E00 to 0x0E7F range is the Thai block. It admits Thai vowel and tone marks
            // that IsLetterOrDigit rejects.
            foreach(char c in s) if(!(char.IsLetterOrDigit(c)||c=='_'||c==' '||(c>=0x0E00&&c<=0x0E7F))) return Loc.T("ใช้ได้เฉพาะตัวอักษร ตัวเลข เว้นวรรค และ _","Only letters, numbers, spaces and _ are allowed");
            // This runs after the character check, so its message only appears for names that are
            // otherwise valid.
            if(s.Contains("  ")) return Loc.T("ห้ามเว้นวรรคติดกัน","No double spaces");
            return null;
        }

        /// <summary>ตัดช่องว่างหัวท้าย (null → "")</summary>
        public static string Clean(string name) { return (name??"").Trim(); }
    }

    /// <summary>
    /// Patch manifest:
    /// <c>maintenance:true</c> ⇒ ปิดปรับปรุง
    /// <c>contentVersion &gt; installedContentVersion</c> = มีเนื้อหาใหม่
    /// <c>minVersion / latestVersion = "X.X.X"</c> = เทียบกับเวอร์ชันแอป
    /// </summary>
    [Serializable]
    public class PatchManifest
    {
        /// <summary>เวอร์ชันล่าสุด (X.X.X) — แอปที่เก่ากว่านี้แนะนำให้อัปเดต</summary>
        public string latestVersion="";
        /// <summary>เวอร์ชันต่ำสุดที่เล่นได้ (X.X.X) — แอปที่เก่ากว่านี้ต้องอัปเดตก่อน</summary>
        public string minVersion="";
        /// <summary>
        /// HasNewContent needs a strictly greater value, so an equal number means no new content.
        /// </summary>
        public int contentVersion;   // เวอร์ชันเนื้อหา (แยกจากเวอร์ชันแอป)
        public bool maintenance;     // true ⇒ ปิดปรับปรุง
        public string notes="";
        public string storeUrl="";
        public string maintenanceMessage="";

        /// <summary>แอปเก่ากว่า minVersion = ต้องอัปเดต</summary>
        public bool RequiresAppUpdate(string appVersion) { return !string.IsNullOrEmpty(minVersion) && VersionCompare.IsOlder(appVersion,minVersion); }
        /// <summary>appVersion เก่ากว่า latestVersion = แนะนำให้อัปเดต</summary>
        public bool AppUpdateAvailable(string appVersion) { return !string.IsNullOrEmpty(latestVersion) && VersionCompare.IsOlder(appVersion,latestVersion); }
        /// <summary>contentVersion ใหม่กว่าที่ติดตั้งอยู่ = มีเนื้อหาใหม่</summary>
        public bool HasNewContent(int installedContentVersion) { return contentVersion>installedContentVersion; }
    }

    /// <summary>แสดงขนาดข้อมูลเป็น B/KB/MB/GB</summary>
    public static class ByteFormat
    {
        /// <summary>ขนาด (B) → ข้อความ B/KB/MB/GB</summary>
        public static string Size(long bytes) { if(bytes<1024) return bytes+" B"; if(bytes<1024*1024) return (bytes/1024.0).ToString("0.#")+" KB"; if(bytes<1024L*1024*1024) return (bytes/(1024.0*1024)).ToString("0.#")+" MB"; return (bytes/(1024.0*1024*1024)).ToString("0.##")+" GB"; }
    }
}
