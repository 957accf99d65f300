using UnityEngine;
using UnityEngine.AI;
using Belvavio.Gameplay.Account;
using Belvavio.Gameplay.Boss;
using Belvavio.Gameplay.Save;

namespace Belvavio.Gameplay.Combat
{
    /// <summary>
    /// Exhaustion safety net. When near-exhaustion is enabled or a boss fight
    /// is on, a lethal hit makes the combatant "collapse" (lie down, stop
    /// acting) at 1 hp for windowSeconds instead of dying.
    /// A Bond Tonic - used by hand, or on its own in Full Auto - wakes it with
    /// part of its health back. When the window lapses it dies, or during a
    /// boss fight BossArena.NotifyPartnerDown decides what happens.
    /// </summary>
    [RequireComponent(typeof(Combatant))]
    public class ExhaustionGuard : MonoBehaviour
    {
        [SerializeField] float windowSeconds = 5f;
        [SerializeField, Range(0f, 1f)] float rescueHealFraction = 0.4f; // Bond Tonic
        [SerializeField] float collapseRollDegrees = 75f;  // how far they topple over

        /// <summary>Whether the combatant is collapsed; TimeLeft is the seconds
        /// left in the window.</summary>
        public bool IsExhausted => self != null && self.IsExhausted;
        /// <summary>
        /// The last frame can push timeLeft below zero; the property reads 0 then.
        /// </summary>
        public float TimeLeft => IsExhausted ? Mathf.Max(0f, timeLeft) : 0f;

        Combatant self;
        NavMeshAgent agent;
        Transform visual;
        Quaternion visualBaseRotation;
        float timeLeft;

        void Awake()
        {
            self = GetComponent<Combatant>();
            agent = GetComponent<NavMeshAgent>();
            // The "Visual" child is optional; its rest rotation is saved once here.
            visual = transform.Find("Visual");
            if (visual != null) visualBaseRotation = visual.localRotation;
            // Combatant asks this instead of dying; true keeps it alive.
            self.DeathIntercept = TryCollapse;
        }

        void OnDisable()
        {
            // Companions get pooled - never leave one lying there invisible.
            if (self != null && self.IsExhausted) EndCollapse();
        }

        bool TryCollapse(Combatant c)
        {
            if (!BattleSettings.NearExhaustionEnabled && !BossArena.Fighting) return false;    // off unless enabled or in a boss fight
            if (!isActiveAndEnabled) return false;           // disabled already (pooling)

            self.IsExhausted = true;
            timeLeft = windowSeconds;
            // Clears the current destination so a collapsed combatant stops walking.
            if (agent != null && agent.isOnNavMesh) agent.ResetPath();

            if (visual != null)
                visual.localRotation = visualBaseRotation * Quaternion.Euler(0f, 0f, collapseRollDegrees);

            GameMessages.Post(self.DisplayName + " is near exhaustion! Use a Bond Tonic");
            return true;                                     // hold at 1 hp
        }

        /// <summary>Spend a Bond Tonic to wake this combatant from exhaustion.
        /// Returns true if there was one to use.</summary>
        public bool Rescue()
        {
            if (!IsExhausted) return false;
            SaveSession s = SaveSession.Instance;
            // No session or no tonic leaves it collapsed and the timer running.
            if (s == null || !s.Inventory.TryConsume("bond_tonic", 1)) return false;
            ServerSync.Use("bond_tonic", null);
            EndCollapse();
            // Rounds up: MaxHp 53 at 0.4 gives ceil(21.2) = 22 hp.
            self.Heal(Mathf.CeilToInt(self.MaxHp * rescueHealFraction));
            s.Persist();
            GameMessages.Post(self.DisplayName + " got back up!");
            return true;
        }

        void Update()
        {
            if (!IsExhausted) return;

            // Full Auto spends a Bond Tonic on its own.
            if (BattleSettings.Mode == AutoMode.FullAuto && Rescue()) return;

            // In Full Auto without a tonic, Rescue fails every frame and the window still counts
            // down.
            timeLeft -= Time.deltaTime;
            if (timeLeft > 0f) return;

            // Stands the combatant back up and clears the flag before it is killed or handed to
            // the arena.
            EndCollapse();
            if (BossArena.Fighting)
                // In a boss fight the arena decides what a lapsed window means.
                BossArena.NotifyPartnerDown(self);
            else self.Kill();
        }

        void EndCollapse()
        {
            self.IsExhausted = false;
            if (visual != null) visual.localRotation = visualBaseRotation;
        }
    }
}
