/*
 * Spawns and recycles wild monsters. Start deactivates the template, creates count clones at
 * random NavMesh points under this object and subscribes to each clone's Died event. On death it
 * pays gold, rolls loot, then runs a coroutine that hides the body after corpseSeconds, waits
 * respawnSeconds, moves it to a new point, heals it and reactivates it. The same instances are
 * reused rather than destroyed.
 */
using System.Collections;
using System.Collections.Generic;
using Belvavio.Core.Items;
using Belvavio.Gameplay.Account;
using Belvavio.Gameplay.Save;
using UnityEngine;
using UnityEngine.AI;

namespace Belvavio.Gameplay.Combat
{
    /// <summary>
    /// ตัวเกิดมอนสเตอร์ป่า: สร้าง N ตัวจาก template บนจุดสุ่มในรัศมี (บน NavMesh)
    /// แล้วให้แต่ละตัวเกิดใหม่หลังตาย (ดีเลย์)
    /// </summary>
    public class WildSpawner : MonoBehaviour
    {
        [SerializeField, Min(1)] private int count = 4;
        [SerializeField] private GameObject template;
        [SerializeField] private float radius = 7f;
        [SerializeField] private float respawnSeconds = 15f;
        [SerializeField] private float corpseSeconds = 0.6f;
        [SerializeField] private LootEntry[] loot = new LootEntry[0];

        private readonly List<Combatant> spawned = new List<Combatant>();

        private void Start()
        {
            if (template == null) return;
            // Deactivating the template makes clones start inactive, so their Awake runs only at
            // SetActive(true), after Died has been subscribed.
            template.SetActive(false);
            for (int i = 0; i < count; i++)
            {
                GameObject go = Instantiate(template, RandomPoint(), Quaternion.Euler(0f, Random.Range(0f, 360f), 0f), transform);
                go.name = template.name + "_" + (i + 1);
                Combatant c = go.GetComponent<Combatant>();
                c.Died += OnDied;
                spawned.Add(c);
                go.SetActive(true); // template ถูกปิดไว้ Awake จึงทำงานตอนนี้
            }
        }

        private void OnDestroy()
        {
            foreach (Combatant c in spawned)
            {
                if (c != null) c.Died -= OnDied;
            }
        }

        /// <summary>
        /// The respawn coroutine runs on this spawner, so deactivating or destroying the spawner
        /// stops pending respawns.
        /// </summary>
        private void OnDied(Combatant c) { DropGold(c); RollLoot(); StartCoroutine(RespawnRoutine(c)); }

        /// <summary>เงินจาก <see cref="WildReward.Gold"/> ของตัวนั้น (สุ่ม ±30%) เข้ากระเป๋าและแจ้งเซิร์ฟเวอร์</summary>
        private static void DropGold(Combatant c)
        {
            SaveSession session = SaveSession.Instance;
            WildReward reward = c != null ? c.GetComponent<WildReward>() : null;
            // Nothing drops when there is no session, no WildReward on the monster, or gold of
            // zero or less.
            if (session == null || reward == null || reward.Gold <= 0) return;
            // For example, a gold value of 12 with a roll of 0.85 gives 10.2, which rounds to 10.
            // Mathf.Max guarantees at least 1.
            int amount = Mathf.Max(1, Mathf.RoundToInt(reward.Gold * Random.Range(0.7f, 1.3f)));
            session.Data.purse.Add(amount);
            ServerSync.Gold(amount);
            GameMessages.Post("+" + amount + " " + Purse.CurrencyName);
        }

        /// <summary>สุ่มของดรอปจากตาราง loot ทีละรายการตาม chance · ได้ชิ้นละ 1 แล้วแจ้งเซิร์ฟเวอร์ · บันทึกเมื่อได้ของ</summary>
        private void RollLoot()
        {
            SaveSession session = SaveSession.Instance;
            if (session == null) return;
            bool any = false;
            foreach (LootEntry e in loot)
            {
                if (e == null || string.IsNullOrEmpty(e.itemId)) continue;
                // Each entry rolls on its own, so one kill can drop several items. A chance of 1
                // always drops.
                if (Random.value > e.chance) continue;
                session.Inventory.Add(e.itemId, 1);
                ServerSync.Simple("loot", "id", e.itemId);
                GameMessages.Post("+1 " + ItemIds.DisplayName(e.itemId));
                any = true;
            }
            // Saves once after all entries, and only if something dropped.
            if (any) session.Persist();
        }

        [System.Serializable]
        public class LootEntry
        {
            public string itemId;
            [Range(0f, 1f)] public float chance;
        }

        private IEnumerator RespawnRoutine(Combatant c)
        {
            yield return new WaitForSeconds(corpseSeconds);
            c.gameObject.SetActive(false);
            yield return new WaitForSeconds(respawnSeconds);
            // The body is moved while inactive. Reactivating it then triggers
            // WildMonsterAI.OnEnable, which records this point as its new home.
            c.transform.position = RandomPoint();
            c.HealFull();
            c.gameObject.SetActive(true);
        }

        private Vector3 RandomPoint()
        {
            // Makes up to 10 attempts to snap a random point in the circle to the NavMesh within 2
            // m, then falls back to the spawner's own position.
            for (int i = 0; i < 10; i++)
            {
                Vector2 circle = Random.insideUnitCircle * radius;
                if (NavMesh.SamplePosition(transform.position + new Vector3(circle.x, 0f, circle.y), out NavMeshHit hit, 2f, NavMesh.AllAreas))
                    return hit.position;
            }
            return transform.position;
        }

        private void OnDrawGizmosSelected()
        {
            Gizmos.color = new Color(1f, 0.4f, 0.1f, 0.6f);
            Gizmos.DrawWireSphere(transform.position, radius);
        }
    }
}
