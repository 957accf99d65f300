using UnityEngine;

namespace Belvavio.Gameplay.World
{
    /// <summary>
    /// Turns the object each frame so it faces along the main camera's line of sight,
    /// keeping it flat toward the viewer.
    /// </summary>
    public class Billboard : MonoBehaviour
    {
        void LateUpdate()
        {
            var cam = Camera.main;
            if (cam == null) return;
            // The forward axis points away from the camera, which shows a quad's front face to the
            // viewer.
            transform.rotation = Quaternion.LookRotation(transform.position - cam.transform.position, Vector3.up);
        }
    }
}
