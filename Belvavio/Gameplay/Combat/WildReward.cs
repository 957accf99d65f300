/*
 * Holds a monster's level, experience and gold values and applies the level to its Combatant
 * during Awake. The gold value is read by the spawner's gold drop.
 */
using UnityEngine;

namespace Belvavio.Gameplay.Combat
{
    /// <summary>
    /// ค่าตอบแทนของมอนสเตอร์ป่าแต่ละตัว: เลเวล · exp · เงิน
    /// ตายแล้ว <see cref="WildSpawner"/> จะมอบเงินให้ผู้เล่น
    /// </summary>
    [RequireComponent(typeof(Combatant))]
    public class WildReward : MonoBehaviour
    {
        [SerializeField, Min(1)] private int level = 3;
        [SerializeField, Min(0)] private int exp = 20;
        [SerializeField, Min(0)] [Tooltip("Coins dropped (± 30 %)")]
        private int gold = 12;

        public int Level => level;
        public int Exp => exp;
        public int Gold => gold;

        private void Awake()
        {
            GetComponent<Combatant>().ApplyLevel(level);
        }
    }
}
