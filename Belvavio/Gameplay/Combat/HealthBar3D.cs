using UnityEngine;
using Belvavio.Gameplay.Boss;

namespace Belvavio.Gameplay.Combat
{
    /// <summary>
    /// World-space health bar: a plain cube parented over the head, a fill
    /// cube scaled and offset so it shrinks from the right edge, the bar
    /// facing the camera. alwaysShow keeps it visible; otherwise it shows
    /// once damaged.
    /// </summary>
    public class HealthBar3D : MonoBehaviour
    {
        [SerializeField] Combatant combatant;
        [SerializeField] Transform fill;
        [SerializeField] Transform background;
        [SerializeField] bool alwaysShow;

        float fullWidth = 1f;
        Camera cam;

        void Awake()
        {
            if (combatant == null) combatant = GetComponentInParent<Combatant>();
            // The fill's width when the bar wakes counts as 100%, so the bar's length is set by
            // its scale in the scene.
            if (fill != null) fullWidth = fill.localScale.x;
        }

        void LateUpdate()
        {
            if (combatant == null || fill == null) return;
            if (cam == null) cam = Camera.main;

            // Without alwaysShow the bar is hidden at full HP and once dead.
            bool show = alwaysShow || (combatant.Hp < combatant.MaxHp && !combatant.IsDead);
            if (fill.gameObject.activeSelf != show)
            {
                fill.gameObject.SetActive(show);
                if (background != null) background.gameObject.SetActive(show);
            }
            if (!show) return;

            float frac = Mathf.Clamp01(combatant.Hp01);
            Vector3 s = fill.localScale;
            // The floor keeps the scale from reaching zero. With fullWidth 1 and 25% HP, s.x is
            // 0.25 and the fill shifts left by 0.375.
            s.x = Mathf.Max(0.0001f, fullWidth * frac);
            fill.localScale = s;
            // Shrink from the right end relative to the background: the
            // center moves left by half the lost width.
            fill.localPosition = new Vector3(-(fullWidth - s.x) * 0.5f, fill.localPosition.y, fill.localPosition.z);

            // Copying the camera's rotation keeps the bar parallel to the screen rather than aimed
            // at the camera's position.
            if (cam != null) transform.rotation = cam.transform.rotation;   // camera-facing
        }
    }
}
