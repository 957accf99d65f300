/*
 * Turns gear stat lines into typed totals and converts those totals into combat multipliers.
 * TryParse maps a label in either language to a GearStat and reads the first signed number from
 * the value text. Callers accumulate the results in a GearTotals, which holds one double per enum
 * member. GearRules then turns ratings into soft multipliers for attack, HP and defense, and turns
 * percentages into clamped chances and rates.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Belvavio.Core.Items
{
    // Gear stats → combat effect. Pure math, no Unity, so it is unit-testable.
    // Labels are matched in Thai or English, case-insensitively.

    public enum GearStat
    {
        Attack,      // +%   damage dealt
        Defense,     // +%   damage received ÷
        MaxHp,       // +%
        MaxSp,       // +%
        SpRegen,     // %
        HpRegen,     // %
        Crit,        // %
        AttackSpeed, // % attack rate
        MoveSpeed,   // %
        Evasion,     // %
        Resist,      // %    damage received, summed with MagicResist
        MagicResist, // %    damage received, summed with Resist
        Luck         // %    feeds crit chance
    }

    /// <summary>Summed gear totals. Indexed by GearStat.</summary>
    public sealed class GearTotals
    {
        private readonly double[] v = new double[Count];
        /// <summary>
        /// Sized from the enum, so adding a GearStat member grows every totals array; indexing
        /// relies on members keeping their default 0..n-1 values.
        /// </summary>
        private static readonly int Count = Enum.GetValues(typeof(GearStat)).Length;

        /// <summary>
        /// Reads by enum ordinal; a stat never added reads 0.
        /// </summary>
        public double this[GearStat s] => v[(int)s];
        public void Add(GearStat s, double amount) => v[(int)s] += amount;
        /// <summary>
        /// Element-wise sum of another totals object; a null argument is ignored.
        /// </summary>
        public void Add(GearTotals other)
        {
            if (other == null) return;
            for (var i = 0; i < Count; i++) v[i] += other.v[i];
        }
        public bool IsEmpty
        {
            get
            {
                // Values within 1e-9 of zero count as empty, so float residue left after adding
                // and removing equal amounts does not mark the totals as used.
                for (var i = 0; i < Count; i++) if (Math.Abs(v[i]) > 1e-9) return false;
                return true;
            }
        }
    }

    public static class GearRules
    {
        /// <summary>
        /// Keys are all lowercase; TryParse trims and lowercases the label before lookup, so "
        /// Attack Speed " matches.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, GearStat> Labels =
            new System.Collections.Generic.Dictionary<string, GearStat>
            {
                { "พลังโจมตี", GearStat.Attack },        { "attack", GearStat.Attack },
                { "พลังป้องกัน", GearStat.Defense },      { "defense", GearStat.Defense },
                { "hp สูงสุด", GearStat.MaxHp },          { "max hp", GearStat.MaxHp },
                { "sp สูงสุด", GearStat.MaxSp },          { "max sp", GearStat.MaxSp },
                { "ฟื้นฟู sp", GearStat.SpRegen },        { "sp regen", GearStat.SpRegen },
                { "ฟื้นฟู hp", GearStat.HpRegen },        { "hp regen", GearStat.HpRegen },
                { "คริติคอล", GearStat.Crit },            { "critical", GearStat.Crit },
                { "ความเร็วโจมตี", GearStat.AttackSpeed }, { "attack speed", GearStat.AttackSpeed },
                { "ความเร็วเคลื่อนที่", GearStat.MoveSpeed }, { "move speed", GearStat.MoveSpeed },
                { "หลบหลีก", GearStat.Evasion },          { "evasion", GearStat.Evasion },
                { "ต้านทาน", GearStat.Resist },           { "resistance", GearStat.Resist },
                { "ต้านเวทย์", GearStat.MagicResist },    { "magic resist", GearStat.MagicResist },
                { "โชค", GearStat.Luck },                 { "luck", GearStat.Luck }
            };

        /// <summary>
        /// Group 1 is an optional sign and group 2 an unsigned integer or decimal; whitespace may
        /// sit between them, and a "%" or any trailing text is ignored.
        /// </summary>
        private static readonly Regex Number = new Regex(@"([+-]?)\s*(\d+(?:\.\d+)?)");

        /// <summary>"+12% พลังโจมตี" etc. Returns false for free text or unknown labels.</summary>
        public static bool TryParse(string label, string value, out GearStat stat, out double amount)
        {
            // Out values must be set on every path; Attack with 0 is what any failed parse leaves.
            stat = GearStat.Attack;
            amount = 0;
            if (string.IsNullOrEmpty(label) || string.IsNullOrEmpty(value)) return false;
            if (!Labels.TryGetValue(label.Trim().ToLowerInvariant(), out stat)) return false;
            // Only the first number in the value is used: "+12% per 5s" gives 12.
            var m = Number.Match(value);
            if (!m.Success) return false;
            // Invariant culture keeps "." as the decimal separator whatever the device locale; "-
            // 7.5" yields -7.5.
            amount = double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture) *
                     (m.Groups[1].Value == "-" ? -1 : 1);
            return true;
        }

        /// <summary>Partner accessory slots.</summary>
        public static bool IsPartnerSlot(string equipSlot) =>
            equipSlot == "collar" || equipSlot == "scarf" || equipSlot == "orb" || equipSlot == "charm";

        // Soft, capped.
        public const double AttackRatingPerDouble = 1000;  // Defense is at parity
        /// <summary>
        /// At 1000 defense DefenseDamageTaken is 1000 / 2000 = 0.5, and 3000 gives 0.25, so returns
        /// shrink but never reach zero.
        /// </summary>
        public const double DefenseRatingPerHalf = 1000;
        /// <summary>
        /// HP doubles at 3000 rating: 1 + 3000 / 3000 = 2.
        /// </summary>
        public const double HpRatingPerDouble = 3000;
        public const double CritDamage = 1.5;              // critDamage
        /// <summary>
        /// Luck counts half toward crit: 20% crit plus 30% luck gives 35%, before the 50% cap.
        /// </summary>
        public const double LuckToCrit = 0.5;              // critChance = crit + luck/2
        public const double MaxCritPercent = 50, MaxAttackSpeedPercent = 50;
        public const double MaxMoveSpeedPercent = 30, MaxEvasionPercent = 30;
        /// <summary>
        /// Caps the sum of Resist and MagicResist, not each on its own: 30 + 25 clamps to 40, so
        /// 0.6 of damage is taken.
        /// </summary>
        public const double MaxResistPercent = 40;

        /// <summary>
        /// Shared by the percent caps below; negative gear totals clamp to 0, so chances never drop
        /// below zero and rates never drop below 1.
        /// </summary>
        private static double Clamp(double x, double lo, double hi) => x < lo ? lo : x > hi ? hi : x;

        /// <summary>Attack/Defense/Hp ratings multiply. Input clamped at 0.</summary>
        public static double AttackMultiplier(double rating) => 1 + Math.Max(0, rating) / AttackRatingPerDouble;

        /// <summary>Fraction of incoming damage taken after Defense (≥ 0).</summary>
        public static double DefenseDamageTaken(double rating) => DefenseRatingPerHalf / (DefenseRatingPerHalf + Math.Max(0, rating));

        /// <summary>Fraction taken after capped, untyped Resist and Magic Resist. Ratings are percents.</summary>
        public static double ResistDamageTaken(double resistPercent, double magicResistPercent) =>
            1 - Clamp(resistPercent + magicResistPercent, 0, MaxResistPercent) / 100.0;

        /// <summary>Composite damage reduction for gear totals. Null totals leave damage unchanged.</summary>
        public static double DamageTaken(GearTotals t) =>
            t == null ? 1 : DefenseDamageTaken(t[GearStat.Defense]) * ResistDamageTaken(t[GearStat.Resist], t[GearStat.MagicResist]);

        /// <summary>
        /// Linear and uncapped: a 1500 rating gives 1.5× HP, and negative ratings count as 0.
        /// </summary>
        public static double MaxHpMultiplier(double rating) => 1 + Math.Max(0, rating) / HpRatingPerDouble;
        /// <returns>Crit chance 0..0.5</returns>
        public static double CritChance(double critPercent, double luckPercent) => Clamp(critPercent + luckPercent * LuckToCrit, 0, MaxCritPercent) / 100.0;
        /// <returns>Attack-rate multiplier, capped 1.5.</returns>
        public static double AttackRate(double percent) => 1 + Clamp(percent, 0, MaxAttackSpeedPercent) / 100.0;
        /// <summary>
        /// Move speed is capped at +30%: a 45% input gives 1.3.
        /// </summary>
        public static double MoveSpeed(double percent) => 1 + Clamp(percent, 0, MaxMoveSpeedPercent) / 100.0;
        /// <summary>
        /// Returns a 0..0.3 probability rather than a multiplier: a 40% input gives 0.3.
        /// </summary>
        public static double EvadeChance(double percent) => Clamp(percent, 0, MaxEvasionPercent) / 100.0;
    }
}
