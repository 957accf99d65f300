using UnityEngine;
using Belvavio.Gameplay.Account;
using Belvavio.Gameplay.Combat;
using Belvavio.Gameplay.Save;

namespace Belvavio.Gameplay.Party
{
    /// <summary>
    /// Uses a consumable from the shared bag. A Bond Tonic rescues an exhausted
    /// active Partner or otherwise heals it. Incubator Warmth and Hatch Catalyst
    /// act on the hatchery's best egg. A Nest Slot adds a nest.
    /// </summary>
    public class ItemUseService : MonoBehaviour
    {
        public static ItemUseService Instance { get; private set; }

        /// <summary>
        /// Last one awake becomes the shared instance.
        /// </summary>
        void Awake() => Instance = this;
        void OnDestroy() { if (Instance == this) Instance = null; }

        [SerializeField] private PartyFieldController party;
        [SerializeField] private HatcheryController hatchery;

        /// <summary>Fraction of max HP a Bond Tonic restores.</summary>
        [SerializeField, Range(0, 1)] private float tonicHealFraction = 0.4f;

        /// <summary>
        /// Null without a save session. Count then reports 0, so CanUse refuses every item.
        /// </summary>
        private static Core.Items.Inventory Inv =>
            SaveSession.Instance != null ? SaveSession.Instance.Inventory : null;

        public int Count(string itemId) => Inv == null ? 0 : Inv.Count(itemId);

        /// <summary>Exhaustion guard of the player's active body (tonic target).</summary>
        public ExhaustionGuard ActiveGuard =>
            party != null && party.ActiveBody != null
                ? party.ActiveBody.GetComponent<ExhaustionGuard>()
                : null;

        /// <summary>Whether a use is currently possible — for enabling buttons.</summary>
        public bool CanUse(string itemId, bool say = false)
        {
            // An item not in the bag is never usable, whatever its effect would be.
            if (Count(itemId) <= 0) return false;
            switch (itemId)
            {
                case "bond_tonic":
                {
                    var guard = ActiveGuard;
                    // An exhausted guard takes priority: the tonic is usable even at full HP.
                    if (guard != null && guard.IsExhausted) return true;
                    var c = ActiveCombatant;
                    // Otherwise it only heals a living Partner that is missing HP.
                    return c != null && !c.IsDead && c.Hp < c.MaxHp;
                }
                case "incubator_warmth":
                    return hatchery != null && hatchery.BestEggForItems() != null;
                case "hatch_catalyst":
                    // With a target egg but an unaffordable fee, the refusal can be announced.
                    // Without a target egg it falls through to a silent false.
                    if (hatchery != null && hatchery.BestEggForItems() != null &&
                        !hatchery.CanUseCatalyst())
                    {
                        if (say) GameMessages.Post(Loc.T("เหรียญไม่พอสำหรับค่าฟักไข่", "Not enough coins for the hatching fee"));
                        return false;
                    }
                    return hatchery != null && hatchery.BestEggForItems() != null;
                case "nest_slot":
                    return hatchery != null;
                default:
                    return false;
            }
        }

        /// <summary>Uses one item, applying its effect. False if it can't be used.</summary>
        public bool Use(string itemId)
        {
            // say is true here, so a player-initiated use reports a fee shortfall.
            if (!CanUse(itemId, true)) return false;
            switch (itemId)
            {
                case "bond_tonic":
                {
                    var guard = ActiveGuard;
                    if (guard != null && guard.IsExhausted)
                        return guard.Rescue();
                    // Leaving the switch falls through to the heal below.
                    break;
                }
                case "incubator_warmth":
                    return Consume(itemId, () => hatchery.ApplyWarmth());
                case "hatch_catalyst":
                {
                    // The target egg's id is read before the catalyst runs, so the sync names the
                    // egg the effect acts on.
                    return Consume(itemId, () => hatchery.ApplyCatalyst(),
                        hatchery.BestEggForItems()?.memberId);
                }
                case "nest_slot":
                    return Consume(itemId, () => hatchery.AddNest());
                default:
                    return false;
            }
            // Bond Tonic on a non-exhausted Partner heals it instead.
            return Consume(itemId, () =>
            {
                var c = ActiveCombatant;
                // Rounds up: MaxHp 37 × 0.4 = 14.8 heals 15. Any positive MaxHp with a positive
                // fraction heals at least 1.
                c.Heal(Mathf.CeilToInt(c.MaxHp * tonicHealFraction));
                GameMessages.Post(c.DisplayName + " recovered with a Bond Tonic");
            });
        }

        /// <summary>Active Partner's combatant — the heal target when not exhausted.</summary>
        private Combatant ActiveCombatant =>
            party != null && party.ActiveBody != null
                ? party.ActiveBody.GetComponent<Combatant>()
                : null;

        /// <summary>Whether Incubator Warmth can be applied to the given nested, not yet ready egg.</summary>
        public bool CanWarmEgg(string memberId)
        {
            if (Count("incubator_warmth") <= 0 || hatchery == null || hatchery.Hatchery == null) return false;
            var egg = hatchery.Hatchery.Find(memberId);
            // Warmth targets only an egg sitting in a nest that is not yet ready.
            return egg != null && egg.InNest && !hatchery.Hatchery.IsReady(egg, hatchery.Now);
        }

        public bool UseWarmthOnEgg(string memberId)
        {
            if (!CanWarmEgg(memberId)) return false;
            return Consume("incubator_warmth", () => hatchery.ApplyWarmthTo(memberId), memberId);
        }

        /// <summary>
        /// Order matters. The bag is charged first, and a failed consume stops everything. Only
        /// then are the server sync, the effect and the save run.
        /// </summary>
        private static bool Consume(string itemId, System.Action effect, string memberId = null)
        {
            if (Inv == null || !Inv.TryConsume(itemId, 1)) return false;
            ServerSync.Use(itemId, memberId);
            effect();
            SaveSession.Instance.Persist();
            return true;
        }
    }
}
