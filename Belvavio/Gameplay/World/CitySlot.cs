using UnityEngine;

namespace Belvavio.Gameplay.World
{
    /// <summary>
    /// A named place in the city where a model goes.
    ///
    /// Everything in the city is a slot first. The placeholder block is shown until a
    /// real model is set for the slot's id, so the city can be built and walked before
    /// any model exists, and each piece can then be finished on its own without
    /// breaking the blockout around it.
    /// </summary>
    public class CitySlot : MonoBehaviour
    {
        public string id;
        [Tooltip("True once a real model replaced the placeholder")] public bool hasModel;
        public Vector3 footprint = new Vector3(10f, 8f, 10f);

        void OnDrawGizmosSelected()
        {
            // Green when a real model is in place, amber while the slot still shows its
            // placeholder.
            Gizmos.color = hasModel ? new Color(0.3f, 1f, 0.4f, 0.8f) : new Color(1f, 0.75f, 0.2f, 0.8f);
            Gizmos.matrix = transform.localToWorldMatrix;
            // The box rests on the slot's origin, so its centre is lifted by half the height.
            Gizmos.DrawWireCube(new Vector3(0, footprint.y * 0.5f, 0), footprint);
            // Marks the slot's front along local +Z, at 70% of its depth.
            Gizmos.DrawLine(Vector3.zero, new Vector3(0, 0, footprint.z * 0.7f));
        }
    }
}
