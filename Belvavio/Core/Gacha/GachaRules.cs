/*
 * Rolls gacha pulls against a banner's weight table and turns each rolled kind into a concrete
 * reward. Pull drives the loop: Roll picks a kind, hard pity or the 10-pull guarantee may override
 * it, then Pick resolves an id, paying gems when every costume is owned and gold for a duplicate
 * accessory. The pity counter is passed by reference and written back. Costumes and items won
 * earlier in the same call count as owned for later pulls in it.
 */
using System;
using System.Collections.Generic;
using Belvavio.Core.Items;

namespace Belvavio.Core.Gacha
{
    // Gacha banners, weighted rolls and pity accounting.

    [Serializable]
    public class GachaReward { public string kind; public string id; public int count; }

    /// <summary>
    /// Returned by Pull: the banner id, the pity value after the last pull, and one reward per pull
    /// in pull order.
    /// </summary>
    [Serializable]
    public class GachaResult
    {
        public string banner;
        public int pity;
        public GachaReward[] results;
    }

    [Serializable]
    public class GachaCounter { public string banner; public int pity; public int pulls; }

    public sealed class GachaBanner
    {
        public string id; public int cost1; public int cost10; public int pity;
        public string[] costumes;      // ids owned once, never again
        public string[] accessories;   // dupe → gold
        public KeyValuePair<string, int>[] table; // permille: kind → weight
    }

    public static class GachaRules
    {
        public const int AllOwnedGems = 50, DuplicateAccessoryGold = 1000, CoinsPrize = 500, WarmthPrize = 2;

        /// <summary>
        /// Weights 30 + 90 + 130 + 300 + 450 sum to 1000, so an unforced roll gives costume 3.0%,
        /// accessory 9.0%, catalyst 13.0%, warmth 30.0% and coins 45.0%.
        /// </summary>
        public static readonly GachaBanner Dreamy = new GachaBanner
        {
            id = "dreamy", cost1 = 100, cost10 = 900, pity = 50,
            costumes = new[] { "fairy_sakura", "witch_star", "dragon_princess" },
            accessories = new[] { "acc_sakura_bag", "acc_moon_bag", "acc_dragon_brooch" },
            table = new[]
            {
                new KeyValuePair<string, int>("costume", 30),
                new KeyValuePair<string, int>("accessory", 90),
                new KeyValuePair<string, int>("catalyst", 130),
                new KeyValuePair<string, int>("warmth", 300),
                new KeyValuePair<string, int>("coins", 450)
            }
        };
        public static readonly GachaBanner Hero = new GachaBanner
        {
            id = "hero", cost1 = 100, cost10 = 900, pity = 50,
            costumes = new[] { "male_mage", "male_paladin" },
            accessories = new[] { "ring_azure_gem", "charm_storm_feather", "helm_indigo_steel" },
            table = new[]
            {
                new KeyValuePair<string, int>("costume", 30),
                new KeyValuePair<string, int>("accessory", 90),
                new KeyValuePair<string, int>("catalyst", 130),
                new KeyValuePair<string, int>("warmth", 300),
                new KeyValuePair<string, int>("coins", 450)
            }
        };

        /// <summary>
        /// Exact, case-sensitive id match; unknown or null ids return null, so callers must check
        /// before passing the result to Pull.
        /// </summary>
        public static GachaBanner Find(string id) =>
            id == Dreamy.id ? Dreamy : id == Hero.id ? Hero : null;

        /// <summary>gender "male" → Hero banner, anything else → Dreamy (the female banner).</summary>
        public static GachaBanner ForGender(string gender) => gender == "male" ? Hero : Dreamy;

        /// <summary>
        /// Only a count of exactly 10 gets the bundled price (900 against 10 × 100 = 1000); every
        /// other count is charged cost1.
        /// </summary>
        public static int Cost(GachaBanner b, int count) => count == 10 ? b.cost10 : b.cost1;

        /// <summary>
        /// Turns a permille weight into a display percent: 30 becomes 3.0. A kind absent from the
        /// table shows 0.
        /// </summary>
        public static float Percent(GachaBanner b, string kind)
        {
            foreach (var kv in b.table)
                if (kv.Key == kind) return kv.Value / 10f;
            return 0;
        }

        /// <summary>Roll a slot per pull; costume hard pity while costumes remain unowned;
        /// a 10-pull guarantees an exclusive by the last pull. <paramref name="hasItem"/>
        /// is combined with reward ids granted earlier in this same pull. Mutates
        /// <paramref name="pity"/>.</summary>
        public static GachaResult Pull(GachaBanner b, int count, ICollection<string> ownedCostumes,
            Func<string, bool> hasItem, ref int pity, System.Random rng)
        {
            // A copy, so costumes won during this call are tracked without changing the caller's
            // collection.
            var owned = new HashSet<string>(ownedCostumes ?? new string[0]);
            // Item ids granted earlier in this call, so a second copy of the same accessory in one
            // 10-pull pays gold.
            var gotItems = new HashSet<string>();
            var results = new List<GachaReward>();
            var exclusive = false;
            for (var i = 0; i < count; i++)
            {
                var kind = Roll(b, rng);
                // Hard pity fires when the next pull would reach b.pity (pity 49 with b.pity 50:
                // 49 + 1 >= 50) and an unowned costume exists. Otherwise, the last pull of a
                // 10-pull with no costume or accessory roll yet becomes an accessory.
                if (Array.Exists(b.costumes, c => !owned.Contains(c)) && pity + 1 >= b.pity)
                    kind = "costume";
                else if (count == 10 && i == count - 1 && !exclusive && kind != "costume")
                    kind = "accessory";
                var reward = Pick(b, kind, owned, id => gotItems.Contains(id) || (hasItem != null && hasItem(id)), rng);
                // Set from the kind, not the reward, so an all-owned costume that paid gems or a
                // duplicate accessory that paid gold still satisfies the 10-pull guarantee.
                if (kind == "costume" || kind == "accessory") exclusive = true;
                // Pity resets only on an actual costume reward; gems from an all-owned costume
                // roll keep it counting up.
                pity = reward.kind == "costume" ? 0 : pity + 1;
                // Keeps the same costume from being picked again later in this call.
                if (reward.kind == "costume") owned.Add(reward.id);
                if (reward.kind == "item") gotItems.Add(reward.id);
                results.Add(reward);
            }
            return new GachaResult { banner = b.id, pity = pity, results = results.ToArray() };
        }

        private static string Roll(GachaBanner b, System.Random rng)
        {
            // Scales to 0..1000 and subtracts each weight in turn: a roll of 500 passes costume
            // 30, accessory 90 and catalyst 130 (250 left) and lands in warmth 300.
            var roll = rng.NextDouble() * 1000.0;
            foreach (var kv in b.table)
            {
                if (roll < kv.Value) return kv.Key;
                roll -= kv.Value;
            }
            // Reached only when the weights sum to less than 1000 and the roll falls past them.
            return "coins";
        }

        private static GachaReward Pick(GachaBanner b, string kind, HashSet<string> owned,
            Func<string, bool> has, System.Random rng)
        {
            switch (kind)
            {
                case "costume":
                    var unowned = new List<string>();
                    foreach (var c in b.costumes) if (!owned.Contains(c)) unowned.Add(c);
                    if (unowned.Count == 0) // all costumes owned → gems instead of coins
                        return new GachaReward { kind = "gems", id = "", count = AllOwnedGems };
                    // Uniform pick among the costumes not yet owned.
                    return new GachaReward { kind = "costume", id = unowned[rng.Next(unowned.Count)], count = 1 };
                case "accessory":
                    var acc = b.accessories[rng.Next(b.accessories.Length)];
                    // A duplicate, whether already held or won earlier in this call, pays
                    // DuplicateAccessoryGold and keeps the accessory id; a new one becomes a
                    // single item.
                    return has(acc)
                        ? new GachaReward { kind = "gold", id = acc, count = DuplicateAccessoryGold }
                        : new GachaReward { kind = "item", id = acc, count = 1 };
                case "catalyst":
                    return new GachaReward { kind = "item", id = ItemIds.HatchCatalyst, count = 1 };
                case "warmth":
                    return new GachaReward { kind = "item", id = ItemIds.IncubatorWarmth, count = WarmthPrize };
                // Coins and any unrecognised kind pay CoinsPrize gold with an empty id.
                default:
                    return new GachaReward { kind = "gold", id = "", count = CoinsPrize };
            }
        }
    }
}
