/*
 * Plays full boss fights in the forest and volcano scenes. It checks the banner text, popups,
 * reward toasts and saved boss records across three fights on one save. Body builds an inactive
 * player-faction combatant with a Visual child and a nav agent. Fight boots a scene with a Tamer,
 * a partner, a party controller, a control switcher, a combat HUD and damage numbers, logs the
 * server in and walks the Tamer to the arena centre. It then plays by dodging on each telegraph
 * and attacking once the warning has passed. Each Fight returns the save it read after the fight,
 * and the next call boots from it, so the second forest fight sees the first win.
 */
using System.Collections.Generic;
using System.Linq;
using Belvavio.Core.Boss;
using Belvavio.Core.Combat;
using Belvavio.Core.Save;
using Belvavio.Gameplay.Account;
using Belvavio.Gameplay.Boss;
using Belvavio.Gameplay.Combat;
using Belvavio.Gameplay.Movement;
using Belvavio.Gameplay.Party;
using Belvavio.Gameplay.Save;
using Belvavio.UI.HUD;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.UI;
using Xunit;

namespace Belvavio.Tests.Boss
{
    public class BossFightTests
    {
        static GameObject Body(string name, Vector3 at, params System.Type[] parts)
        {
            var go = new GameObject(name);
            // The object is kept inactive so its components are added and configured before Awake
            // and OnEnable run. Fight activates every body together at the end of setup.
            go.SetActive(false);
            go.transform.position = at;
            new GameObject("Visual").transform.SetParent(go.transform, false);
            go.AddComponent<NavMeshAgent>();
            go.AddComponent<Combatant>().Set("faction", Faction.Player).Set("attack", 4000).Set("maxHp", 5000);
            foreach (var p in parts) go.AddComponent(p);
            return go;
        }

        // One fight in `scene` on the save `data`, with what the map holds (Tamer, partner, party, control switch,
        // combat HUD, damage numbers) and the server logged in: the Tamer walks up to the arena. Returns the save.
        static SaveData Fight(string scene, Vector3 center, SaveData data, List<string> seen)
        {
            Button attack = null;
            TamerMotor motor = null;
            Transform popups = null;
            PartyFieldController party = null;
            // The first lambda builds the map contents. The second sets English and writes the
            // incoming save, so the scene's SaveSession finds it.
            Play.Boot(scene, () =>
            {
                new GameObject("Save").AddComponent<SaveSession>();
                // The Tamer starts 25 m back along z from the centre, so reaching the arena takes
                // a walk.
                var tamer = Body("Tamer", center + new Vector3(0, 0, -25), typeof(TamerMotor), typeof(TamerCombat));
                var partner = Body("embit", center + new Vector3(1, 0, -26), typeof(CompanionFollower), typeof(CompanionCombatAI));
                partner.GetComponent<CompanionFollower>().Set("leader", tamer.transform);
                motor = tamer.GetComponent<TamerMotor>();
                // The party, HUD and damage-number objects stay inactive until every reference is
                // set, then the final loop activates them all at once.
                var partyGo = new GameObject("Party"); partyGo.SetActive(false);
                party = partyGo.AddComponent<PartyFieldController>().Set("tamer", tamer.transform)
                    .Set("members", new[] { new PartyFieldController.FieldMember { id = "embit", body = partner } });
                tamer.GetComponent<TamerCombat>().Set("party", party);
                new GameObject("ControlSwitch").AddComponent<ControlSwitcher>().Set("tamerMotor", motor).Set("party", party);
                var canvas = new GameObject("Hud", typeof(RectTransform)); canvas.AddComponent<Canvas>();
                attack = new GameObject("Attack", typeof(RectTransform)).AddComponent<Button>();
                var hud = new GameObject("CombatHud"); hud.SetActive(false);
                hud.AddComponent<CombatHud>().Set("party", party).Set("tamer", tamer.GetComponent<TamerCombat>()).Set("attackButton", attack);
                var numbers = new GameObject("DamageNumbers", typeof(RectTransform)); numbers.SetActive(false);
                numbers.transform.SetParent(canvas.transform, false);
                numbers.AddComponent<DamageNumbers>();
                popups = numbers.transform;
                foreach (var go in new[] { tamer, partner, partyGo, hud, numbers }) go.SetActive(true);
            }, dir => { Loc.Set(Language.English); SaveStore.Save(data); });
            // Login runs on SaveSession.Instance because the test has no host behaviour of its
            // own.
            SaveSession.Instance.StartCoroutine(ServerSync.Login(null));
            Assert.True(Play.Until(() => ServerSync.Active, 10f));
            // The arena object must exist before the walk, or the fight can never start.
            Assert.NotNull(GameObject.Find("~BossArena"));

            Assert.True(motor.MoveTo(center, out _));
            Assert.True(Play.Until(() => BossArena.Fighting, 20f));
            Assert.NotNull(GameObject.Find("BossArenaScenery"));
            // One step before reading the banner, so its text has been filled in.
            EngineHost.Step();
            seen.Add(GameObject.Find("Banner").GetComponent<Text>().text);
            var boss = Object.FindAnyObjectByType<SpermCellBoss>();
            var dodge = GameObject.Find("Dodge").GetComponent<Button>();
            var partner = party.ActiveBody.GetComponent<Combatant>();
            bool warned = false;
            // The player rolls away while the ground warns, then closes in and presses attack.
            Assert.True(Play.Until(() =>
            {
                // The attack branch runs only after the first warning has been seen and cleared.
                // The active mover then heads for the boss, and warned stays true for the rest of
                // the fight.
                if (GameObject.Find("Telegraph") != null) { warned = true; dodge.onClick.Invoke(); }
                else if (warned) { ControlSwitcher.Instance.Mover.MoveTo(boss.transform.position, out _); attack.onClick.Invoke(); }
                // Includes inactive texts, so popups already hidden by this poll are still
                // collected.
                seen.AddRange(popups.GetComponentsInChildren<Text>(true).Select(t => t.text));
                return !BossArena.Fighting;
            }, 60f));
            Assert.True(warned);
            // The partner must end at full HP, so dodging is expected to have avoided all boss
            // damage.
            Assert.Equal(partner.MaxHp, partner.Hp);
            Assert.Empty(Play.Errors);
            // Reads the save back from disk so the next Fight boots from what this one stored.
            return SaveStore.Load();
        }

        [Fact]
        public void PartnerBeatsTheForestAndVolcanoBossesAndTheRewardTiersAreSaved()
        {
            var toasts = new List<string>();
            System.Action<string> toast = toasts.Add;
            // Toasts are collected across all three fights. The handler is removed in finally so
            // later tests do not feed this list.
            GameMessages.Posted += toast;
            try
            {
                var seen = new List<string>();
                var forest = new Vector3(72f, 0f, -142f);
                var data = Fight("Belvavio_SecretForest", forest, new SaveData { characterCreated = true, prologueDone = true }, seen);
                // The second forest fight falls on the same day, so its toast names the repeat
                // reward.
                data = Fight("Belvavio_SecretForest", forest, data, seen);
                data = Fight("Belvavio_Volcano", new Vector3(0f, 0f, 150f), data, seen);
                Assert.Contains("Sperm Cell  Lv 50", seen);
                Assert.Contains("Pyroclast Drake  Lv 99", seen);
                Assert.Contains("Dazed!", seen);
                Assert.DoesNotContain("Fired up!", seen);
                Assert.Equal(new[]
                {
                    "First victory reward: 6,000 coins · 3,000 EXP + items",
                    "Repeat reward (today's main reward already claimed): 100 coins",
                    "First victory reward: 40,000 coins · 8,000 EXP + items",
                }, toasts.Where(t => t.Contains("reward")));
                // The gold equals the three reward coin amounts added together: 6,000 + 100 +
                // 40,000 = 46,100.
                Assert.Equal(46100, data.purse.gold);
                int today = BossRewards.ThaiDay(System.DateTime.UtcNow);
                // Each record holds a boss id, a win count and a day equal to ThaiDay of the
                // current UTC time.
                Assert.Equal(new[] { ("sperm_cell", 2, today), ("pyroclast", 1, today) }, data.bossRecords.Select(r => (r.id, r.wins, r.day)));
            }
            finally { GameMessages.Posted -= toast; Loc.Set(Language.Thai); }
        }
    }
}
