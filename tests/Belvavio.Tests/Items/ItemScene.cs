using System;
using System.Collections.Generic;
using Belvavio.Core.Combat;
using Belvavio.Core.Save;
using Belvavio.Gameplay.Combat;
using Belvavio.Gameplay.Movement;
using Belvavio.Gameplay.Party;
using Belvavio.Gameplay.Save;
using UnityEngine;
using UnityEngine.UI;

namespace Belvavio.Tests.Items
{
    /// What the base scene holds for the egg, item, shop and gacha tests: the save, the Tamer, the party
    /// (embit owned; mossling and pyra not yet), the hatchery and the item service.
    static class ItemScene
    {
        public static SaveSession Session;
        public static PartyFieldController Party;
        public static HatcheryController Hatchery;
        public static ItemUseService Service;
        public static Transform Tamer, Center;
        public static readonly List<string> Said = new List<string>();

        static ItemScene() { GameMessages.Posted += Said.Add; }

        public static T Make<T>(string name, params object[] wiring) where T : Component => On<T>(new GameObject(name), wiring);

        /// Adds a component as the scene holds it: its fields are set before it wakes.
        public static T On<T>(GameObject go, params object[] wiring) where T : Component
        {
            go.SetActive(false);
            var c = go.AddComponent<T>();
            for (int i = 0; i < wiring.Length; i += 2) c.Set((string)wiring[i], wiring[i + 1]);
            go.SetActive(true);
            return c;
        }

        public static T Ui<T>(string name) where T : Component => new GameObject(name).AddComponent<T>();

        static PartyFieldController.FieldMember Member(string id, string name) => new PartyFieldController.FieldMember
        {
            id = id, displayName = name, body = Make<Combatant>(name, "faction", Faction.Player, "displayName", name).gameObject,
        };

        public static void Open(Action<SaveData> save = null, Action more = null)
        {
            Play.Boot("Belvavio_Capital", () =>
            {
                Session = Make<SaveSession>("Save");
                var tamer = Make<Combatant>("Tamer", "faction", Faction.Player);
                tamer.gameObject.AddComponent<TamerMotor>();
                tamer.gameObject.AddComponent<TamerCombat>();
                Tamer = tamer.transform;
                Center = new GameObject("HatcheryCenter").transform;
                Center.position = new Vector3(40f, 0f, 0f);
                Party = Make<PartyFieldController>("Party", "tamer", Tamer,
                    "members", new[] { Member("embit", "Embit"), Member("mossling", "Mossling"), Member("pyra", "Pyra") });
                Hatchery = Make<HatcheryController>("Hatchery", "party", Party, "tamer", tamer, "hatcheryCenter", Center);
                Service = Make<ItemUseService>("Items", "party", Party, "hatchery", Hatchery);
                more?.Invoke();
            }, dir =>
            {
                var data = new SaveData { prologueDone = true };
                save?.Invoke(data);
                SaveStore.Save(data);
            });
            Loc.Set(Language.English);
            EngineHost.Step(2);
            Said.Clear();
        }
    }

    /// The item tests read the game in English (ItemScene.Open) and put its Thai back when they end.
    public abstract class InEnglish : IDisposable
    {
        public void Dispose() => Loc.Set(Language.Thai);
    }
}
