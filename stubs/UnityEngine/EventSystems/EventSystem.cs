// Stand-in for UnityEngine.EventSystems (Unity is not available here): no pointer is routed and raycasts find nothing; the handler interfaces are for scripts to implement.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
    }

    public class EventSystem : UIBehaviour
    {
        static readonly List<EventSystem> systems = new List<EventSystem>();

        public static EventSystem current => systems.Count > 0 ? systems[0] : null;

        void OnEnable() => systems.Add(this);
        void OnDisable() => systems.Remove(this);

        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults) => raycastResults.Clear();
    }

    public class BaseEventData
    {
        /// <summary>
        /// The event system argument is dropped here, while Unity's BaseEventData keeps it.
        /// </summary>
        public BaseEventData(EventSystem eventSystem) { }
    }

    public class PointerEventData : BaseEventData
    {
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }

        public Vector2 position { get; set; }
        public Vector2 delta { get; set; }
        /// <summary>
        /// This is always null in this stub, whereas Unity gives the event camera of the raycaster
        /// that took the press.
        /// </summary>
        public Camera pressEventCamera => null;
    }

    public struct RaycastResult
    {
    }

    public interface IEventSystemHandler { }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
}
