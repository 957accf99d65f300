/*
 * Checks the tamer's costume, gear, faces and animation, plus the tamer card on the HUD. Helpers
 * build costume definitions from model prefabs that get a skinned body on a one-bone skeleton and
 * a FaceOverlay part. They group three costumes into a catalog where only the first is owned by
 * default. Through the Field's dress callback, they hand that catalog and an animator controller
 * with a Speed float to the TamerAppearance on the tamer body before the scene runs. Tests then
 * equip, damage, cheer, move and press keys, and check which child models, face states and
 * animator values result.
 */
using Belvavio.Gameplay.Appearance;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Belvavio.Tests.Combat
{
    public class LooksTests
    {
        // A model prefab as the art ships it: a skinned body on a one-bone skeleton, with the given parts under it.
        static GameObject Model(string name, string body, params string[] parts)
        {
            // The loaded asset is changed in place: the hips bone, the skinned body and each named
            // part become children of the loaded prefab itself, not of an instance.
            var prefab = Resources.Load<GameObject>("Models/" + name);
            var hips = new GameObject("Hips").transform;
            hips.SetParent(prefab.transform, false);
            // A single triangle 1.7 units tall and 0.4 wide gives the body a real mesh to skin.
            var mesh = new Mesh { vertices = new[] { Vector3.zero, Vector3.up * 1.7f, Vector3.right * 0.4f }, triangles = new[] { 0, 1, 2 } };
            var skin = new GameObject(body).AddComponent<SkinnedMeshRenderer>();
            skin.transform.SetParent(prefab.transform, false);
            skin.sharedMesh = mesh;
            // Binding the body to the hips bone gives it the shape of a skinned model on a
            // skeleton.
            skin.bones = new[] { hips };
            foreach (var p in parts) new GameObject(p, typeof(MeshRenderer)).transform.SetParent(prefab.transform, false);
            return prefab;
        }

        static CostumeDef Costume(string id, bool owned)
        {
            // Each costume's prefab is named after its id, carries a Body and a FaceOverlay part,
            // and gets an Animator.
            var def = ScriptableObject.CreateInstance<CostumeDef>();
            def.id = id;
            def.ownedByDefault = owned;
            def.modelPrefab = Model(id, "Body", "FaceOverlay");
            def.modelPrefab.AddComponent<Animator>();
            return def;
        }

        static void Wardrobe(Field f)
        {
            var catalog = ScriptableObject.CreateInstance<CostumeCatalog>();
            // Only adventure_vest is owned by default. The second test relies on ranger being
            // granted by its save and on royal staying unowned.
            catalog.costumes.AddRange(new[] { Costume("adventure_vest", true), Costume("ranger", false), Costume("royal", false) });
            // The editor AnimatorController gets a Speed float, which the walking check later
            // reads back from the costume's animator.
            var controller = new UnityEditor.Animations.AnimatorController();
            controller.AddParameter("Speed", AnimatorControllerParameterType.Float);
            // The catalog and controller are assigned by field name onto the TamerAppearance of
            // the tamer body.
            f.TamerBody.GetComponent<TamerAppearance>().Set("catalog", catalog).Set("controller", controller);
        }

        [Fact]
        public void TamerCardShowsThePortraitAndFollowsHpGoldAndLevel()
        {
            using var f = new Field(wildAt: 4f, wildExp: 100, dress: Wardrobe, mode: Belvavio.Gameplay.Combat.AutoMode.Manual);
            // With nothing saved, the default-owned costume ends up equipped.
            Assert.Equal("adventure_vest", f.Save.equippedCostume);
            EngineHost.Step();
            // Card values at the start: level 1, 200 of 200 HP and no gold.
            Assert.Equal(("Lv 1", "200 / 200", "0"), (f.Text("TamerLevel"), f.Text("TamerHp"), f.Text("GoldText")));
            var portrait = f.Button("Attack").transform.parent.Find("TamerCard/LivePortrait/Face").GetComponent<RawImage>();
            // The live portrait is ready once its Face image is enabled and has a texture; the
            // test polls for up to 3 seconds.
            Assert.True(Play.Until(() => portrait.enabled && portrait.texture != null, 3f));

            // The wild at 4f hurts the tamer, and the pattern accepts any HP from 100 to 199 out
            // of 200.
            Assert.True(Play.Until(() => f.Text("TamerHp") != "200 / 200", 10f));
            Assert.Matches(@"^1\d\d / 200$", f.Text("TamerHp"));
            // Attacking until gold arrives means the wild died. Its 100 exp takes the tamer to Lv
            // 2, which shows max HP 212.
            f.Click("Attack");
            Assert.True(Play.Until(() => f.Save.purse.gold > 0, 20f));
            EngineHost.Step();
            Assert.Equal(("Lv 2", "212 / 212"), (f.Text("TamerLevel"), f.Text("TamerHp")));
            Assert.True(Play.Until(() => f.Text("GoldText") == f.Save.purse.gold.ToString(), 2f));
            Assert.True(Play.Errors.Count == 0, string.Join("\n", Play.Errors));
        }

        [Fact]
        public void LooksWearTheSavedCostumeRefuseAnUnownedOneDressGearAndReactOnFaces()
        {
            // The save marks ranger as owned and equipped. The dress callback also gives the first
            // partner a Head mesh carrying the five blend shapes in the order Blink, Happy, Angry,
            // Sad, Wide, plus a PartnerFace.
            using var f = new Field(save: d => { d.equippedCostume = "ranger"; d.ownedCostumes.Add("ranger"); }, wildAt: 30f, dress: g =>
            {
                Wardrobe(g);
                var head = new GameObject("Head").AddComponent<SkinnedMeshRenderer>();
                head.transform.SetParent(g.Partners[0].transform, false);
                head.sharedMesh = new Mesh();
                foreach (var k in new[] { "Blink", "Happy", "Angry", "Sad", "Wide" }) head.sharedMesh.AddBlendShapeFrame(k, 100f, null, null, null);
                head.gameObject.AddComponent<PartnerFace>();
            });
            var look = f.TamerBody.GetComponent<TamerAppearance>();
            // The worn costume's model is found as a child named Costume_ followed by the id.
            var model = look.transform.Find("Costume_ranger");
            Assert.Equal("ranger", look.Current.id);
            Assert.NotNull(model);
            // royal is not owned, so Equip returns false and ranger stays current.
            Assert.False(look.Equip("royal"));
            Assert.Equal("ranger", look.Current.id);

            // no art ships: the shipped catalog's helmet piece is a blank placeholder; give it a skinned mesh as its art has
            var helm = OutfitCatalog.Instance.Find("helm_indigo_steel", f.Save.gender).piece;
            // The skinned child gives the helm piece something to dress onto the costume model.
            new GameObject("Helm", typeof(SkinnedMeshRenderer)).transform.SetParent(helm.transform, false);
            // Equipping through the session bag must place a Helm child on the costume model at
            // once. Unequipping must remove it by the next step.
            SaveSessionBag().Equip("helm_indigo_steel", new string[0]);
            Assert.NotNull(model.Find("Helm"));
            SaveSessionBag().Unequip("helm_indigo_steel");
            EngineHost.Step();
            Assert.Null(model.Find("Helm"));

            // Ten damage from the wild must switch the tamer's face to Hurt.
            f.TamerBody.ApplyDamage(f.Wild, 10);
            EngineHost.Step();
            Assert.Equal(FaceExpression.Hurt, f.TamerBody.GetComponent<TamerFace>().Current);
            // Cheer must set the partner's mood to Happy. Blend shape index 1 is Happy in the
            // order added, so a weight above 30 after 0.3 s shows the mood reached the mesh.
            f.Click("Cheer");
            EngineHost.Run(0.3f);
            var face = f.Partners[0].GetComponentInChildren<PartnerFace>();
            Assert.Equal(PartnerFace.Mood.Happy, face.Current);
            Assert.True(face.GetComponent<SkinnedMeshRenderer>().GetBlendShapeWeight(1) > 30f);

            // While walking to x = 5, the costume animator's Speed must exceed 1, and
            // TamerAnimator.Speed must return to 0 after the tamer stops.
            Assert.True(f.Tamer.GetComponent<Belvavio.Gameplay.Movement.TamerMotor>().MoveTo(new Vector3(5f, 0f, 0f), out _));
            EngineHost.Run(0.5f);
            Assert.True(look.CurrentAnimator.GetFloat("Speed") > 1f);
            Assert.True(Play.Until(() => f.TamerBody.GetComponent<TamerAnimator>().Speed == 0f, 5f));
            // The G key must fire the Dance trigger. The check looks for its hash in the set that
            // the costume animator holds under the name triggers.
            new UnityEngine.InputSystem.InputTestFixture().Press(UnityEngine.InputSystem.Keyboard.current.gKey);
            EngineHost.Step();
            Assert.Contains(Animator.StringToHash("Dance"), (System.Collections.Generic.HashSet<int>)look.CurrentAnimator.Get("triggers"));
            Assert.True(Play.Errors.Count == 0, string.Join("\n", Play.Errors));
        }

        /// <summary>
        /// Shortcut to the Bag of the current SaveSession instance.
        /// </summary>
        static Belvavio.Core.Items.BagState SaveSessionBag() => Belvavio.Gameplay.Save.SaveSession.Instance.Bag;
    }
}
