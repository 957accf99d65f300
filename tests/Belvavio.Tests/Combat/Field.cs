/*
 * Builds in code the objects a forest combat scene holds and lets tests reach them by name. The
 * constructor sets the battle mode and boots the forest scene with two steps. The prepare step
 * writes a new save holding one bond tonic plus any caller changes. The build step creates every
 * root inactive, lets dress adjust it and then activates all roots together. The constructor
 * returns once a partner is out and a wild exists. Build wires the save session, services, camera,
 * Tamer, three partners, the wild spawner and a HUD whose buttons and texts are stored in a name
 * lookup that Click, Button and Text read. Dispose shuts the engine down and resets the language,
 * the mode and the message handler the constructor changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Belvavio.Core.Combat;
using Belvavio.Core.Items;
using Belvavio.Core.Save;
using Belvavio.Gameplay.Appearance;
using Belvavio.Gameplay.Combat;
using Belvavio.Gameplay.Movement;
using Belvavio.Gameplay.Party;
using Belvavio.Gameplay.Save;
using Belvavio.UI.HUD;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.UI;
using Xunit;

namespace Belvavio.Tests.Combat
{
    /// The forest field the combat tests play in, as its scene holds it: the save, the Tamer, the partner bodies of the party's
    /// slots (embit, aquapup, mossling), a WildSpawner of Mosslings, the party services and the HUD that drives them.
    public sealed class Field : IDisposable
    {
        /// <summary>
        /// Member ids of the three partner slots in slot order. Build pairs them by index with
        /// display names and elements.
        /// </summary>
        public static readonly string[] Species = { "embit", "aquapup", "mossling" };
        public TamerCombat Tamer;
        public Combatant TamerBody;
        public PartyFieldController Party;
        public ControlSwitcher Switcher;
        public WildSpawner Spawner;
        /// <summary>
        /// Partner bodies by slot index, filled in by Build.
        /// </summary>
        public readonly GameObject[] Partners = new GameObject[3];
        /// <summary>
        /// Every message posted through GameMessages while the field is alive.
        /// </summary>
        public readonly List<string> Messages = new List<string>();
        /// <summary>
        /// HUD objects keyed by the name given to Btn or Txt, or set directly. Writing an existing
        /// name again replaces the earlier object.
        /// </summary>
        readonly Dictionary<string, GameObject> hud = new Dictionary<string, GameObject>();
        /// <summary>
        /// Roots created inactive. The constructor activates them after dress has run.
        /// </summary>
        readonly List<GameObject> scene = new List<GameObject>();

        public SaveData Save => SaveSession.Instance.Data;
        public Combatant Partner => Party.ActiveBody.GetComponent<Combatant>();
        /// <summary>
        /// The first Combatant under the spawner, or null when it holds none.
        /// </summary>
        public Combatant Wild => Spawner.GetComponentsInChildren<Combatant>().FirstOrDefault();
        public void Click(string button) => hud[button].GetComponent<Button>().onClick.Invoke();
        public Button Button(string name) => hud[name].GetComponent<Button>();
        public string Text(string name) => hud[name].GetComponent<Text>().text;
        /// <summary>
        /// Only active popup texts, since GetComponentsInChildren is called without
        /// includeInactive.
        /// </summary>
        public string[] Popups => hud["Damage"].GetComponentsInChildren<Text>().Select(t => t.text).ToArray();

        /// Boots the field with the save given (embit owned, as a new save), the wild Mosslings <paramref name="wildAt"/>
        /// metres ahead of the Tamer, and plays until the first partner has come out.
        public Field(Action<SaveData> save = null, float wildAt = 6f, int wildHp = 100, int wilds = 1, int wildExp = 20,
                     Action<Field> dress = null, AutoMode mode = AutoMode.SemiAuto)
        {
            // Mode is static and outlives the field, so Dispose puts it back to SemiAuto.
            BattleSettings.Mode = mode;
            Play.Boot("Belvavio_SecretForest", () =>
            {
                // Dispose removes the same handler, so messages from later tests do not reach this
                // list.
                GameMessages.Posted += Messages.Add;
                Build(wildAt, wildHp, wilds, wildExp);
                dress?.Invoke(this);
                // Activating only after dress lets callers change components before those
                // components wake up.
                foreach (var go in scene) go.SetActive(true);
            }, dir =>
            {
                Loc.Set(Language.English);
                var data = new SaveData();
                // Every field save starts with one bond tonic, added before the caller's edits.
                data.items.Add(new ItemStack { id = "bond_tonic", count = 1 });
                save?.Invoke(data);
                SaveStore.Save(data);
            });
            // Waits for an active partner that is not mid-swap and for a spawned wild. The
            // constructor fails if neither has appeared after 5 s.
            Assert.True(Play.Until(() => Party.ActiveBody != null && !Party.IsSwapping && Wild != null, 5f));
        }

        // The session quits into its own data folder, before the next test's boot points the player at another.
        public void Dispose()
        {
            EngineHost.Shutdown();
            GameMessages.Posted -= Messages.Add;
            // Restores Thai, the language the boss tests also set again on exit.
            Loc.Set(Language.Thai);
            BattleSettings.Mode = AutoMode.SemiAuto;
        }

        /// <summary>
        /// Creates an inactive top-level object and records it for activation.
        /// </summary>
        GameObject Root(string name, params Type[] components)
        {
            var go = new GameObject(name);
            go.SetActive(false);
            foreach (var t in components) go.AddComponent(t);
            scene.Add(go);
            return go;
        }

        static GameObject Child(string name, Transform parent, params Type[] components)
        {
            // RectTransform goes to the GameObject constructor so the object is created with it.
            // The other types are added after parenting. Children are not tracked and become
            // active along with their root.
            var go = new GameObject(name, components.Where(t => t == typeof(RectTransform)).ToArray());
            go.transform.SetParent(parent, false);
            foreach (var t in components.Where(t => t != typeof(RectTransform))) go.AddComponent(t);
            return go;
        }

        void Build(float wildAt, int wildHp, int wilds, int wildExp)
        {
            Root("Save", typeof(SaveSession));
            var services = Root("Services", typeof(HatcheryController), typeof(ProgressionService), typeof(ItemUseService),
                                typeof(BondGrief), typeof(ControlSwitcher), typeof(StatusFx));
            var cam = Root("Main Camera", typeof(Camera));
            // Tagged MainCamera so that Camera.main finds it.
            cam.tag = "MainCamera";
            cam.transform.position = new Vector3(0f, 12f, -12f);
            cam.transform.rotation = Quaternion.Euler(45f, 0f, 0f);

            var tamer = Root("Tamer", typeof(TamerMotor), typeof(Combatant), typeof(SpPool), typeof(TamerCombat),
                             typeof(TamerAppearance), typeof(TamerFace), typeof(TamerAnimator));
            // Fields are set by name while the Tamer is still inactive.
            TamerBody = tamer.GetComponent<Combatant>().Set("displayName", "Tamer").Set("faction", Faction.Player).Set("maxHp", 200);
            tamer.GetComponent<SpPool>().Set("max", 60);
            tamer.GetComponent<TamerAnimator>().Set("appearance", tamer.GetComponent<TamerAppearance>());
            Tamer = tamer.GetComponent<TamerCombat>();

            string[] names = { "Embit", "Aquapup", "Mossling" };
            Element[] elements = { Element.Fire, Element.Water, Element.Flora };
            // The party array has 12 slots. Only the first three are filled, and the rest keep
            // default values.
            var members = new PartyFieldController.FieldMember[12];
            for (int i = 0; i < 3; i++)
            {
                var body = Partners[i] = Root(names[i], typeof(Combatant), typeof(SpPool), typeof(MonsterForms),
                    typeof(MonsterSkills), typeof(CompanionFollower), typeof(CompanionCombatAI), typeof(ExhaustionGuard));
                var visual = Child("Visual", body.transform, typeof(MeshFilter), typeof(MeshRenderer));
                body.GetComponent<Combatant>().Set("displayName", names[i]).Set("faction", Faction.Player).Set("element", elements[i]);
                body.GetComponent<MonsterForms>().Set("tamerSp", tamer.GetComponent<SpPool>())
                    .Set("sproutName", names[i]).Set("bloomName", names[i] + " Bloom");
                body.GetComponent<MonsterSkills>().Set("skills", new[] { new MonsterSkills.Skill { name = "Spark" } });
                body.GetComponent<CompanionFollower>().Leader = tamer.transform;
                body.GetComponent<CompanionCombatAI>().Tamer = Tamer;
                members[i] = new PartyFieldController.FieldMember { id = Species[i], displayName = names[i], body = body };
            }
            Party = Root("Party", typeof(PartyFieldController)).GetComponent<PartyFieldController>()
                .Set("tamer", tamer.transform).Set("members", members);
            Tamer.Set("motor", tamer.GetComponent<TamerMotor>()).Set("party", Party);
            tamer.GetComponent<TamerFace>().Set("party", Party);

            // The template is built through Root so it starts inactive, but it is taken off the
            // activation list below. It therefore stays inactive and serves only as the spawner's
            // template.
            var template = Root("Mossling", typeof(WildMonsterAI), typeof(WildReward), typeof(Capturable));
            template.transform.position = new Vector3(0f, 0f, wildAt);
            Child("Visual", template.transform);
            Child("HealthBar", template.transform, typeof(HealthBar3D)).GetComponent<HealthBar3D>()
                .Set("fill", Child("Fill", template.transform).transform);
            template.GetComponent<Combatant>().Set("displayName", "Mossling").Set("element", Element.Flora).Set("maxHp", wildHp);
            template.GetComponent<WildReward>().Set("exp", wildExp);
            template.GetComponent<Capturable>().Set("memberId", "mossling").Set("speciesName", "Mossling");
            Spawner = Root("Wilds", typeof(WildSpawner)).GetComponent<WildSpawner>().Set("template", template)
                .Set("count", wilds).Set("radius", 0f)
                .Set("loot", new[] { new WildSpawner.LootEntry { itemId = "bond_tonic", chance = 1f } });
            // The spawner sits where the template was placed, wildAt metres along z from the
            // origin. Its loot entry has chance 1 for a bond tonic.
            Spawner.transform.position = template.transform.position;
            scene.Remove(template);

            services.GetComponent<HatcheryController>().Set("party", Party).Set("tamer", TamerBody);
            services.GetComponent<ProgressionService>().Set("party", Party).Set("tamer", TamerBody);
            services.GetComponent<ItemUseService>().Set("party", Party).Set("hatchery", services.GetComponent<HatcheryController>());
            services.GetComponent<BondGrief>().Set("party", Party).Set("tamer", TamerBody);
            Switcher = services.GetComponent<ControlSwitcher>().Set("tamerMotor", tamer.GetComponent<TamerMotor>()).Set("party", Party);

            var canvas = Root("HUD", typeof(Canvas)).transform;
            Child("Damage", canvas, typeof(RectTransform), typeof(DamageNumbers));
            CombatHud combat = Child("CombatHud", canvas, typeof(RectTransform), typeof(CombatHud)).GetComponent<CombatHud>()
                .Set("party", Party).Set("tamer", Tamer).Set("attackButton", Btn("Attack", canvas)).Set("autoButton", Btn("Auto", canvas))
                .Set("autoLabel", Txt("AutoLabel", canvas)).Set("formButton", Btn("Form", canvas)).Set("formLabel", Txt("FormLabel", canvas));
            // Each skill key gets a button, a name text and a cooldown text named after it. For
            // example, skill1 gives Skill1, Skill1Name and Skill1Cd.
            foreach (var s in new[] { "skill1", "cheer", "guard", "hex" })
            {
                string n = char.ToUpper(s[0]) + s.Substring(1);
                combat.Set(s, new CombatHud.SkillView { button = Btn(n, canvas), nameText = Txt(n + "Name", canvas), cooldownText = Txt(n + "Cd", canvas) });
            }
            Child("CaptureButton", canvas, typeof(RectTransform), typeof(CaptureButtonView)).GetComponent<CaptureButtonView>()
                .Set("tamer", Tamer).Set("button", Btn("Capture", canvas)).Set("nameText", Txt("CaptureName", canvas));
            // One slot button per partner, each with a status chip image and a text registered as
            // Slot0Chip, Slot1Chip and Slot2Chip.
            for (int i = 0; i < 3; i++)
            {
                var slot = Btn("Slot" + i, canvas).gameObject.AddComponent<PartySlotButton>().Set("party", Party).Set("slotIndex", i);
                slot.Set("statusChip", Child("Chip", slot.transform, typeof(RectTransform), typeof(Image)).GetComponent<Image>())
                    .Set("statusText", Txt("Slot" + i + "Chip", slot.transform));
            }
            Child("ControlSwitch", canvas, typeof(RectTransform), typeof(ControlSwitchButton)).GetComponent<ControlSwitchButton>()
                .Set("switcher", Switcher).Set("party", Party).Set("button", Btn("Control", canvas)).Set("label", Txt("ControlLabel", canvas));
            var card = Child("TamerCard", canvas, typeof(RectTransform), typeof(TamerCardView)).GetComponent<TamerCardView>()
                .Set("tamer", TamerBody).Set("combat", Tamer).Set("hpText", Txt("TamerHp", canvas)).Set("spText", Txt("TamerSp", canvas))
                .Set("levelText", Txt("TamerLevel", canvas));
            // Portrait is registered by hand because it is a plain Image, not made by Btn or Txt.
            hud["Portrait"] = Child("Portrait", card.transform, typeof(RectTransform), typeof(Image));
            Child("PartnerCard", canvas, typeof(RectTransform), typeof(CompanionCardView)).GetComponent<CompanionCardView>()
                .Set("party", Party).Set("nameText", Txt("PartnerName", canvas)).Set("hpText", Txt("PartnerHp", canvas))
                .Set("levelText", Txt("PartnerLevel", canvas)).Set("expText", Txt("PartnerExp", canvas));
            Child("Gold", canvas, typeof(RectTransform), typeof(GoldChip)).GetComponent<GoldChip>().Set("label", Txt("GoldText", canvas));
            Child("TargetFrame", canvas, typeof(RectTransform), typeof(TargetFrameView)).GetComponent<TargetFrameView>()
                .Set("tamer", Tamer).Set("nameText", Txt("TargetName", canvas)).Set("levelText", Txt("TargetLevel", canvas));
            // Damage is registered under the name that the Popups property reads.
            hud["Damage"] = canvas.Find("Damage").gameObject;
        }

        /// <summary>
        /// Buttons get an Image as well, and each is registered under its name for Click and Button
        /// to look up.
        /// </summary>
        Button Btn(string name, Transform parent)
        {
            var go = Child(name, parent, typeof(RectTransform), typeof(Image), typeof(Button));
            hud[name] = go;
            return go.GetComponent<Button>();
        }

        Text Txt(string name, Transform parent)
        {
            var go = Child(name, parent, typeof(RectTransform), typeof(Text));
            hud[name] = go;
            return go.GetComponent<Text>();
        }
    }
}
