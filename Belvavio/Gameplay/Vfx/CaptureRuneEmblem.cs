using UnityEngine;
using Belvavio.Core.Combat;
using Belvavio.Gameplay.Appearance;

namespace Belvavio.Gameplay.Vfx
{
    /// <summary>
    /// Element rune sprites, loaded from Resources and cached per element.
    /// Capture shows emblems with these.
    /// </summary>
    public static class CaptureRunes
    {
        /// <summary>
        /// Runs before the first scene loads, so sprites cached in an earlier play session are not
        /// reused when statics survive between sessions.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            cache.Clear();
        }

        public static Sprite For(Element e)
        {
            if (cache.TryGetValue(e, out Sprite s))
            {
                return s;
            }
            // The file name for Flora is "plant", not "flora". Any element without a case gets no
            // sprite.
            string file = e switch
            {
                Element.Fire => "rune_fire",
                Element.Water => "rune_water",
                Element.Wind => "rune_wind",
                Element.Earth => "rune_earth",
                Element.Flora => "rune_plant",
                _ => null,
            };
            // A miss is cached as null too, so an element without a rune never triggers a second
            // Resources.Load.
            s = file == null
                ? null
                : Resources.Load<Sprite>("UI/CaptureRunes/" + file);
            cache[e] = s;
            return s;
        }

        private static readonly System.Collections.Generic.Dictionary<
            Element, Sprite> cache =
                new System.Collections.Generic.Dictionary<
                    Element, Sprite>();
    }

    /// <summary>
    /// An element emblem that rises above the tamer's hand while a
    /// capture is being cast: it follows the hand, growing and pulsing.
    /// On release it flies onto the monster, flashes, then vanishes.
    /// </summary>
    public sealed class CaptureRuneEmblem : MonoBehaviour
    {
        private TamerRaiseHand hand;
        private SpriteRenderer sr;
        private Vector3 target;
        private float age;
        private const float Size = 0.62f;
        private const float FlyTime = 0.35f;
        private const float FlashTime = 0.3f;
        private float releasedAt = -1f;

        public static CaptureRuneEmblem Show(Element e, TamerRaiseHand hand)
        {
            var sprite = CaptureRunes.For(e);
            // Returns null instead of an emblem, so the caller must null-check before calling
            // Release.
            if (sprite == null || hand == null)
            {
                return null;
            }
            var go = new GameObject("CaptureRuneEmblem");
            var em = go.AddComponent<CaptureRuneEmblem>();
            em.hand = hand;
            em.sr = go.AddComponent<SpriteRenderer>();
            em.sr.sprite = sprite;
            em.sr.sortingOrder = 50;
            em.sr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            em.sr.receiveShadows = false;
            // The same 0.55 lift over the hand is used as the follow target in LateUpdate.
            go.transform.position = hand.HandPosition + Vector3.up * 0.55f;
            // Grows into the hand instead of popping in.
            go.transform.localScale = Vector3.zero;
            // Backstop in case Release is never called. After a release the emblem removes itself
            // about 0.65 s later.
            Destroy(go, 8f);
            return em;
        }

        /// <summary>
        /// Sends the rune from the hand straight into the monster.
        /// Only the first call has an effect.
        /// </summary>
        public void Release(Vector3 monsterCenter)
        {
            // -1 means not yet released. Age is never negative, so even a release at age 0 counts.
            if (releasedAt >= 0f)
            {
                return;
            }
            releasedAt = age;
            target = monsterCenter;
        }

        private void LateUpdate()
        {
            // Unscaled time keeps the emblem moving while Time.timeScale is 0 or slowed.
            age += Time.unscaledDeltaTime;
            var cam = Camera.main;
            // Looks from the camera toward the emblem so the sprite faces the view. With no main
            // camera the rotation stays fixed.
            var facing = cam != null
                ? Quaternion.LookRotation(
                    transform.position - cam.transform.position,
                    cam.transform.up)
                : Quaternion.identity;
            // ~7 rpm: a lazy spin.
            float spinZ = age * 40f;

            if (releasedAt < 0f)
            {
                // Held above the hand: follow it and charge the seal.
                Vector3 goal = hand != null
                    ? hand.HandPosition + Vector3.up * 0.55f
                    : transform.position;
                // Frame-rate independent easing: it covers about 18% of the gap per frame at 60
                // fps and about 33% at 30 fps.
                transform.position = Vector3.Lerp(transform.position, goal,
                    1f - Mathf.Exp(-12f * Time.unscaledDeltaTime));
                // FlyTime also serves as the grow-in time: full size 0.35 s after Show.
                float grow = Mathf.SmoothStep(0f, 1f, age / FlyTime);
                float pulse = 1f + 0.05f * Mathf.Sin(age * 6f);
                transform.localScale = Vector3.one * Size * grow * pulse;
                transform.rotation = facing * Quaternion.Euler(0f, 0f, spinZ);
                // Resets any alpha, so the sprite stays fully opaque while it is held.
                sr.color = Color.white;
                return;
            }

            // Flying into the monster, then the burst flash.
            float p = age - releasedAt;
            if (p < FlyTime)
            {
                float k = Mathf.SmoothStep(0f, 1f, p / FlyTime);
                // Lerps from the current position each frame with k rising, so the approach speeds
                // up. It snaps exactly onto target once the flash starts.
                transform.position = Vector3.Lerp(transform.position, target,
                    k);
                // The pulse is dropped here. The scale eases from 1.0 to 0.7 of Size, and the
                // flash then carries on from 0.7.
                transform.localScale = Vector3.one * Size *
                    Mathf.Lerp(1f, 0.7f, k);
                transform.rotation = facing * Quaternion.Euler(0f, 0f, spinZ * 3f);
                return;
            }
            // f runs from 0 to 1 over 0.3 s, so the whole flight plus flash lasts 0.65 s after
            // Release.
            float f = (p - FlyTime) / FlashTime;
            if (f >= 1f)
            {
                Destroy(gameObject);
                return;
            }
            transform.position = target;
            // Swells from 0.7 to 2.2 times Size while alpha falls from 1 to 0.
            transform.localScale = Vector3.one * Size * Mathf.Lerp(0.7f, 2.2f, f);
            transform.rotation = facing * Quaternion.Euler(0f, 0f, spinZ * 3f);
            sr.color = new Color(1f, 1f, 1f, 1f - f);
        }
    }
}
