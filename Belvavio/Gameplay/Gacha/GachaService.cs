/*
 * Runs gacha pulls for a banner against the current save session, and keeps the save's gems,
 * costumes, inventory, gold and per-banner pity counters in step with the results. Pull checks the
 * session, the in-flight flag and the gem cost. It then either asks the server and applies its
 * answer, or rolls locally with the shared random generator. Both routes end in Apply, which
 * charges the cost, grants each reward, updates the banner counter, persists the save and raises
 * Changed. The other methods read ownership and pity state and turn ids into display text.
 */
using System;
using Belvavio.Core.Gacha;
using Belvavio.Core.Save;
using Belvavio.Gameplay.Account;
using Belvavio.Gameplay.Save;
using UnityEngine;

namespace Belvavio.Gameplay.Gacha
{
    /// <summary>Pulls against the save's purse/inventory/costumes/counters.</summary>
    public static class GachaService
    {
        /// <summary>
        /// One generator, created once with the class, is shared by all local pulls.
        /// </summary>
        private static readonly System.Random rng = new System.Random();

        public static event Action Changed;

        /// <summary>A pull is in flight against the server; no new pull starts while this reads true.</summary>
        public static bool Pulling { get; private set; }

        private static SaveSession Session
        {
            get { return SaveSession.Instance; }
        }

        public static int Gems
        {
            get { return Session != null ? Session.Data.purse.gems : 0; }
        }

        /// <summary>
        /// Returns the banner's saved counter, creating one and adding it to the save the first
        /// time a banner is asked for. Without a session it returns a fresh counter that is stored
        /// nowhere, so any change to it is lost.
        /// </summary>
        public static GachaCounter Counter(string banner)
        {
            SaveData data = Session != null ? Session.Data : null;
            if (data == null)
            {
                return new GachaCounter { banner = banner };
            }

            GachaCounter found = data.gachaPity.Find(x => x.banner == banner);
            if (found == null)
            {
                found = new GachaCounter { banner = banner };
                data.gachaPity.Add(found);
            }

            return found;
        }

        public static int PullsToPity(GachaBanner b)
        {
            // At least one pull is always reported. A banner pity of 90 with a saved count of 88
            // gives 2, and a saved count of 95 still gives 1.
            return Math.Max(1, b.pity - Counter(b.id).pity);
        }

        public static bool OwnsCostume(string id)
        {
            return Session != null && Session.Data.ownedCostumes.Contains(id);
        }

        public static int OwnedCostumes(GachaBanner b)
        {
            int n = 0;
            for (int i = 0; i < b.costumes.Length; i++)
            {
                if (OwnsCostume(b.costumes[i]))
                {
                    n++;
                }
            }

            return n;
        }

        /// <summary>
        /// Pull `count` times. With the server present this ASKS it — the roll, the pity counter
        /// and the wallet are decided there, and what comes back is what the save applies. With no
        /// server the same random runs locally so the scene keeps working in isolation.
        /// </summary>
        public static void Pull(GachaBanner b, int count, Action<GachaResult, string> done)
        {
            SaveSession session = Session;
            // A missing session, a null banner, or a pull still waiting on the server all end with
            // the same refusal message and no change to the save.
            if (session == null || b == null || Pulling)
            {
                done?.Invoke(null, Loc.T("ยังหมุนไม่ได้ตอนนี้", "You can't pull right now"));
                return;
            }

            int cost = GachaRules.Cost(b, count);
            // The client's own gate too — so "gems not enough" is explained without a round trip.
            if (session.Data.purse.gems < cost)
            {
                done?.Invoke(null, Loc.T("เพชรไม่พอ (ต้องใช้ " + cost + ")", "Not enough gems (need " + cost + ")"));
                return;
            }

            if (ServerSync.Active)
            {
                // The flag is set before the request and cleared first thing in the callback,
                // whatever the outcome, so a later Pull is blocked only while this answer is
                // outstanding.
                Pulling = true;
                ServerSync.RequestGacha(b.id, count, res =>
                {
                    Pulling = false;
                    if (res == null)
                    {
                        // The server did not take the pull; the client does not re-roll locally.
                        done?.Invoke(null, Loc.T("เซิร์ฟเวอร์ไม่รับการหมุนครั้งนี้ ลองใหม่อีกครั้ง",
                                                 "The server didn't accept this pull. Please try again"));
                        return;
                    }

                    // The server's result is applied as returned, including its pity value. The
                    // gem cost is still charged on the client from the banner's cost rule.
                    Apply(session, b, count, res);
                    done?.Invoke(res, null);
                });
                return;
            }

            // Local pulls start from the saved pity, and the roll is given the owned costumes and
            // a check for items already in the inventory.
            int pity = Counter(b.id).pity;
            GachaResult r = GachaRules.Pull(
                b, count,
                session.Data.ownedCostumes,
                id => session.Inventory.Count(id) > 0,
                ref pity, rng);
            Apply(session, b, count, r);
            done?.Invoke(r, null);
        }

        private static void Apply(SaveSession session, GachaBanner b, int count, GachaResult r)
        {
            SaveData data = session.Data;
            // Charges the same cost that Pull checked the purse against, before any reward is
            // granted.
            data.purse.TryPayGems(GachaRules.Cost(b, count));
            for (int i = 0; i < r.results.Length; i++)
            {
                GachaReward g = r.results[i];
                // Rewards are dispatched on their kind string. An already owned costume is not
                // added twice, and any kind other than these four grants nothing.
                if (g.kind == "costume")
                {
                    if (!data.ownedCostumes.Contains(g.id))
                    {
                        data.ownedCostumes.Add(g.id);
                    }
                }
                else if (g.kind == "item")
                {
                    session.Inventory.Add(g.id, g.count);
                }
                else if (g.kind == "gold")
                {
                    data.purse.Add(g.count);
                }
                else if (g.kind == "gems")
                {
                    data.purse.AddGems(g.count);
                }
            }

            GachaCounter c = Counter(b.id);
            // The stored pity is replaced by the result's value, while the pull total grows by
            // count. For example, a 10-pull on a counter at 30 pulls leaves 40.
            c.pity = r.pity;
            c.pulls = c.pulls + count;

            // Changed fires only after the save has been persisted.
            session.Persist();
            Changed?.Invoke();
        }

        /// <summary>
        /// TEST ONLY gems grant — only without a server; a real purchase will live server-side
        /// with its own validation.
        /// </summary>
        public static bool GrantTestGems(int amount)
        {
            // Refused when there is no session or while the server is active, so this grant works
            // only when pulls roll locally.
            if (Session == null || ServerSync.Active)
            {
                return false;
            }

            Session.Data.purse.AddGems(amount);
            Session.Persist();
            Changed?.Invoke();
            return true;
        }

        public static string CostumeName(string id)
        {
            switch (id)
            {
                case "fairy_sakura":      return Loc.T("ชุดนางฟ้าซากุระ", "Sakura Fairy Outfit");
                case "witch_star":        return Loc.T("ชุดแม่มดดวงดาว", "Starlight Witch Outfit");
                case "dragon_princess":   return Loc.T("ชุดเจ้าหญิงมังกร", "Dragon Princess Outfit");
                case "male_mage":         return Loc.T("ชุดจอมเวทราตรี", "Night Mage Outfit");
                case "male_paladin":      return Loc.T("ชุดพาลาดินแสงทอง", "Golden Paladin Outfit");
                default:                  return id;
            }
        }

        /// <summary>Names of the items a pull can land.</summary>
        public static string ItemName(string id)
        {
            switch (id)
            {
                case "acc_sakura_bag":     return Loc.T("กระเป๋าซากุระ", "Sakura Handbag");
                case "acc_moon_bag":       return Loc.T("กระเป๋าจันทร์เสี้ยว", "Crescent Moon Bag");
                case "acc_dragon_brooch":  return Loc.T("เข็มกลัดปีกมังกร", "Dragon Wing Brooch");
                case "hatch_catalyst":     return Loc.T("ตัวเร่งฟักไข่", "Hatch Catalyst");
                case "incubator_warmth":   return Loc.T("ไออุ่นฟักไข่", "Incubator Warmth");
                case "ring_azure_gem":     return Loc.T("แหวนอัญมณีฟ้า", "Azure Gem Ring");
                case "charm_storm_feather": return Loc.T("ขนนกพายุ", "Storm Feather");
                case "helm_indigo_steel":  return Loc.T("หมวกเหล็กครามเข้ม", "Indigo Steel Helm");
                // An unknown id comes back unchanged.
                default:                    return id;
            }
        }

        public static string Describe(GachaReward g)
        {
            switch (g.kind)
            {
                case "costume":  return CostumeName(g.id);
                // Items show a count suffix only above one, for example " x3".
                case "item":     return ItemName(g.id) + (g.count > 1 ? " x" + g.count : "");
                case "gems":     return Loc.T("เพชร ", "Gems ") + g.count + Loc.T(" (มีครบทุกชุดแล้ว)", " (all outfits owned)");
                // Any other kind reads as coins. An empty id gives a plain amount such as "1,500
                // coins", while with an id the line also names that item as already owned.
                default:         return string.IsNullOrEmpty(g.id)
                                     ? g.count.ToString("N0") + Loc.T(" เหรียญ", " coins")
                                     : g.count.ToString("N0") + Loc.T(" เหรียญ (มี" + ItemName(g.id), " coins (already have " + ItemName(g.id)) + Loc.T(" แล้ว)", ")");
            }
        }
    }
}
