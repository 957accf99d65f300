// Stand-in for Cinemachine 3 (Unity is not available here): the cameras, brain and position composer are plain state; nothing drives the Unity camera.
using UnityEngine;

namespace Unity.Cinemachine
{
    public abstract class CinemachineVirtualCameraBase : MonoBehaviour
    {
        public virtual Transform Follow { get; set; }

        public virtual void OnTargetObjectWarped(Transform target, Vector3 positionDelta) { }
    }

    public class CinemachineCamera : CinemachineVirtualCameraBase
    {
    }

    public class CinemachineBrain : MonoBehaviour
    {
    }

    public abstract class CinemachineComponentBase : MonoBehaviour
    {
    }

    public class CinemachinePositionComposer : CinemachineComponentBase
    {
        public float CameraDistance = 10f;
    }
}
