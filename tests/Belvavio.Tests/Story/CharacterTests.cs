using Belvavio.Core.Save;
using Belvavio.Gameplay.Appearance;
using Belvavio.Gameplay.Save;
using Belvavio.UI.Menus;
using UnityEngine;
using Xunit;

namespace Belvavio.Tests.Story
{
    public class CharacterTests
    {
        [Fact]
        public void CharacterShowsTheTamerAndLearnsCareersPayingOnce()
        {
            SaveSession session = null;
            Play.Boot("Belvavio_Capital", () =>
            {
                session = new GameObject("SaveSession").AddComponent<SaveSession>();
                var vest = ScriptableObject.CreateInstance<CostumeDef>();
                vest.id = "adventure_vest";
                vest.ownedByDefault = true;
                vest.modelPrefab = new GameObject("VestModel");
                vest.modelPrefab.AddComponent<Animator>();
                var catalog = ScriptableObject.CreateInstance<CostumeCatalog>();
                catalog.costumes.Add(vest);
                new GameObject("Tamer").AddComponent<TamerAppearance>().Set("catalog", catalog);
            }, dir => SaveStore.Save(new SaveData { characterCreated = true, prologueDone = true, tutorialDone = true,
                                                    tamer = { level = 3, exp = 40 }, purse = { gold = 200 } }));
            Play.Login(session);

            CharacterPanel.Toggle();
            EngineHost.Step(2);
            Assert.NotNull(GameObject.Find("TamerPreviewRig").GetComponentInChildren<Animator>());
            Assert.Contains("เลเวล 3   EXP 40 / 100\n200 เหรียญ", Play.Screen("~CharacterPanel"));

            Play.Click("เรียน ฟรี", "ผู้ประสาน");
            Assert.True(Play.Until(() => session.Data.careers.Count == 1, 5f));
            Play.Click("เรียน 150", "นักล่าผูกพัน");
            Assert.True(Play.Until(() => session.Data.careers.Count == 2, 5f));
            Play.Click("เรียน 150", "ผู้ดูแลไข่");
            EngineHost.Run(1f);
            Assert.Contains("เหรียญไม่พอ", Play.Screen("~CharacterPanel"));
            Assert.Contains("ผู้ประสาน  เลเวล 1", Play.Screen("~CharacterPanel"));
            Assert.Equal(50, SaveStore.Peek().purse.gold);
            Assert.Equal(new[] { "harmonist", "bondcatcher" }, session.Data.careers.ConvertAll(c => c.id));
            Assert.Empty(Play.Errors);
        }
    }
}
