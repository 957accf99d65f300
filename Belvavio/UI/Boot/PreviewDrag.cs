/*
 * Forwards each horizontal pointer drag to the preview stage, with the sign reversed and the
 * distance scaled by 0.45.
 */
using UnityEngine;
using UnityEngine.EventSystems;
namespace Belvavio.UI.Boot
{
    public class PreviewDrag : MonoBehaviour, IDragHandler
    { public CharacterPreviewStage stage; public void OnDrag(PointerEventData e) { if (stage != null) stage.Drag(-e.delta.x * 0.45f); } }
}
