/*
 * Squeezes a HUD button toward pressedScale while a pointer holds it, and eases back to full size
 * on release or exit. Only x and y are scaled.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace Belvavio.UI.HUD
{
    /// <summary>Quick squeeze on press for HUD joy-stick buttons.</summary>
    public class PressScale : MonoBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerExitHandler
    {
        [SerializeField] private float pressedScale = 0.92f;
        [SerializeField] private float speed = 14f;

        private bool held;

        public void OnPointerDown(PointerEventData e) => held = true;
        public void OnPointerUp(PointerEventData e) => held = false;
        public void OnPointerExit(PointerEventData e) => held = false;

        private void OnDisable()
        {
            held = false;
            transform.localScale = Vector3.one;   // never freeze squeezed if toggled off
        }

        private void Update()
        {
            float target = held ? pressedScale : 1f;
            // The easing is independent of frame rate. At speed 14 with a 1/60 s frame, each frame
            // closes about 21% of the remaining gap.
            float s = Mathf.Lerp(transform.localScale.x, target, 1f - Mathf.Exp(-speed * Time.unscaledDeltaTime));
            transform.localScale = new Vector3(s, s, 1f);
        }
    }
}
