using UnityEngine;

namespace Belvavio.Gameplay.World
{
    /// <summary>
    /// Keeps an empty object a fixed height above a target. Used to hold the sky dome
    /// (day dome, night dome, clouds, stars) above the local player instead of the
    /// scene's fixed position.
    ///
    /// The sky is a child of the scene overview camera, so in a scene without an
    /// overview camera it stays rooted at the exported world offset and the tamer walks
    /// away from it, which shows through as the "blocks" at the horizon. Following the
    /// target fixes that wherever the sky was placed.
    /// </summary>
    public class AtmosphereFollow : MonoBehaviour
    {
        [SerializeField] Transform target;
        [SerializeField] bool keepHeight = true;
        [SerializeField] bool followCamera;

        float height;

        /// <summary>
        /// The starting height is captured once, so move the dome in the scene rather than at
        /// runtime.
        /// </summary>
        void Awake() => height = transform.position.y;

        /// <summary>Followed object. A camera is followed on X/Z only, so the dome stays
        /// level with the world and does not lurch when the view pitches.</summary>
        public void SetTarget(Transform t, bool camera)
        {
            target = t;
            followCamera = camera;
        }

        void LateUpdate()
        {
            // A camera mode falls back to the target when there is no main camera.
            var followed = followCamera && Camera.main != null ? Camera.main.transform : target;
            if (followed == null) return;

            Vector3 p = followed.position;
            // Following a target, Y is the start height plus the target's Y (dome at 50, tamer at
            // 3 gives 53); following the camera, Y stays at the start height.
            transform.position = keepHeight
                ? new Vector3(p.x, height + (followCamera ? 0f : p.y), p.z)
                : p;
        }
    }
}
