/*
 * Serializable save root plus per-monster and per-boss records. MonsterProgress raises level and
 * bond through LevelRules threshold loops, capped by a level cap the caller passes in or by
 * MaxBondLevel; it also unlocks Bloom by level and resets on soft death. SaveData carries every
 * persisted field. Upgrade repairs nulls and out-of-range values in a loaded save and applies
 * migrations keyed on its stored saveVersion. NewCharacter builds a fresh save that starts with no
 * partners.
 */
using System;
using System.Collections.Generic;
using Belvavio.Core.Eggs;
using Belvavio.Core.Forms;
using Belvavio.Core.Careers;
using Belvavio.Core.Gacha;
using Belvavio.Core.Items;
using Belvavio.Core.Progression;
using Belvavio.Core.Quests;

namespace Belvavio.Core.Save
{
    /// <summary>สถิติการล้มบอสแต่ละตัว</summary>
    [Serializable]
    public class BossRecord
    {
        public string id;
        public int wins;
        public int day;
    }

    [Serializable]
    public class MonsterProgress
    {
        /// <summary>
        /// Key matched by SaveData.GetOrCreate.
        /// </summary>
        public string memberId;
        public int level = 1;
        public int exp; // ภายในเลเวล — ล้น level up ต่อ
        public int bondLevel; // ความสนิท 0-10 (Spec v2.0 3.10)
        public int bondExp; // แต้มสนิทภายในเลเวล — ล้น bondLevel up ต่อ
        public FormStage highestUnlocked;

        /// <summary>เพิ่ม EXP แล้วเช็ค level up ไม่เกิน levelCap —
        /// คืนจำนวน level ที่เพิ่ม; ถึงเพดานแล้ว exp ถูกล้างเป็น 0</summary>
        public int AddExp(int amount, int levelCap)
        {
            // Example: level 1, exp 0, AddExp(50, cap 20). Since 50 ≥ 28 the monster reaches level
            // 2 with 22 left; 22 < 36 stops the loop, and 1 is returned.
            if (amount <= 0 || level >= levelCap) return 0;
            int gained = 0;
            exp += amount;
            while (level < levelCap && exp >= LevelRules.ExpToNext(level))
            {
                exp -= LevelRules.ExpToNext(level);
                level += 1;
                gained += 1;
            }

            // Reaching the cap discards any leftover EXP.
            if (level >= levelCap) exp = 0;
            return gained;
        }

        /// <summary>ปลดขั้น Bloom อัตโนมัติเมื่อเลเวลถึง UnlockLevel(Bloom) — เฉพาะเมื่อ
        /// ขั้นนี้ถูกปล่อยแล้วและยังไม่เคยปลด</summary>
        public bool TryUnlockByLevel(FormStage highestReleased)
        {
            // Only ever raises the stage to Bloom; returns false when Bloom or higher is already
            // unlocked or Bloom is not yet released.
            if (highestUnlocked >= FormStage.Bloom || highestReleased < FormStage.Bloom) return false;
            if (level < LevelRules.UnlockLevel(FormStage.Bloom)) return false;
            highestUnlocked = FormStage.Bloom;
            return true;
        }

        /// <summary>เพิ่มแต้มสนิท (ความสนิท 0-10) — คืนจำนวน bond level-up</summary>
        public int AddBond(int points)
        {
            if (points <= 0 || bondLevel >= LevelRules.MaxBondLevel) return 0;
            int gained = 0;
            // Example: bond 0 plus 50 points. Since 50 ≥ 30 the bond reaches 1 with 20 left, which
            // is below 45, so 1 is returned.
            bondExp += points;
            while (bondLevel < LevelRules.MaxBondLevel && bondExp >= LevelRules.BondPointsToNext(bondLevel))
            {
                bondExp -= LevelRules.BondPointsToNext(bondLevel);
                bondLevel += 1;
                gained += 1;
            }

            if (bondLevel >= LevelRules.MaxBondLevel) bondExp = 0;
            return gained;
        }

        /// <summary>Soft Death: เลเวลกลับไปขั้นต่ำของขั้นที่ปลดไว้ และล้าง EXP/ความสนิท</summary>
        public void ApplySoftDeath()
        {
            // highestUnlocked is kept, so a monster that had unlocked Bloom drops only to Bloom's
            // minimum level.
            level = HatchRules.MinLevelForStage(highestUnlocked);
            exp = 0;
            bondLevel = 0;
            bondExp = 0;
        }
    }

    [Serializable]
    public class SaveData
    {
        public const int CurrentVersion = 10;
        public const string StarterMember = "embit";

        /// <summary>
        /// Upgrade compares the loaded value against 5, 7 and 8 before stamping CurrentVersion.
        /// </summary>
        public int saveVersion = CurrentVersion;
        public bool characterCreated;
        public string gender = "";
        public string playerName = "";
        public string lastScene = "";
        public bool hasLastPos;
        public float lastX;
        public float lastY;
        public float lastZ;
        public float lastYaw;
        public bool prologueDone;
        public bool tutorialDone;
        public long lastSeenUtcTicks;
        public int nestSlots = Hatchery.DefaultNestSlots;
        public List<EggRecord> eggs = new List<EggRecord>();
        public List<MonsterProgress> monsters = new List<MonsterProgress>();
        public List<ItemStack> items = new List<ItemStack>();
        public bool startingItemsGranted;
        public TamerProgress tamer = new TamerProgress();
        public string equippedCostume = "";
        public List<string> ownedCostumes = new List<string>();
        /// <summary>
        /// Default list holding only the starter; NewCharacter replaces it with an empty one.
        /// </summary>
        public List<string> ownedMembers = new List<string> { StarterMember };
        public List<string> storedMembers = new List<string>();
        public List<string> quickItems = new List<string>();
        public Purse purse = new Purse();
        public int bagCapacity = BagRules.DefaultCapacity;
        public List<string> equippedItems = new List<string>();
        public List<string> lockedItems = new List<string>();
        public List<QuestProgress> quests = new List<QuestProgress>();
        public int questDay;
        public QuestStats stats = new QuestStats();
        public int bossDay;
        public List<BossRecord> bossRecords = new List<BossRecord>();
        public List<CareerProgress> careers = new List<CareerProgress>();
        public List<GachaCounter> gachaPity = new List<GachaCounter>();

        public MonsterProgress GetOrCreate(string memberId)
        {
            // The first entry with a matching id wins; a missing one is created and appended, so
            // repeated calls return the same object.
            var found = monsters.Find(m => m.memberId == memberId);
            if (found != null) return found;
            found = new MonsterProgress { memberId = memberId };
            monsters.Add(found);
            return found;
        }

        /// <summary>อัปเกรดเซฟเวอร์ชันเก่า — เติมค่าที่หายให้ครบ แล้วตั้งเป็น CurrentVersion</summary>
        public void Upgrade()
        {
            if (eggs == null) eggs = new List<EggRecord>();
            if (monsters == null) monsters = new List<MonsterProgress>();
            if (items == null) items = new List<ItemStack>();
            // A missing Tamer, or one below level 1, is replaced wholesale and loses its stored
            // EXP.
            if (tamer == null || tamer.level < 1) tamer = new TamerProgress();
            if (nestSlots < 1) nestSlots = Hatchery.DefaultNestSlots;
            if (ownedCostumes == null) ownedCostumes = new List<string>();
            if (equippedCostume == null) equippedCostume = "";
            // Saves before version 5 always get the starter-only list. An empty list is refilled
            // for pre-7 saves or once the prologue is done, but a version 7+ save still in its
            // prologue keeps the empty list that NewCharacter made.
            if (ownedMembers == null || saveVersion < 5 ||
                (ownedMembers.Count == 0 && (saveVersion < 7 || prologueDone)))
                ownedMembers = new List<string> { StarterMember };
            if (purse == null) purse = new Purse();
            if (bagCapacity < 1) bagCapacity = BagRules.DefaultCapacity;
            if (equippedItems == null) equippedItems = new List<string>();
            if (lockedItems == null) lockedItems = new List<string>();
            if (saveVersion < 7)
            {
                // Pre-7 saves are treated as already created and past the prologue, with gender
                // set to female when blank.
                characterCreated = true;
                prologueDone = true;
                if (string.IsNullOrEmpty(gender)) gender = "female";
            }

            if (gender == null) gender = "";
            if (playerName == null) playerName = "";
            if (lastScene == null) lastScene = "";
            if (storedMembers == null) storedMembers = new List<string>();
            // Runs after ownedMembers is settled. Stored members must be non-empty and owned, so
            // ids dropped by the reset above vanish here too.
            storedMembers.RemoveAll(m => string.IsNullOrEmpty(m) || !ownedMembers.Contains(m));
            if (quickItems == null) quickItems = new List<string>();
            // An empty quick bar gets four item ids and one blank slot; shorter lists are padded
            // to five and longer ones are left as they are.
            if (quickItems.Count == 0)
                quickItems.AddRange(new[] { "bond_tonic", "incubator_warmth", "hatch_catalyst", "nest_slot", "" });
            while (quickItems.Count < 5) quickItems.Add("");
            // Pre-8 saves skip the tutorial.
            if (saveVersion < 8) tutorialDone = true;
            if (quests == null) quests = new List<QuestProgress>();
            if (stats == null) stats = new QuestStats();
            if (careers == null) careers = new List<CareerProgress>();
            if (gachaPity == null) gachaPity = new List<GachaCounter>();
            // Stamped last so every check above sees the loaded version.
            saveVersion = CurrentVersion;
        }

        public static SaveData NewCharacter(string gender)
        {
            return new SaveData
            {
                characterCreated = true,
                gender = gender == "male" ? "male" : "female",
                prologueDone = false,
                ownedMembers = new List<string>()
            };
        }
    }
}
