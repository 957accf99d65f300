/*
 * Freezes a combatant while it is being captured: SetCapturing sets the flag, turns any
 * WildMonsterAI off and stops the agent, and passing false undoes that.
 */
using UnityEngine;
using UnityEngine.AI;

namespace Belvavio.Gameplay.Combat
{
    [RequireComponent(typeof(Combatant))]
    public class Capturable : MonoBehaviour
    {
        [SerializeField, Tooltip("Party member id it becomes, e.g. starter_water")]
        string memberId;
        [SerializeField] string speciesName;

        public string MemberId => memberId;
        public string SpeciesName => speciesName;

        public bool BeingCaptured { get; private set; }

        public void SetCapturing(bool on)
        {
            BeingCaptured = on;
            var ai = GetComponent<WildMonsterAI>();
            if (ai != null) ai.enabled = !on;
            var agent = GetComponent<NavMeshAgent>();
            if (agent != null && agent.isOnNavMesh) agent.isStopped = on;
        }

        /// <summary>
        /// Only the flag is reset here; AI and agent state set by SetCapturing stay as they were.
        /// </summary>
        void OnDisable() => BeingCaptured = false;
    }
}
