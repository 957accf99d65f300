using UnityEngine;

namespace Belvavio.Gameplay.World
{
    /// <summary>
    /// A flag or banner reading the shared <see cref="WindField"/>: it turns
    /// around its pole to face downwind with a flap, and stretches out with
    /// the wind and shortens when the air is still.
    ///
    /// flutter: flap angle in degrees.
    /// </summary>
    public class WindFlag : MonoBehaviour
    {
        [SerializeField]
        private float flutter = 10f;

        private Vector3 restScale, restPos;
        private Transform pole;
        private float phase;

        private void Awake()
        {
            restScale = transform.localScale;
            restPos = transform.localPosition;
            pole = transform.parent;
            // Fixed at Awake from the world position, so a flag that is moved later keeps its old
            // phase.
            phase = (transform.position.x + transform.position.z) % 6.28f;
        }

        private void Update()
        {
            float s = WindField.Strength(transform.position);

            if (pole != null)
            {
                // Point downwind, relative to the pole.
                var dir = WindField.Direction;
                // This is the yaw that turns local +X onto the wind, so the cloth must extend
                // along local +X.
                float heading = Mathf.Atan2(-dir.z, dir.x) * Mathf.Rad2Deg;
                // The amplitude is flutter × (0.3 + s): 3° in still air and 8° at s 0.5, with the
                // flap rate rising with the wind.
                float flap = Mathf.Sin(Time.time * (3f + 6f * s) + phase) * flutter * (0.3f + s);
                // localRotation is relative to the pole, so the pole's yaw is subtracted. Only its
                // Y rotation is taken into account.
                transform.localRotation = Quaternion.Euler(0f, heading - pole.eulerAngles.y + flap, 0f);

                // Hoist follows the mount as it turns.
                var wing = new Vector3(restPos.x, 0f, restPos.z);
                // Rotating the rest offset with the flag keeps the hoist edge on the pole while
                // the flag swings around it.
                transform.localPosition = new Vector3(0f, restPos.y, 0f) + transform.localRotation * wing;
            }

            // And out by the wind.
            float stream = Mathf.Lerp(0.82f, 1f, Mathf.Clamp01(s * 1.4f));
            transform.localScale = new Vector3(restScale.x * stream, restScale.y, restScale.z);
        }
    }
}
