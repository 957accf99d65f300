using UnityEngine;

namespace Belvavio.Gameplay.Movement
{
    /// <summary>
    /// Something that can be sent to a point or moved in a direction. MoveTo reports the
    /// destination the mover actually accepted.
    /// </summary>
    public interface IMover
    {
        /// <summary>
        /// The accepted destination may differ from the requested worldPoint.
        /// </summary>
        bool MoveTo(Vector3 worldPoint, out Vector3 destination);

        void MoveDirection(Vector3 direction);

        void Stop();
    }
}
