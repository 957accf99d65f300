/*
 * Covers the boot flow's character screen for a player who already has a save. OldSave writes a
 * level-7 female character with the given prologue flag, and Costume makes a costume definition
 * whose model is a bare object named by its id. The first test logs in with a guest account id and
 * name stored in PlayerPrefs, then makes a new character over the old one. It checks the new save,
 * a .bak backup of the old save and exactly one more batch counted by ServerSync. The second
 * continues the old character and checks that nothing is backed up.
 */
using System.IO;
using Belvavio.Core.Save;
using Belvavio.Gameplay.Account;
using Belvavio.Gameplay.Appearance;
using Belvavio.Gameplay.Save;
using Belvavio.UI.Boot;
using UnityEngine;
using Xunit;

namespace Belvavio.Tests.Boot
{
    public class CharacterFlowTests
    {
        CharacterFlowView character;

        static void OldSave(bool prologueDone)
        {
            var d = SaveData.NewCharacter("female");
            d.tamer.level = 7;
            d.prologueDone = prologueDone;
            SaveStore.Save(d);
        }

        static CostumeDef Costume(string id)
        {
            var def = ScriptableObject.CreateInstance<CostumeDef>();
            def.id = id;
            def.modelPrefab = new GameObject(id);
            return def;
        }

        [Fact]
        public void NewCharacterBacksUpTheOldSaveAndTellsTheServer()
        {
            LoginView login = null;
            CharacterPreviewStage stage = null;
            BootScene.Flow(f =>
            {
                login = f.View<LoginView>("login");
                character = f.View<CharacterFlowView>("character");
                stage = new GameObject("Stage").AddComponent<CharacterPreviewStage>();
                var catalog = ScriptableObject.CreateInstance<CostumeCatalog>();
                catalog.costumes.AddRange(new[] { Costume("adventure_vest"), Costume("male_adventure") });
                character.Set("stage", stage).Set("catalog", catalog);
            }, _ =>
            {
                OldSave(true);
                PlayerPrefs.SetString("belvavio.account.id", "guest-1");
                PlayerPrefs.SetString("belvavio.account.name", "Mira");
                PlayerPrefs.Save();
            });
            EngineHost.Run(0.6f);
            login.Click("tapArea");
            Assert.True(Play.Until(() => character.Text("selectInfo") != ""));
            Assert.Equal(("Mira", "Level 7   ·   Female   ·   1 partners"), (character.Text("selectName"), character.Text("selectInfo")));
            var sync = Object.FindAnyObjectByType<ServerSync>();
            // This is the batch count before the new character exists; creating one must raise it
            // by exactly one, as checked at the end.
            var sent = (long)sync.Get("lastBatch");
            character.Click("newButton");
            character.Click("warnYes");
            // The name field comes filled with the account name stored in PlayerPrefs.
            Assert.Equal("Mira", character.Ui<UnityEngine.UI.InputField>("nameInput").text);
            character.Click("maleCard");
            // Choosing the male card shows the catalog's male costume under the stage's turntable.
            Assert.True(stage.transform.Find("Turntable/Costume_male_adventure").gameObject.activeSelf);
            character.Click("createConfirm");
            Assert.True(BootScene.Entered());
            var save = SaveStore.Peek();
            // The replacement is a male level-1 character whose prologue has not run, so the old
            // level 7 survives only in the backup.
            Assert.Equal(("male", 1, false), (save.gender, save.tamer.level, save.prologueDone));
            // Exactly one file matches the .bak-2 pattern, and it holds the old level-7 character.
            var backup = Assert.Single(Directory.GetFiles(Application.persistentDataPath, "belvavio_save.json.bak-2*"));
            Assert.Equal(7, JsonUtility.FromJson<SaveData>(File.ReadAllText(backup)).tamer.level);
            Assert.Equal(sent + 1, (long)sync.Get("lastBatch"));
            Assert.Empty(Play.Errors);
        }

        [Fact]
        public void ContinueKeepsTheSavedCharacter()
        {
            BootScene.Flow(f => character = f.View<CharacterFlowView>("character"), _ => OldSave(false));
            Assert.True(Play.Until(() => character.Text("selectInfo") != ""));
            Assert.Equal("This character's prologue isn't finished. The opening scene will play again.", character.Text("selectNote"));
            character.Click("continueButton");
            Assert.True(BootScene.Entered());
            Assert.Equal(7, SaveStore.Peek().tamer.level);
            Assert.Empty(Directory.GetFiles(Application.persistentDataPath, "*.bak-*"));
        }
    }
}
