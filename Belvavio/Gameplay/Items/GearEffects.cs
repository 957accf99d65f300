/*
 * Turns the save's equipped gear into live combat modifiers. Sum looks up each equipped id in the
 * catalog, skips pieces that are not equipment or are above the Tamer's level, and adds each main
 * stat and bonus line into a Tamer total or a partner total, chosen by slot. A single persistent
 * instance ticks four times a second of unscaled time, finding the catalog, Tamer and party as
 * needed. Each tick pushes the Tamer totals to the Tamer's combatant and motor, both totals to the
 * SP pool, and partner plus shared offence totals to the active partner body. It clears gear from
 * every other player-faction combatant. Describe builds coloured text lines from the same totals.
 */
using System;
using System.Collections.Generic;
using Belvavio.Gameplay.Combat;
using Belvavio.Gameplay.Movement;
using Belvavio.Gameplay.Party;
using Belvavio.Gameplay.Save;
using Belvavio.Core.Items;
using UnityEngine;

namespace Belvavio.Gameplay.Items
{
    /// <summary>
    /// The Tamer's equipped gear does something. This is that something.
    ///
    /// Reads the owned bag's `equipped` ids and sums each piece's main stat and bonus lines into
    /// two buckets — TAMER and PARTNER (by GearRules.IsPartnerSlot) — and pushes each Combatant's
    /// gear multipliers every ~quarter-second. Called from the Unity main thread (the MonoBehaviour
    /// Update below) — mutates engine state.
    /// </summary>
    public sealed class GearEffects : MonoBehaviour
    {
        private const float TickSeconds = 0.25f;

        /// <summary>
        /// Set by Boot and cleared in OnDestroy only when it refers to this object, so a second
        /// Boot does nothing while one instance lives.
        /// </summary>
        private static GearEffects instance;
        private ItemCatalog catalog;
        private TamerCombat tamer;
        private PartyFieldController party;
        private float nextTick;
        /// <summary>
        /// Scaled game time of the previous tick. It is zero until the first tick, so that tick
        /// regenerates nothing.
        /// </summary>
        private float lastRegenTime;
        /// <summary>
        /// Fractional hit points not yet granted, kept separately for the Tamer and the partner so
        /// that small per-tick amounts add up.
        /// </summary>
        private float tamerRegenCarry;
        private float partnerRegenCarry;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot()
        {
            if (instance != null)
            {
                return;
            }

            GameObject go = new GameObject("~GearEffects");
            DontDestroyOnLoad(go);
            instance = go.AddComponent<GearEffects>();
        }

        private void OnDestroy()
        {
            if (instance == this)
            {
                instance = null;
            }
        }

        /// <summary>Sum the equipped pieces into the two buckets.</summary>
        public static void Sum(ItemCatalog catalog, IReadOnlyList<string> equipped, GearTotals tamerOut, GearTotals partnerOut,
            int tamerLevel = int.MaxValue, List<ItemDefinition> tooHigh = null)
        {
            // Does nothing on a null catalog or list. The default level of int.MaxValue passes
            // every requirement. The totals are added into, not cleared, so callers pass fresh
            // objects.
            if (catalog == null || equipped == null)
            {
                return;
            }

            for (int i = 0; i < equipped.Count; i++)
            {
                // Unknown ids and items with no equip slot are skipped.
                ItemDefinition item = catalog.Get(equipped[i]);
                if (item == null || !item.IsEquipment)
                {
                    continue;
                }

                // A piece above the Tamer's level does NOTHING — the gear screen says when it wakes.
                if (!item.LevelOk(tamerLevel))
                {
                    if (tooHigh != null)
                    {
                        tooHigh.Add(item);
                    }
                    continue;
                }

                // The slot alone picks the bucket, so a piece's main stat and all its bonus lines
                // land in the same one.
                GearTotals bucket = GearRules.IsPartnerSlot(item.equipSlot) ? partnerOut : tamerOut;
                AddLine(bucket, item.mainStatLabel, item.mainStatValue);
                if (item.bonuses != null)
                {
                    for (int b = 0; b < item.bonuses.Length; b++)
                    {
                        if (item.bonuses[b] != null)
                        {
                            AddLine(bucket, item.bonuses[b].label, item.bonuses[b].value);
                        }
                    }
                }
            }

        }

        private static void AddLine(GearTotals into, string label, string value)
        {
            GearStat stat;
            double amount;
            // A line the parser cannot read, or a null bucket, adds nothing.
            if (into != null && GearRules.TryParse(label, value, out stat, out amount))
            {
                into.Add(stat, amount);
            }
        }

        private void Update()
        {
            if (Time.unscaledTime < nextTick)
            {
                return;
            }

            // Uses unscaled time, so ticks continue while the time scale is zero.
            nextTick = Time.unscaledTime + TickSeconds;
            SessionTick();
        }

        private void SessionTick()
        {
            SaveSession session = SaveSession.Instance;
            if (session == null)
            {
                return;
            }

            if (catalog == null)
            {
                // Each reference is kept once found. Until then the search repeats every tick, and
                // while there is no catalog Sum adds nothing.
                catalog = FindCatalog();
            }

            if (tamer == null)
            {
                tamer = UnityEngine.Object.FindAnyObjectByType<TamerCombat>();
            }

            if (party == null)
            {
                party = UnityEngine.Object.FindAnyObjectByType<PartyFieldController>();
            }

            GearTotals tamerTotals = new GearTotals();
            GearTotals partnerTotals = new GearTotals();
            Sum(catalog, session.Bag.Equipped, tamerTotals, partnerTotals, BagActions.TamerLevel, null);
            // Attack, crit, luck, attack speed and SP stats are read from the combined totals,
            // whichever slot they came from.
            GearTotals folded = new GearTotals();
            folded.Add(tamerTotals);
            folded.Add(partnerTotals);

            float now = Time.time;
            // Elapsed scaled time since the last tick, clamped to at most one second, which is
            // about 0.25 on a normal tick. With time scale zero it stays zero, so no regeneration
            // happens.
            float dt = lastRegenTime > 0f ? Mathf.Clamp(now - lastRegenTime, 0f, 1f) : 0f;
            lastRegenTime = now;

            Combatant tamerCombatant = null;
            if (tamer != null)
            {
                tamerCombatant = tamer.Self != null ? tamer.Self : tamer.GetComponent<Combatant>();
                if (tamerCombatant != null)
                {
                    // The Tamer's combatant gets values from its own bucket only. The last four
                    // arguments are fixed at 1, 1, 0 and 1 rather than read from the totals.
                    tamerCombatant.SetGear(
                        (float)GearRules.MaxHpMultiplier(tamerTotals[GearStat.MaxHp]),
                        (float)GearRules.DamageTaken(tamerTotals),
                        (float)GearRules.EvadeChance(tamerTotals[GearStat.Evasion]),
                        1f, 1f, 0f, 1f);
                }

                // Move speed lives on the motor, not the combatant.
                TamerMotor motor = tamer.GetComponent<TamerMotor>();
                if (motor != null)
                {
                    motor.GearSpeedMultiplier = (float)GearRules.MoveSpeed(tamerTotals[GearStat.MoveSpeed]);
                }

                if (tamer.SpPool != null)
                {
                    // The SP bonus comes from both buckets, with the max rounded to a whole
                    // number, so 12.6 becomes 13.
                    tamer.SpPool.SetBonus(Mathf.RoundToInt((float)folded[GearStat.MaxSp]), (float)folded[GearStat.SpRegen]);
                }

                if (tamerCombatant != null)
                {
                    Regen(tamerCombatant, tamerTotals[GearStat.HpRegen] * dt, ref tamerRegenCarry);
                }
            }

            GameObject active = party != null ? party.ActiveBody : null;
            IReadOnlyList<Combatant> all = Combatant.All;
            for (int i = 0; i < all.Count; i++)
            {
                Combatant c = all[i];
                if (c == null || c == tamerCombatant || c.Faction != Core.Combat.Faction.Player)
                {
                    continue;
                }

                // Only the party's active body gets partner gear. Every other player combatant has
                // its gear cleared each tick, and so do all of them when no active body is found.
                if (active != null && c.gameObject == active)
                {
                    c.SetGear(
                        (float)GearRules.MaxHpMultiplier(partnerTotals[GearStat.MaxHp]),
                        (float)GearRules.DamageTaken(partnerTotals),
                        (float)GearRules.EvadeChance(partnerTotals[GearStat.Evasion]),
                        (float)GearRules.MoveSpeed(partnerTotals[GearStat.MoveSpeed]),
                        (float)GearRules.AttackMultiplier(folded[GearStat.Attack]),
                        (float)GearRules.CritChance(folded[GearStat.Crit], folded[GearStat.Luck]),
                        (float)GearRules.AttackRate(folded[GearStat.AttackSpeed]));
                    Regen(c, partnerTotals[GearStat.HpRegen] * dt, ref partnerRegenCarry);
                }
                else
                {
                    c.ClearGear();
                }
            }
        }

        /// <summary>
        /// Grants only whole hit points and carries the rest. At 2 HP/s with 0.25 s ticks, each
        /// call adds 0.5, so every second tick regenerates 1 and the carry returns to 0. Zero or
        /// negative amounts leave the carry untouched.
        /// </summary>
        private static void Regen(Combatant c, double amount, ref float carry)
        {
            if (amount <= 0d)
            {
                return;
            }

            carry += (float)amount;
            int whole = Mathf.FloorToInt(carry);
            if (whole <= 0)
            {
                return;
            }

            carry -= whole;
            c.Regen(whole);
        }

        private static ItemCatalog FindCatalog()
        {
            // Searches all loaded ItemCatalog objects, assets included, and takes the first
            // non-null one in the returned order.
            ItemCatalog[] all = Resources.FindObjectsOfTypeAll<ItemCatalog>();
            for (int i = 0; i < all.Length; i++)
            {
                if (all[i] != null)
                {
                    return all[i];
                }
            }

            return null;
        }

        /// <summary>The per-character stat lines, a human line each.</summary>
        public static List<string> Describe(GearTotals t, GearTotals p, List<ItemDefinition> tooHigh = null)
        {
            List<string> lines = new List<string>();

            GearTotals both = new GearTotals();
            both.Add(t);
            both.Add(p);
            string partnerWho = Loc.T("คู่หู", "Partner");
            string tamerWho = Loc.T("เทมเมอร์", "Tamer");

            // Offence lines are labelled for the partner but computed from both buckets, matching
            // how SessionTick applies them. Multipliers are shown as their distance from 1.
            Pct(lines, partnerWho, Loc.T("พลังโจมตี", "Attack"), GearRules.AttackMultiplier(both[GearStat.Attack]) - 1d, true);
            double critChance = GearRules.CritChance(both[GearStat.Crit], both[GearStat.Luck]);
            if (critChance > 0d)
            {
                // Crit shows only when its chance is above zero, as a percentage with the crit
                // damage multiplier beside it.
                lines.Add(Line(partnerWho, Loc.T("โอกาสคริติคอล", "Critical chance"), Num(critChance * 100d) + "%  (×" + Num(GearRules.CritDamage) + ")"));
            }
            Pct(lines, partnerWho, Loc.T("ความเร็วโจมตี", "Attack speed"), GearRules.AttackRate(both[GearStat.AttackSpeed]) - 1d, true);
            Body(lines, partnerWho, p);
            Body(lines, tamerWho, t);
            if (both[GearStat.MaxSp] > 0d) lines.Add(Line(tamerWho, Loc.T("SP สูงสุด", "Max SP"), "+" + Num(both[GearStat.MaxSp])));
            if (both[GearStat.SpRegen] > 0d) lines.Add(Line(tamerWho, Loc.T("ฟื้นฟู SP", "SP regen"), "+" + Num(both[GearStat.SpRegen]) + Loc.T("/วิ", "/s")));

            // A piece above its Tamer level says why it gives nothing yet.
            if (tooHigh != null)
            {
                foreach (ItemDefinition w in tooHigh)
                {
                    // Each skipped piece gets its own line naming the Tamer level it needs.
                    lines.Add("<color=#A8402C>" + Loc.T(w.Name + " ยังไม่มีผล (ต้อง Lv. " + w.requiredLevel + ")",
                                                       w.Name + ": no effect yet (needs Lv. " + w.requiredLevel + ")") + "</color>");
                }
            }

            return lines;
        }

        private static void Body(List<string> lines, string who, GearTotals g)
        {
            Pct(lines, who, Loc.T("HP สูงสุด", "Max HP"), GearRules.MaxHpMultiplier(g[GearStat.MaxHp]) - 1d, true);
            Pct(lines, who, Loc.T("รับความเสียหาย", "Damage taken"), GearRules.DamageTaken(g) - 1d, false);
            Pct(lines, who, Loc.T("โอกาสหลบ", "Dodge chance"), GearRules.EvadeChance(g[GearStat.Evasion]), true);
            Pct(lines, who, Loc.T("ความเร็วเคลื่อนที่", "Move speed"), GearRules.MoveSpeed(g[GearStat.MoveSpeed]) - 1d, true);
            if (g[GearStat.HpRegen] > 0)
            {
                lines.Add(Line(who, Loc.T("ฟื้นฟู HP", "HP regen"), "+" + Num(g[GearStat.HpRegen]) + Loc.T("/วิ", "/s")));
            }
        }

        private static void Pct(List<string> lines, string who, string what, double fraction, bool plus)
        {
            // Changes under 0.05 percent are left out, so a multiplier of exactly 1 adds no line.
            if (Math.Abs(fraction) < 0.0005)
            {
                return;
            }

            // A fraction of 0.15 shows as +15%. A damage-taken multiplier of 0.9 gives -0.1, shown
            // with a minus sign as 10%.
            string sign = fraction > 0 ? "+" : "−";
            string value = sign + Num(Math.Abs(fraction) * 100d) + "%";

            lines.Add(Line(who, what, value));
        }

        private static string Line(string who, string what, string value)
        {
            return who + " · " + what + "   <color=#2F7A2A>" + value + "</color>";
        }

        private static string Num(double x)
        {
            // Uses the invariant culture with at most one decimal, so 12.34 gives 12.3 and 15.0
            // gives 15.
            return x.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
