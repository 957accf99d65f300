/*
 * Lists every quest in QuestCatalog that is available, active or claimable, one row each with
 * progress and reward. Available quests get an Accept button and claimable ones a Claim button.
 * The panel opens itself when a QuestGiver raises OpenRequested and copies its open state into
 * QuestGiver.PanelOpen. It also redraws on QuestService.Changed.
 */
using Belvavio.Core.Quests;
using Belvavio.Gameplay.Account;
using Belvavio.Gameplay.Quests;
using UnityEngine;

namespace Belvavio.UI.Menus
{
    /// <summary>
    /// The quest log: quests on offer with Accept, those under way with their count, and those
    /// done with Claim. Opens from the HUD square and when the tamer talks to a quest giver.
    /// </summary>
    public sealed class QuestPanel : MenuPanel<QuestPanel>
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Hook()
        {
            // Removing the handler before adding it keeps one subscription even if the hook runs
            // more than once.
            QuestGiver.OpenRequested -= OnTalk;
            QuestGiver.OpenRequested += OnTalk;
        }

        /// <summary>
        /// Talking to a giver only opens the panel; it never closes one that is already open.
        /// </summary>
        static void OnTalk(QuestGiver giver) { if (!IsOpen) Toggle(); }

        protected override string Title => Loc.T("ภารกิจ", "Quests");

        protected override void Awake()
        {
            base.Awake();
            QuestService.Changed += Refresh;
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            QuestService.Changed -= Refresh;
            // Cleared here because a destroyed panel never passes through SetOpen(false).
            QuestGiver.PanelOpen = false;
        }

        protected override void SetOpen(bool open)
        {
            // Escape, the X button and Toggle all go through this override, so the flag follows
            // every open and close.
            QuestGiver.PanelOpen = open;
            base.SetOpen(open);
        }

        protected override void Fill()
        {
            int shown = 0;
            foreach (QuestDef q in QuestCatalog.All)
            {
                bool available = QuestService.IsAvailable(q), claim = QuestService.CanClaim(q);
                // Quests that are not available, claimable or active are left out.
                if (!available && !claim && !QuestService.IsActive(q)) continue;
                shown++;
                var line = Line(0, q.title + "  ·  " + q.desc + "  ·  " + QuestService.Progress(q) + "/" + q.target
                                   + "  ·  " + QuestCatalog.RewardText(q));
                // When a quest is both available and claimable, Accept wins.
                if (available) Btn(line, Loc.T("รับภารกิจ", "Accept"), () =>
                {
                    QuestService.Accept(q);
                    // Accept is called even when offline; the notice is only an extra message in
                    // that case.
                    if (!ServerSync.Active) Say(Loc.T("รับภารกิจได้เมื่อออนไลน์", "Quests can be taken only while online"));
                });
                else if (claim) Btn(line, Loc.T("รับรางวัล", "Claim"), () => QuestService.Claim(q, ok =>
                {
                    if (!ok) Say(Loc.T("รับรางวัลไม่สำเร็จ ลองใหม่อีกครั้ง", "The reward could not be claimed. Try again"));
                }));
            }
            // Keeps the log from looking empty when no quest qualifies.
            if (shown == 0) Line(0, Loc.T("ยังไม่มีภารกิจ", "No quests right now"));
        }
    }
}
