/*
 * Shows floating combat text above combatants: a number for damage, a label for each applied
 * status and a miss label for evasions. While enabled, the component listens to three static
 * Combatant events. Each handler takes a Popup from the pool (or builds one), styles its Text and
 * Outline, records a world point, a starting age and a jitter, and adds it to the live list.
 * LateUpdate ages every live popup, projects its point through the main camera into this rect,
 * raises it, pops its scale in and fades it, then pushes it back to the pool once its age reaches
 * lifetime.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Belvavio.Core.Combat;
using Belvavio.Gameplay.Combat;

namespace Belvavio.UI.HUD
{
    /// <summary>
    /// Battle arithmetic floating up off whoever gets hit.
    ///
    ///  • Damage taken by our side reads light cream; damage to anyone else
    ///    reads salmon, so the fight is legible at a glance;
    ///  • a crit jumps in size and colours gold with a trailing "!".
    ///
    /// World-anchored: each frame the popup is projected with WorldToScreenPoint,
    /// so it stays glued to a moving head instead of drifting where it spawned.
    /// </summary>
    public class DamageNumbers : MonoBehaviour
    {
        [SerializeField] private Font font;
        [SerializeField] private int fontSize = 46;
        [SerializeField] private float lifetime = 0.9f;
        [SerializeField] private float rise = 90f;           // screen px, eased out
        [SerializeField] private float headHeight = 1.2f;    // metres above pivot

        /// <summary>
        /// A popup is in at most one of these lists. Handlers move it from pool to live, and
        /// LateUpdate moves it back; walking live backwards lets RemoveAt run mid-loop.
        /// </summary>
        private readonly List<Popup> live = new List<Popup>();
        private readonly Stack<Popup> pool = new Stack<Popup>();
        /// <summary>
        /// The cast throws unless this object has a RectTransform. The rect is the target for the
        /// screen-to-local conversion.
        /// </summary>
        private RectTransform rect;
        private Canvas canvas;

        private class Popup
        {
            public Text text;
            public Outline outline;
            public Vector3 world;
            /// <summary>
            /// Age is in seconds, and t = age / lifetime. It can start negative: with age -0.10 and
            /// lifetime 0.9, t is about -0.11, eased is about -0.23, and the text starts about 21
            /// px below its resting rise.
            /// </summary>
            public float age;
            /// <summary>
            /// The jitter is a screen-pixel offset added every frame, so hits landing on one point
            /// spread apart.
            /// </summary>
            public Vector2 jitter;
        }

        private void Awake()
        {
            rect = (RectTransform)transform;
            canvas = GetComponentInParent<Canvas>();
        }

        private void OnEnable()
        {
            // Subscribing here and unsubscribing in OnDisable keeps a disabled object from
            // receiving events and stops re-enabling from adding the handlers twice.
            Combatant.AnyDamaged += OnDamaged;
            Combatant.AnyStatusApplied += OnStatus;
            Combatant.AnyEvaded += OnEvaded;
        }

        private void OnDisable()
        {
            Combatant.AnyDamaged -= OnDamaged;
            Combatant.AnyStatusApplied -= OnStatus;
            Combatant.AnyEvaded -= OnEvaded;
        }

        private void OnEvaded(Combatant who, Combatant attacker)
        {
            if (who == null) return;
            Popup p = pool.Count > 0 ? pool.Pop() : Create();

            p.text.gameObject.SetActive(true);
            // Every handler resets the font size, so a recycled popup never keeps a crit's or a
            // miss's size.
            p.text.fontSize = fontSize - 6;
            p.text.text = Loc.T("หลบ!", "Miss");
            p.text.color = HudTheme.Hex(0xBFEFFF);      // cool blue
            p.outline.effectColor = HudTheme.Hex(0x14405A);

            // The point is copied once at spawn. Later frames re-project that fixed point, so the
            // text tracks camera movement but not the combatant's.
            p.world = who.transform.position + Vector3.up * headHeight;
            p.age = 0f;
            p.jitter = new Vector2(Random.Range(-20f, 20f), 0f);
            live.Add(p);
        }

        private void OnStatus(Combatant who, StatusKind kind)
        {
            if (who == null) return;
            Popup p = pool.Count > 0 ? pool.Pop() : Create();

            p.text.gameObject.SetActive(true);
            p.text.fontSize = fontSize;
            p.text.text = TamerSupportRules.Label(kind);
            switch (kind)
            {
                case StatusKind.Hex:
                    p.text.color = HudTheme.Hex(0xD9A8FF);
                    p.outline.effectColor = HudTheme.Hex(0x3C1460);
                    break;
                case StatusKind.Cheer:
                    p.text.color = HudTheme.Hex(0xA8E4FF);
                    p.outline.effectColor = HudTheme.Hex(0x14406A);
                    break;
                default:
                    p.text.color = HudTheme.Hex(0xFFE08A);
                    p.outline.effectColor = HudTheme.Hex(0x6A4010);
                    break;
            }

            // A status label spawns 0.35 m higher than a damage number, so both can show at once.
            p.world = who.transform.position + Vector3.up * (headHeight + 0.35f);
            p.age = -0.10f;     // brief delay so several applied effects do not stack on one point
            p.jitter = Vector2.zero;
            live.Add(p);
        }

        private void OnDamaged(Combatant victim, Combatant source, int amount)
        {
            // A null victim or a zero or negative amount shows nothing.
            if (victim == null || amount <= 0) return;

            Popup p = pool.Count > 0 ? pool.Pop() : Create();
            p.text.gameObject.SetActive(true);

            bool ally = victim.Faction == Faction.Player;
            // Crit comes from a static flag, not a parameter, so it reflects whatever Combatant
            // last set before raising the event.
            bool crit = Combatant.LastHitCritical;

            // A crit with fontSize 46 renders at 62 and reads "120!" for an amount of 120.
            p.text.fontSize = crit ? fontSize + 16 : fontSize;
            p.text.text = crit ? amount + "!" : amount.ToString();

            // The crit check comes first, so a crit is gold whichever faction was hit.
            p.text.color = crit ? HudTheme.Hex(0xFFD35A)
                         : ally ? HudTheme.TextLight
                                : HudTheme.Hex(0xFF8A7A);
            p.outline.effectColor = crit ? HudTheme.Hex(0x7A3A00)
                                  : ally ? HudTheme.Hex(0x8A3A14)
                                         : HudTheme.Hex(0x5A1410);

            p.world = victim.transform.position + Vector3.up * headHeight;
            p.age = 0f;
            p.jitter = new Vector2(Random.Range(-30f, 30f), Random.Range(-10f, 10f));
            live.Add(p);
        }

        private Popup Create()
        {
            // Overflow on both axes lets long text spill past the 200×80 rect instead of being
            // clipped, and raycastTarget off keeps popups from catching clicks.
            GameObject go = new GameObject("Damage", typeof(RectTransform), typeof(Text), typeof(Outline));
            go.transform.SetParent(transform, false);

            Text t = go.GetComponent<Text>();
            t.font = font;
            t.fontSize = fontSize;
            t.alignment = TextAnchor.MiddleCenter;
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            t.raycastTarget = false;

            Outline o = go.GetComponent<Outline>();
            o.effectDistance = new Vector2(3f, -3f);

            ((RectTransform)go.transform).sizeDelta = new Vector2(200f, 80f);
            return new Popup { text = t, outline = o };
        }

        private void LateUpdate()
        {
            // With no main camera, every live popup is retired that same frame.
            Camera cam = Camera.main;
            for (int i = live.Count - 1; i >= 0; i--)
            {
                Popup p = live[i];
                p.age += Time.deltaTime;
                float t = p.age / lifetime;
                // With lifetime 0.9, a popup whose age reaches 0.9 gives t = 1, is deactivated and
                // goes back to the pool.
                if (t >= 1f || cam == null)
                {
                    p.text.gameObject.SetActive(false);
                    live.RemoveAt(i);
                    pool.Push(p);
                    continue;
                }

                Vector3 sp = cam.WorldToScreenPoint(p.world);
                // A point behind the camera hides the text but keeps it ageing, and the next line
                // shows it again once the point is back in front.
                if (sp.z < 0f) { p.text.enabled = false; continue; }
                p.text.enabled = true;

                // Overlay canvases need a null camera; other render modes convert through the
                // canvas's worldCamera.
                RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    rect, sp, canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null, out Vector2 anchored);

                // Ease-out rise so the number arrives, then lingers.
                float eased = 1f - (1f - t) * (1f - t);
                ((RectTransform)p.text.transform).anchoredPosition = anchored + p.jitter + Vector2.up * rise * eased;

                // Pop on arrival: small → large, then steady.
                float scale = t < 0.15f ? Mathf.Lerp(1.6f, 1f, t / 0.15f) : 1f;
                // At t = 0.075 the scale is Lerp(1.6, 1, 0.5) = 1.3. A negative t clamps to 1.6.
                p.text.transform.localScale = Vector3.one * scale;

                // Hold for most of its life, then fade out over the last 30%.
                Color c = p.text.color;
                // At t = 0.85 alpha is 1 − 0.15 / 0.3 = 0.5. The handlers set fully opaque
                // colours, so a recycled popup starts visible again.
                c.a = t < 0.7f ? 1f : 1f - (t - 0.7f) / 0.3f;
                p.text.color = c;
                // The outline fades with the text, so no bare outline lingers.
                Color oc = p.outline.effectColor;
                oc.a = c.a;
                p.outline.effectColor = oc;
            }
        }
    }
}
