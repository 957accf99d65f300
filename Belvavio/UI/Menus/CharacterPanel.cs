/*
 * Lays out the tamer sheet in two columns. A preview image node is made once in Awake and sits in
 * the left half. Fill puts the name, level with EXP toward the next level, coins, and one row per
 * career in CareerCatalog into the right column. Careers not yet learned get a Learn button priced
 * at CareerService.NextLearnCost. The rows are redrawn whenever CareerService raises Changed,
 * besides the base panel's own triggers.
 */
using Belvavio.Core.Careers;
using Belvavio.Core.Items;
using Belvavio.Core.Progression;
using Belvavio.Gameplay.Account;
using Belvavio.Gameplay.Careers;
using Belvavio.Gameplay.Save;
using UnityEngine;
using UnityEngine.UI;

namespace Belvavio.UI.Menus
{
    /// <summary>
    /// The Tamer: a live preview of the character beside the level, EXP and coins, and the
    /// careers with what learning the next one costs.
    /// </summary>
    public sealed class CharacterPanel : MenuPanel<CharacterPanel>
    {
        protected override int Columns => 2;
        protected override string Title => Loc.T("ตัวละคร", "Character");

        protected override void Awake()
        {
            base.Awake();
            var preview = Node("Preview", frame, new Vector2(0.25f, 0.5f), new Vector2(0f, -10f), new Vector2(308f, 704f));
            preview.gameObject.AddComponent<RawImage>();
            preview.gameObject.AddComponent<TamerPreview>();
            // Paired with the removal in OnDestroy, so a destroyed panel is never called back.
            // Refresh itself does nothing while the panel is closed.
            CareerService.Changed += Refresh;
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            CareerService.Changed -= Refresh;
        }

        protected override void Fill()
        {
            var session = SaveSession.Instance;
            if (session == null) return;
            TamerProgress tamer = session.Data.tamer;
            string name = AccountService.PlayerName;
            // An empty player name shows the generic tamer label.
            Line(1, string.IsNullOrEmpty(name) ? Loc.T("เทมเมอร์", "Tamer") : name, true);
            Line(1, Loc.T("เลเวล ", "Level ") + tamer.level + "   EXP " + tamer.exp + " / " + LevelRules.TamerExpToNext(tamer.level));
            Line(1, session.Data.purse.gold.ToString("N0") + " " + Purse.CurrencyName);
            Line(1, Loc.T("อาชีพ", "Careers"), true);
            foreach (CareerDef c in CareerCatalog.All)
            {
                int level = CareerService.Level(c.id);
                var line = Line(1, c.name + (level > 0 ? Loc.T("  เลเวล ", "  Level ") + level : "") + "  ·  " + c.desc);
                // Learned careers get only their level, with no button.
                if (level > 0) continue;
                // The same price shows on every unlearned row, since the cost is read once per row
                // from CareerService and is not tied to the career.
                int cost = CareerService.NextLearnCost;
                Btn(line, Loc.T("เรียน ", "Learn ") + (cost > 0 ? cost.ToString("N0") : Loc.T("ฟรี", "free")), () => CareerService.Learn(c.id, ok =>
                {
                    if (ok) return;
                    // On failure the cost is read again at that moment. If the purse cannot cover
                    // it, the notice says coins are short; otherwise it blames being offline.
                    Say(SaveSession.Instance != null && !SaveSession.Instance.Data.purse.CanAfford(CareerService.NextLearnCost)
                        ? Loc.T("เหรียญไม่พอ", "Not enough coins")
                        : Loc.T("เรียนอาชีพได้เมื่อออนไลน์", "Careers can be learned only while online"));
                }));
            }
        }
    }
}
