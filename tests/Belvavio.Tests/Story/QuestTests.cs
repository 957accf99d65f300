using Belvavio.Core.Quests;
using Belvavio.Core.Save;
using Belvavio.Gameplay.Movement;
using Belvavio.Gameplay.Quests;
using Belvavio.Gameplay.Save;
using Belvavio.UI.HUD;
using Belvavio.UI.Menus;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Belvavio.Tests.Story
{
    public class QuestTests
    {
        [Fact]
        public void TalkToRenAcceptCountClaimAndTheBadge()
        {
            SaveSession session = null;
            QuestGiver ren = null;
            GameObject questsSquare = null;
            Play.Boot("Belvavio_Capital", () =>
            {
                session = new GameObject("SaveSession").AddComponent<SaveSession>();
                new GameObject("Tamer").AddComponent<TamerMotor>();
                ren = new GameObject("Ren").AddComponent<QuestGiver>();
                ren.transform.position = new Vector3(2f, 0f, 0f);
                // The quests square must exist, because the QuestBadge is looked for under it.
                questsSquare = new GameObject("Menu_ภารกิจ", typeof(RectTransform), typeof(Image), typeof(Button), typeof(HudMenuButton));
            }, dir => SaveStore.Save(new SaveData { characterCreated = true, prologueDone = true, tutorialDone = true }));
            Play.Login(session);

            Transform marker = null;
            // "!" marks a quest Ren can give. It turns to "?" once the count is met.
            Assert.True(Play.Until(() => (marker = ren.transform.Find("QuestMarker")) != null && marker.gameObject.activeSelf, 2f));
            Assert.Equal("!", marker.GetComponent<TextMesh>().text);
            Assert.True(Play.Until(() => Play.Screen("~QuestPrompt").Contains("อาจารย์เรน  (มีภารกิจ)"), 2f));

            GameObject.Find("~QuestPrompt").GetComponentInChildren<Button>().onClick.Invoke();
            Assert.True(QuestPanel.IsOpen && QuestGiver.PanelOpen);
            // Clicks the accept button on the named quest's row.
            Play.Click("รับภารกิจ", "ลูกค้าประจำ");
            Assert.Contains("ลูกค้าประจำ  ·  ซื้อของที่ร้านคู่หู 3 ครั้ง  ·  0/3", Play.Screen("~QuestPanel"));

            // The server keeps the count; its state comes back with each answer.
            var server = new SaveData { quests = { new QuestProgress { id = "n01", progress = 3 } } };
            // Progress 3 arrives from the server and reaches the panel as 3/3; nothing is counted
            // locally.
            QuestService.OnServerState(server, session.Data);
            EngineHost.Step(2);
            Assert.Equal("?", marker.GetComponent<TextMesh>().text);
            Assert.Contains("3/3", Play.Screen("~QuestPanel"));
            var badge = questsSquare.transform.Find("QuestBadge");
            Assert.True(Play.Until(() => badge != null && badge.gameObject.activeSelf, 2f));

            Play.Click("รับรางวัล", "ลูกค้าประจำ");
            // Claiming pays 150 gold and one incubator_warmth. The badge hides once nothing is
            // left to claim.
            Assert.True(Play.Until(() => session.Data.purse.gold == 150, 5f));
            Assert.True(Play.Until(() => !badge.gameObject.activeSelf, 2f));
            Assert.True(session.Data.quests[0].claimed);
            // A missing item reads as 0, so the assertion fails instead of throwing.
            Assert.Equal(1, session.Data.items.Find(s => s.id == "incubator_warmth")?.count ?? 0);
            Assert.Empty(Play.Errors);
        }
    }
}
