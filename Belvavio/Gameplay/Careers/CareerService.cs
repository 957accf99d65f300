/*
 * Client-side access to the save's career list. Learning is a server round trip: Learn checks
 * CanLearn, sends a request, and only after a positive reply pays, adds the level-1 entry,
 * persists and posts a message. OnServerState overwrites the local list with the server's and
 * compares it against the last-seen levels to announce level-ups. Effect properties feed fixed
 * career ids' levels into CareerRules. The statics are reset at subsystem registration, so each
 * play session starts with no baseline and no Changed subscribers.
 */
using System;
using System.Collections.Generic;
using Belvavio.Core.Careers;
using Belvavio.Core.Save;
using Belvavio.Gameplay.Account;
using Belvavio.Gameplay.Save;
using UnityEngine;

namespace Belvavio.Gameplay.Careers
{
    /// <summary>
    /// ฝั่งเกม (client) ของอาชีพ — เซิร์ฟเวอร์เป็นคนตัดสินการเรียนและเลเวล
    /// ค่าผลของแต่ละเลเวลดูที่ <see cref="CareerRules"/>
    /// </summary>
    public static class CareerService
    {
        /// <summary>ค่าเรียนอาชีพถัดไปคิดจากจำนวนที่เรียนแล้ว (<see cref="CareerRules.LearnCost"/>)</summary>
        public static int LearnedCount => Data != null && Data.careers != null ? Data.careers.Count : 0;
        /// <summary>
        /// The price depends on how many careers are already learned, so it changes after each
        /// successful Learn.
        /// </summary>
        public static int NextLearnCost => CareerRules.LearnCost(LearnedCount);

        /// <summary>
        /// Requires a loaded save, a career not yet learned, a catalog entry for the id, enough
        /// money for the next cost, and an active server connection.
        /// </summary>
        public static bool CanLearn(string id) =>
            Data != null && Entry(id) == null && CareerCatalog.Get(id) != null && Data.purse.CanAfford(NextLearnCost) && ServerSync.Active;

        /// <summary>ส่งคำขอเรียนให้เซิร์ฟเวอร์ · เมื่อเซิร์ฟเวอร์ตอบรับจึงหักเงินและเพิ่มอาชีพในเครื่อง</summary>
        public static void Learn(string id, Action<bool> done = null)
        {
            // When the check fails, the callback gets false at once and no request is sent.
            if (!CanLearn(id)) { done?.Invoke(false); return; }
            // The cost is captured before the request, so the reply charges the price quoted at
            // request time.
            int cost = NextLearnCost;
            ServerSync.Request("career_learn", "{\"t\":\"career_learn\",\"id\":\"" + id + "\"}", ok =>
            {
                if (ok)
                {
                    SaveData d = Data;
                    if (d != null)
                    {
                        d.purse.TryPay(cost);
                        // Checks again before adding, so an entry that appeared while waiting for
                        // the reply is not duplicated.
                        if (Entry(id) == null) d.careers.Add(new CareerProgress { id = id, level = 1 });
                        SaveSession.Instance.Persist();
                    }
                    CareerDef def = CareerCatalog.Get(id);
                    GameMessages.Post(Loc.T("เรียนอาชีพ " + (def != null ? def.name : id) + " แล้ว!", "Learned the " + (def != null ? def.name : id) + " career!"));
                }
                // Fires for failed replies too, so listeners refresh either way.
                Changed?.Invoke();
                done?.Invoke(ok);
            });
        }

        /// <summary>นับการใช้งานไว้ให้เซิร์ฟเวอร์รู้ว่าผู้เล่นใช้สกิลอะไร (การตัดสินเลเวลอยู่ฝั่งเซิร์ฟเวอร์)</summary>
        public static void SkillUsed(string skillId) => ServerSync.Simple("skill", "id", skillId);

        /// <summary>initial_state จากเซิร์ฟเวอร์ — รับเลเวลอาชีพจากเซิร์ฟเวอร์ (ไม่ไว้ใจของเครื่อง) · แจ้งเมื่อเลเวลขึ้น</summary>
        public static void OnServerState(SaveData server, SaveData local)
        {
            if (server == null || local == null) return;
            // Replaces the local list entirely. A null list from the server leaves the player with
            // no careers.
            local.careers = server.careers ?? new List<CareerProgress>();
            // The first call only records a baseline, so levels loaded at startup are not
            // announced.
            bool first = lastLevels == null;
            if (first) lastLevels = new Dictionary<string, int>();
            foreach (CareerProgress c in local.careers)
            {
                // Only increases on careers already seen are announced. For example, a previous
                // level of 2 and a new level of 3 posts "level 3!", while newly added or lowered
                // careers just update the record.
                if (!first && lastLevels.TryGetValue(c.id, out int prev) && c.level > prev)
                {
                    CareerDef d = CareerCatalog.Get(c.id);
                    GameMessages.Post((d != null ? d.name : c.id) + Loc.T(" เลเวล ", " level ") + c.level + "!");
                }
                lastLevels[c.id] = c.level;
            }
            Changed?.Invoke();
        }

        /// <summary>เลเวลของอาชีพ id — 0 = ยังไม่เรียน</summary>
        public static int Level(string id)
        {
            CareerProgress e = Entry(id);
            // Returns 0 also when there is no save session or no career list.
            return e != null ? e.level : 0;
        }

        // ── ผลของอาชีพให้ระบบอื่นถาม ──
        public static double WarmthFraction => CareerRules.WarmthFraction(Level("nestkeeper"));
        public static double HatchTimeFactor => CareerRules.HatchTimeFactor(Level("nestkeeper"));
        public static double CheerEnergyFactor => CareerRules.CheerEnergyFactor(Level("harmonist"));
        public static double SupportCooldownFactor => CareerRules.SupportCooldownFactor(Level("harmonist"));
        public static double CaptureSpFactor => CareerRules.CaptureSpFactor(Level("bondcatcher"));

        /// <summary>
        /// Last level seen per career id, used by OnServerState to spot level-ups. It is null until
        /// the first server state arrives.
        /// </summary>
        private static Dictionary<string, int> lastLevels;
        public static event Action Changed;

        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() { lastLevels = null; Changed = null; }

        private static SaveData Data => SaveSession.Instance != null ? SaveSession.Instance.Data : null;

        /// <summary>
        /// Returns the first entry whose id matches exactly, or null when the session, data or list
        /// is missing.
        /// </summary>
        public static CareerProgress Entry(string id)
        {
            SaveData d = Data;
            if (d == null || d.careers == null) return null;
            for (int i = 0; i < d.careers.Count; i++) if (d.careers[i].id == id) return d.careers[i];
            return null;
        }
    }
}
