using UnityEngine;
using Belvavio.Gameplay.Combat;
using Belvavio.Gameplay.Save;

namespace Belvavio.Gameplay.Party
{
    /// <summary>
    /// The Tamer takes the loss of a partner hard.
    /// When one of the creatures the Tamer walks with is driven down, the Tamer's own HP falls
    /// by the same fixed fraction — 20% of its max HP, every time, whatever it was hit for.
    ///
    /// The fraction is fixed rather than a formula over anything: one rule a player can hold in
    /// their head, and a swap (which is not a fall) costs nothing.
    /// </summary>
    public class BondGrief : MonoBehaviour
    {
        [SerializeField] PartyFieldController party;
        [SerializeField] Combatant tamer;

        /// <summary>Share of the Tamer's max HP a fallen partner costs. 0.2 = 20%.</summary>
        [SerializeField, Range(0f, 1f)] float hpFraction = 0.2f;

        /// <summary>
        /// Subscribing here and unsubscribing in OnDisable keeps the pair balanced, so a disabled
        /// BondGrief costs the Tamer nothing. A party assigned after enabling is never subscribed.
        /// </summary>
        void OnEnable()  { if (party != null) party.MemberFainted += OnMemberFainted; }
        void OnDisable() { if (party != null) party.MemberFainted -= OnMemberFainted; }

        void OnMemberFainted(int slot, string memberId)
        {
            // A Tamer that is already dead takes no further grief.
            if (tamer == null || tamer.IsDead) return;

            // Ceil so a partner is never worth nothing, and Min with (Hp-1) so the Tamer
            // survives into its downed state and can heal — grief alone must not be the
            // thing that puts it out.
            int cost = Mathf.Min(Mathf.CeilToInt(tamer.MaxHp * hpFraction), tamer.Hp - 1);
            // With 1 HP left, Hp - 1 is 0, so the fall costs nothing. Example: MaxHp 87 at 0.2
            // gives 17.4, rounded up to 18; at Hp 10 it is capped at 9, leaving 1.
            if (cost <= 0) return;

            tamer.ApplyDamage(null, cost);
            Save.GameMessages.Post(Loc.T(
                $"Tamer เสียใจที่ {party.GetDisplayName(slot)} ล้ม  HP -{cost}",
                $"The Tamer grieves as {party.GetDisplayName(slot)} falls  HP -{cost}"));
        }
    }
}
