/*
 * Defines the quest record and a static catalog of thirty quests built once by the static
 * constructor, which fills an ordered list and an id index through Add. Each quest pairs an
 * objective keyword (obj) with a target count, an optional param, and gold, EXP and item rewards;
 * it can also name a giver NPC id and a prerequisite quest id. Display text is resolved from
 * Thai/English pairs through Loc.T at read time. Reading title, desc, NpcName, KindLabel or
 * RewardText after a language change therefore gives the new language.
 */
using System.Collections.Generic;
using Belvavio.Core.Items;

namespace Belvavio.Core.Quests
{
    /// <summary>นิยามภารกิจหนึ่งรายการ — ข้อความไทยเป็นหลัก อังกฤษเป็นคำแปล</summary>
    public sealed class QuestDef
    {
        public string id;
        public QuestKind kind;
        public string titleTh;
        public string titleEn; // null = ฟอลแบ็กเป็นไทย
        public string descTh;
        public string descEn;

        /// <summary>ชื่อภารกิจตามภาษาปัจจุบัน — set เขียนลง titleTh</summary>
        public string title
        {
            // Returns titleTh whenever the language is Thai or titleEn is null or empty.
            get { return Loc.T(titleTh, titleEn); }
            // The setter changes only the Thai text, so in English a quest that already has
            // titleEn keeps showing the old English title.
            set { titleTh = value; }
        }

        public string desc
        {
            // Uses the same fallback as title: a null or empty descEn reads as descTh.
            get { return Loc.T(descTh, descEn); }
            set { descTh = value; }
        }

        /// <summary>
        /// In this catalog param is set only for visit and talk quests; every other keyword relies
        /// on target alone.
        /// </summary>
        public string
            obj; // "visit" by param | "talk" by param | "kill" total | "capture" | "hatch" | "sell" | "buy" | "use" | "level" | "partners" | "boss"

        /// <summary>
        /// The count to reach. For level quests it is the Tamer level (5, 10, 20), and for partners
        /// quests it is the number of partners owned.
        /// </summary>
        public int target;
        public string param = ""; // visit=sceneId ; talk=npcId
        public string giver = ""; // NPC ผู้ให้ภารกิจ ("" = บอร์ดทั่วไป/ระบบ)
        /// <summary>
        /// The catalog uses it for chains: n02 needs s04, n03 needs n02 and n04 needs s07.
        /// </summary>
        public string prereq = ""; // ต้องเสร็จภารกิจนี้ก่อน ("" = ไม่มี)
        public int gold;
        public int exp;
        public string itemId = ""; // ไอเทมรางวัล ("" = ไม่มี)
        /// <summary>
        /// Only shown when itemId is non-empty; RewardText adds " x" + count only when the count is
        /// above 1.
        /// </summary>
        public int itemCount;
    }

    /// <summary>แค็ทาล็อกภารกิจ — pure core ไม่มี UnityEngine; ทุก id คงที่เพื่อผูกกับเซฟ</summary>
    public static class QuestCatalog
    {
        // NPC ที่ให้ภารกิจ — ปรับเป็นธีมเวลดารา (3D เต็มรูป 18 ต.ค. 69)
        public const string Ren = "ren"; // อาจารย์เรน — เจ้าสำนักแกรนด์เบสิน
        public const string May = "may"; // เมย์ — เจ้าหน้าที่กิลด์อาร์เครน
        /// <summary>
        /// Scene names; Forest is the param of the visit quests s02 and d08.
        /// </summary>
        public const string Forest = "Belvavio_SecretForest";
        public const string Capital = "Belvavio_Capital";
        /// <summary>
        /// The giver ids that NpcName translates; any other id passes through unchanged.
        /// </summary>
        public static readonly string[] Npcs = { Ren, May };
        /// <summary>
        /// Holds quests in the order of the Add calls in the static constructor, so a10 sits before
        /// a09.
        /// </summary>
        public static readonly List<QuestDef> All = new List<QuestDef>();
        /// <summary>
        /// Id index behind Get; on a repeated id Add overwrites the index entry while All keeps
        /// both quests.
        /// </summary>
        private static readonly Dictionary<string, QuestDef> byId = new Dictionary<string, QuestDef>();

        public static string NpcName(string id)
        {
            if (id == Ren) return Loc.T("อาจารย์เรน", "Master Ren");
            if (id == May) return Loc.T("เมย์ · เจ้าหน้าที่กิลด์", "May · Guild Clerk");
            // Unknown ids, including the empty giver of board quests, come back as the raw id.
            return id;
        }

        public static QuestDef Get(string id)
        {
            // The null check is needed because Dictionary.TryGetValue throws on a null key; null
            // ids and unknown ids both return null.
            return id != null && byId.TryGetValue(id, out var q) ? q : null;
        }

        /// <summary>
        /// item and itemCount follow exp positionally, so calls like s04 pass "bond_tonic", 3
        /// without names; titleEn and descEn default to null and so fall back to Thai.
        /// </summary>
        private static void Add(string id, QuestKind kind, string title, string desc, string obj, int target,
            int gold, int exp, string item = "", int itemCount = 0, string param = "", string giver = "",
            string prereq = "", string titleEn = null, string descEn = null)
        {
            var q = new QuestDef
            {
                id = id, kind = kind, titleTh = title, titleEn = titleEn, descTh = desc, descEn = descEn, obj = obj,
                target = target, gold = gold, exp = exp,
                itemId = item, itemCount = itemCount, param = param, giver = giver, prereq = prereq
            };
            All.Add(q);
            byId[id] = q;
        }

        /// <summary>แค็ทาล็อก 30 ภารกิจ (เนื้อเรื่อง/NPC/ประจำวัน/ความสำเร็จ)</summary>
        static QuestCatalog()
        {
            // ---- ภารกิจเนื้อเรื่อง ----
            Add("s01", QuestKind.Story, "ก้าวแรกในเมืองหลวง",
                "ไปทักทายอาจารย์เรนที่ร้านคู่หูกลางเมือง",
                "talk", 1, 100, 20, param: Ren,
                titleEn: "First steps in the Capital",
                descEn: "Say hello to Master Ren at the partner shop in the town center");
            // Visit quests name the scene in param and use target 1.
            Add("s02", QuestKind.Story, "ลมหายใจแห่งป่าลับ",
                "เดินทางไปป่าลับผ่านประตูวาป",
                "visit", 1, 100, 30, param: QuestCatalog.Forest,
                titleEn: "Breath of the Forest of Secrets",
                descEn: "Travel to the Forest of Secrets through the warp gate");
            // Kill quests carry no param, only a target count.
            Add("s03", QuestKind.Story, "ฝึกฝนกับคู่หู", "ให้คู่หูล้มมอนสเตอร์ป่า 5 ตัว",
                "kill", 5, 150, 60,
                titleEn: "Training with your partner", descEn: "Have your partner defeat 5 wild monsters");
            Add("s04", QuestKind.Story, "สัมพันธ์ใหม่",
                "ใช้ Bond Capture จับมอนสเตอร์ให้สำเร็จ 1 ตัว", "capture", 1, 300, 120, "bond_tonic", 3,
                titleEn: "A new bond", descEn: "Use Bond Capture to capture 1 monster");
            Add("s05", QuestKind.Story, "ไข่ที่รอวันเกิด",
                "เก็บมอนสเตอร์ที่ฟักออกจากไข่ 1 ตัว", "hatch", 1, 200, 100, "incubator_warmth", 2,
                titleEn: "An egg awaiting its birth", descEn: "Collect 1 monster hatched from an egg");
            Add("s06", QuestKind.Story, "พ่อค้าหน้าใหม่", "ขายของที่ร้านค้า 3 ครั้ง",
                "sell", 3, 200, 80,
                titleEn: "New merchant", descEn: "Sell items at the shop 3 times");
            // Level quests use target as a Tamer level threshold, here 5.
            Add("s07", QuestKind.Story, "เติบโตขึ้น", "พัฒนา Tamer ให้ถึงเลเวล 5",
                "level", 5, 500, 200, "hatch_catalyst", 1,
                titleEn: "Growing stronger", descEn: "Raise your Tamer to level 5");
            // For partners quests, target is the number of partners to own, as the description
            // says.
            Add("s08", QuestKind.Story, "ทีมสามสหาย", "มีคู่หูในครอบครองครบ 3 ตัว",
                "partners", 3, 1000, 400, "armor_royal_violet", 1,
                titleEn: "Trio of friends", descEn: "Have 3 partners");

            // ---- ภารกิจ NPC ----
            Add("n01", QuestKind.Npc, "ลูกค้าประจำ",
                "ซื้อของที่ร้านคู่หู 3 ครั้ง", "buy", 3, 150, 40, "incubator_warmth", 1, giver: Ren,
                titleEn: "Regular customer", descEn: "Buy items at the partner shop 3 times");
            // Given by the May giver id and gated behind the s04 capture quest.
            Add("n02", QuestKind.Npc, "ตัวป่วนในป่า", "ล้มมอนสเตอร์ป่า 15 ตัวให้กิลด์",
                "kill", 15, 400, 150, giver: May, prereq: "s04",
                titleEn: "Trouble in the forest", descEn: "Defeat 15 wild monsters for the guild");
            Add("n03", QuestKind.Npc, "สารจากกิลด์", "นำจดหมายของเมย์ไปให้อาจารย์เรน",
                "talk", 1, 150, 60, param: Ren, giver: May, prereq: "n02",
                titleEn: "Word from the guild", descEn: "Deliver May's letter to Master Ren");
            Add("n04", QuestKind.Npc, "คู่หูหน้าใหม่", "จับมอนสเตอร์เพิ่ม 3 ตัว",
                "capture", 3, 600, 250, "hatch_catalyst", 1, giver: May, prereq: "s07",
                titleEn: "New partners", descEn: "Capture 3 more monsters");

            // ---- ภารกิจประจำวัน (ทำใหม่ทุกวัน) ----
            Add("d01", QuestKind.Daily, "นักล่ายามเช้า", "ล้มมอนสเตอร์ 10 ตัว", "kill", 10, 120, 40,
                titleEn: "Morning hunter", descEn: "Defeat 10 monsters");
            Add("d02", QuestKind.Daily, "นักล่าตัวยง", "ล้มมอนสเตอร์ 25 ตัว", "kill", 25, 250, 90,
                titleEn: "Seasoned hunter", descEn: "Defeat 25 monsters");
            Add("d03", QuestKind.Daily, "ผูกสัมพันธ์", "จับมอนสเตอร์ 1 ตัว", "capture", 1, 150, 50,
                titleEn: "Making bonds", descEn: "Capture 1 monster");
            Add("d04", QuestKind.Daily, "ขายของเก่า", "ขายของที่ร้าน 5 ครั้ง", "sell", 5, 100, 30,
                titleEn: "Clearing out", descEn: "Sell items at the shop 5 times");
            Add("d05", QuestKind.Daily, "ช้อปปิ้ง", "ซื้อของที่ร้าน 2 ครั้ง", "buy", 2, 80, 25,
                titleEn: "Shopping", descEn: "Buy items at the shop 2 times");
            Add("d06", QuestKind.Daily, "ไข่ใบใหม่", "ฟักไข่ให้สำเร็จ 1 ใบ", "hatch", 1, 150, 40, "incubator_warmth", 1,
                titleEn: "A new egg", descEn: "Hatch 1 egg");
            Add("d07", QuestKind.Daily, "ดูแลคู่หู", "ใช้ไอเทม 2 ครั้ง", "use", 2, 80, 30,
                titleEn: "Partner care", descEn: "Use items 2 times");
            // The daily counterpart of s02, with the same scene param.
            Add("d08", QuestKind.Daily, "สำรวจป่า", "เดินทางไปป่าลับ", "visit", 1, 80, 30, param: QuestCatalog.Forest,
                titleEn: "Forest scouting", descEn: "Travel to the Forest of Secrets");

            // ---- ภารกิจความสำเร็จ (ทำครั้งเดียว) ----
            Add("a01", QuestKind.Achievement, "นักล่ามือใหม่", "ล้มมอนสเตอร์รวม 100 ตัว", "kill", 100, 500, 200,
                titleEn: "Novice hunter", descEn: "Defeat 100 monsters in total");
            Add("a02", QuestKind.Achievement, "นักล่าระดับตำนาน", "ล้มมอนสเตอร์รวม 500 ตัว", "kill", 500, 2000, 800,
                "charm_storm_feather", 1,
                titleEn: "Legendary hunter", descEn: "Defeat 500 monsters in total");
            Add("a03", QuestKind.Achievement, "นักสะสม", "จับมอนสเตอร์รวม 5 ตัว", "capture", 5, 800, 300,
                titleEn: "Collector", descEn: "Capture 5 monsters in total");
            Add("a04", QuestKind.Achievement, "พ่อแม่ของไข่", "ฟักไข่รวม 10 ใบ", "hatch", 10, 800, 300,
                titleEn: "Egg parent", descEn: "Hatch 10 eggs in total");
            Add("a05", QuestKind.Achievement, "พ่อค้าตัวจริง", "ขายของรวม 50 ครั้ง", "sell", 50, 1000, 300,
                titleEn: "True merchant", descEn: "Sell items 50 times in total");
            Add("a06", QuestKind.Achievement, "นักช้อป", "ซื้อของรวม 30 ครั้ง", "buy", 30, 600, 200,
                titleEn: "Shopaholic", descEn: "Buy items 30 times in total");
            Add("a07", QuestKind.Achievement, "Tamer เลเวล 10", "พัฒนา Tamer ถึงเลเวล 10", "level", 10, 1500, 500,
                "helm_indigo_steel", 1,
                titleEn: "Tamer level 10", descEn: "Raise your Tamer to level 10");
            Add("a08", QuestKind.Achievement, "Tamer เลเวล 20", "พัฒนา Tamer ถึงเลเวล 20", "level", 20, 4000, 1500,
                "ring_azure_gem", 1,
                titleEn: "Tamer level 20", descEn: "Raise your Tamer to level 20");
            // a10 — ล้มมินิบอสในป่าลับ
            Add("a10", QuestKind.Achievement, "ผู้พิชิต Sperm Cell", "ล้มมินิบอส Sperm Cell ในป่าลับ",
                "boss", 1, 2000, 1000,
                titleEn: "Sperm Cell conqueror", descEn: "Defeat the Sperm Cell mini-boss in the Forest of Secrets");
            Add("a09", QuestKind.Achievement, "ครอบครัวใหญ่", "มีคู่หูครบ 5 ตัว", "partners", 5, 1500, 600,
                titleEn: "Big family", descEn: "Have 5 partners");
        }

        /// <summary>
        /// Npc returns a fixed "NPC" in both languages; Achievement and any unlisted kind fall
        /// through to the default label.
        /// </summary>
        public static string KindLabel(QuestKind k)
        {
            switch (k)
            {
                case QuestKind.Story: return Loc.T("เนื้อเรื่อง", "Story");
                case QuestKind.Daily: return Loc.T("ประจำวัน", "Daily");
                case QuestKind.Npc: return "NPC";
                default: return Loc.T("ความสำเร็จ", "Achievements");
            }
        }

        /// <summary>รางวัลทั้งหมดของภารกิจหนึ่ง — เหรียญ / EXP / ไอเทม คั่นด้วย " · "</summary>
        public static string RewardText(QuestDef q)
        {
            // For s04 (gold 300, exp 120, bond_tonic ×3) in English this builds "300 coins  ·  120
            // EXP  ·  <item name> x3". N0 inserts group separators according to the current
            // culture, so 2000 gold reads "2,000" under an English culture.
            var parts = new List<string>();
            if (q.gold > 0) parts.Add(q.gold.ToString("N0") + Loc.T(" เหรียญ", " coins"));
            if (q.exp > 0) parts.Add(q.exp.ToString("N0") + " EXP");
            // An empty itemId is skipped; an itemCount of 1 shows just the name.
            if (!string.IsNullOrEmpty(q.itemId))
                parts.Add(ItemIds.DisplayName(q.itemId) + (q.itemCount > 1 ? " x" + q.itemCount : ""));
            // A quest with zero gold, zero EXP and no item gives an empty string.
            return string.Join("  ·  ", parts.ToArray());
        }
    }
}
