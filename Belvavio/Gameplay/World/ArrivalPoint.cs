using UnityEngine;

namespace Belvavio.Gameplay.World
{
    /// <summary>
    /// Where the tamer appears when a gate is followed. Not where a returning player
    /// goes: that is decided by the save, with the spawn as the fallback when the
    /// saved ground is not available.
    /// </summary>
    public sealed class ArrivalPoint : MonoBehaviour
    {
        /// <summary>
        /// The key for this arrival point; title is only display text and can change freely.
        /// </summary>
        public string id;
        [Tooltip("Shown as a notice on arrival, e.g. the name of the map")]
        public string title;
    }
}
