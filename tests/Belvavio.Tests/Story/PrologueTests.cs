using System.IO;
using Belvavio.Core.Save;
using Belvavio.Gameplay.Movement;
using Belvavio.Gameplay.Party;
using Belvavio.Gameplay.Save;
using Belvavio.Gameplay.Story;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Belvavio.Tests.Story
{
    public class PrologueTests
    {
        /// <summary>
        /// Adds a child with a RectTransform under the parent and returns the new T on it.
        /// </summary>
        static T Part<T>(string name, Component parent) where T : Component
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent.transform, false);
            return go.AddComponent<T>();
        }

        // The StoryUI prefab the director instantiates.
        static StoryUI StoryPrefab()
        {
            var ui = new GameObject("StoryUI", typeof(RectTransform)).AddComponent<StoryUI>();
            var dialogue = Part<Image>("Dialogue", ui);
            var narration = Part<CanvasGroup>("Narration", ui);
            var confirm = Part<Image>("Confirm", ui);
            var tag = Part<Button>("Tag", ui);
            // The template's Label child is the text the test later reads from Tag_1.
            Part<Text>("Label", tag);
            return ui.Set("dialogueRoot", dialogue.gameObject).Set("speakerText", Part<Text>("Speaker", dialogue))
                .Set("bodyText", Part<Text>("Body", dialogue)).Set("advanceButton", Part<Button>("Advance", ui))
                .Set("narration", narration).Set("narrationText", Part<Text>("Text", narration))
                .Set("tagRoot", Part<RectTransform>("Tags", ui)).Set("tagTemplate", tag)
                .Set("confirmRoot", confirm.gameObject).Set("confirmTitle", Part<Text>("Title", confirm))
                .Set("confirmBody", Part<Text>("Body", confirm)).Set("confirmYes", Part<Button>("Yes", confirm))
                .Set("confirmNo", Part<Button>("No", confirm));
        }

        static Transform At(string name, float x, float z)
        {
            var t = new GameObject(name).transform;
            t.position = new Vector3(x, 0f, z);
            return t;
        }

        /// <summary>
        /// Party members are set while the object is inactive, so they are in place before its
        /// Awake runs.
        /// </summary>
        static void Scene()
        {
            new GameObject("SaveSession").AddComponent<SaveSession>();
            new GameObject("Main Camera").AddComponent<Camera>().tag = "MainCamera";
            new GameObject("Tamer").AddComponent<TamerMotor>();
            var party = new GameObject("Party");
            party.SetActive(false);
            var ids = new[] { "embit", "leafy", "aquo" };
            party.AddComponent<PartyFieldController>().Set("members", System.Array.ConvertAll(ids,
                id => new PartyFieldController.FieldMember { id = id, displayName = "คู่หู " + id, body = new GameObject(id) }));
            party.SetActive(true);
            // Eggs stand at z = 10 and x = -2 + 2·index: embit at -2, leafy at 0, aquo at 2.
            var eggs = System.Array.ConvertAll(ids, id => At("Egg_" + id, -2f + 2f * System.Array.IndexOf(ids, id), 10f).gameObject.AddComponent<PrologueEgg>());
            for (int i = 0; i < eggs.Length; i++) { eggs[i].memberId = ids[i]; eggs[i].displayName = "ไข่ " + ids[i]; eggs[i].elementName = "ไฟ"; }
            new GameObject("Prologue").AddComponent<PrologueDirector>().Set("uiPrefab", StoryPrefab())
                .Set("guardian", new GameObject("Guardian").AddComponent<GuardianOfLight>()).Set("eggs", eggs)
                .Set("wakePoint", At("Wake", 0f, 0f)).Set("guardianPoint", At("GuardianPoint", 0f, 5f));
        }

        [Fact]
        public void StoryPlaysLineByLineThePickedEggHatchesIntoThePartyOnce()
        {
            // Writes a fresh character save before the scene starts. The returned folder is reused
            // for the second boot.
            var dir = Play.Boot("Belvavio_SecretForest", Scene, d => SaveStore.Save(SaveData.NewCharacter("male")));
            GameObject ui = null;
            // The director instantiates the prefab under the name "~StoryUI".
            Assert.True(Play.Until(() => (ui = GameObject.Find("~StoryUI")) != null, 2f));
            var story = ui.GetComponent<StoryUI>();
            var next = (Button)story.Get("advanceButton");
            var narration = (Text)story.Get("narrationText");
            string[] oldWorld = PrologueScript.OldWorld(true);
            // The narration shows the old-world lines one at a time and waits for Advance between
            // them.
            Assert.True(Play.Until(() => narration.text == oldWorld[0], 10f));
            EngineHost.Run(1.5f);
            next.onClick.Invoke();
            Assert.True(Play.Until(() => narration.text == oldWorld[1], 2f));

            var tags = (Transform)story.Get("tagRoot");
            // Advance is pressed every frame until the egg tags appear. The 200 s limit covers the
            // whole narration. Tag_1 is the second egg, leafy.
            Assert.True(Play.Until(() => { next.onClick.Invoke(); return tags.Find("Tag_1") != null && tags.Find("Tag_1").gameObject.activeSelf; }, 200f));
            Assert.Equal("ไข่ leafy", tags.Find("Tag_1").GetComponentInChildren<Text>().text);
            tags.Find("Tag_1").GetComponent<Button>().onClick.Invoke();
            var confirm = (GameObject)story.Get("confirmRoot");
            // Picking a tag asks for confirmation before anything hatches.
            Assert.True(Play.Until(() => confirm.activeSelf, 5f));
            Assert.StartsWith("ไข่ leafy", ((Text)story.Get("confirmTitle")).text);
            ((Button)story.Get("confirmYes")).onClick.Invoke();

            // The director object removes itself once the story ends.
            Assert.True(Play.Until(() => { next.onClick.Invoke(); return GameObject.Find("Prologue") == null; }, 200f));
            var save = SaveStore.Peek();
            Assert.True(save.prologueDone);
            // Only the chosen egg joins the party, and only once.
            Assert.Equal(new[] { "leafy" }, save.ownedMembers);
            Assert.True(GameObject.Find("leafy").activeSelf);
            Assert.Empty(Play.Errors);

            // The second boot reuses the first run's save, where the prologue is done. The
            // director leaves within 1 s and never spawns the UI.
            Play.Boot("Belvavio_SecretForest", Scene, d => File.Copy(Path.Combine(dir, "belvavio_save.json"), Path.Combine(d, "belvavio_save.json")));
            Assert.True(Play.Until(() => GameObject.Find("Prologue") == null, 1f));
            Assert.Null(GameObject.Find("~StoryUI"));
        }
    }
}
