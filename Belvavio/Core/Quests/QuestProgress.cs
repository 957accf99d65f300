/*
 * Serializable save records: one entry per quest holding its progress count and claimed flag, plus
 * running counters of kills, captures, hatches, buys, sells, item uses and boss wins.
 */
using System;

namespace Belvavio.Core.Quests
{
    /// <summary>ความคืบหน้าของภารกิจหนึ่งในเซฟ</summary>
    [Serializable]
    public class QuestProgress
    {
        public string id;
        public int progress;
        public bool claimed;
    }

    /// <summary>ตัวนับสะสมสำหรับภารกิจ</summary>
    [Serializable]
    public class QuestStats
    {
        public int kills;
        public int captures;
        public int hatches;
        public int buys;
        public int sells;
        public int uses;
        public int bosses;
    }
}
