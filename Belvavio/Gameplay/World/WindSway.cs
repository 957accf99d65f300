using UnityEngine;

namespace Belvavio.Gameplay.World
{
    /// <summary>
    /// Leans a plant with the shared <see cref="WindField"/>: grass, shrubs and
    /// trees all use it. Rotated about the horizontal axis perpendicular to the
    /// wind, applied on top of the rotation captured at rest so the lean never
    /// accumulates. (Mesh shaders would move every vertex on the GPU; props
    /// are few enough that whole-object lean reads the same at this distance.)
    ///
    /// lean/wobble: degrees at full strength; frequency: speed of the wobble.
    /// </summary>
    public class WindSway : MonoBehaviour
    {
        [SerializeField, Tooltip("Max lean in degrees at full wind")] private float lean = 6f;
        [SerializeField] private float wobble = 2.5f;
        [SerializeField] private float frequency = 1.3f;

        private Quaternion rest;
        private float phase;

        private void Awake()
        {
            // Captured once, so any other script writing this rotation is overwritten every frame.
            rest = transform.localRotation;
            // Desynchronize neighbours so a meadow ripples instead of marching.
            phase = (transform.position.x * 0.37f + transform.position.z * 0.21f) % 6.28f;
        }

        private void Update()
        {
            float s = WindField.Strength(transform.position);
            var dir = WindField.Direction;

            // Lean is about the axis lying across the wind...
            var axis = Vector3.Cross(Vector3.up, dir);
            // ...which is a world-space axis, so the lean is carried into the
            // parent's space before it goes onto localRotation; otherwise the prop
            // skews whenever its scene parent is rotated.
            float angle = lean * s + wobble * s * Mathf.Sin(Time.time * frequency * (0.8f + s) + phase);
            var now = Quaternion.AngleAxis(angle, axis);

            var p = transform.parent;
            var parentRest = p != null ? p.rotation : Quaternion.identity;
            // Conjugating by the parent's world rotation turns the world-space lean into parent
            // space. The rest rotation is applied first, so it is preserved.
            transform.localRotation = Quaternion.Inverse(parentRest) * now * parentRest * rest;
        }
    }
}
