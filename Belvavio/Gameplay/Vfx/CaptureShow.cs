/*
 * Runs the on-screen sequence of a capture attempt as coroutines that a caller yields on. Charge
 * raises the tamer's hand, frames the camera, spawns hand, rune and beam effects plus an emblem,
 * dims the screen, links hand to monster, and ends with a slow-motion lift of the monster. Success
 * or Fail then releases those effects, stops the link, clears the dim, flashes, shows a banner,
 * lowers the hand and calls EndCamera. Spawned effects are kept in static fields between Charge
 * and the outcome coroutine, and ReleaseAll empties them.
 */
using UnityEngine;

namespace Belvavio.Gameplay.Vfx
{
    public static class CaptureShow
    {
        private static VfxInstance handFx;
        private static VfxInstance runeFx;
        private static VfxInstance beamFx;
        private static CaptureRuneEmblem emblem;
        /// <summary>
        /// The key used to spawn handFx. FollowHand moves that instance only while it still carries
        /// this key.
        /// </summary>
        private static string handKey;

        private static Cameras.IsoCameraRig Rig
        {
            // Looked up anew on each access and may be null, so every caller checks it.
            get { return Object.FindAnyObjectByType<Cameras.IsoCameraRig>(); }
        }

        public static void FrameBoth(Vector3 tamer, Vector3 monster)
        {
            var rig = Rig;
            if (rig != null) rig.BeginFocus(tamer, monster);
        }

        public static void EndCamera()
        {
            CaptureScreenFx.Clear();
            var rig = Rig;
            if (rig != null) rig.EndFocus();
        }

        /// <summary>
        /// Flattens the camera's forward to the horizontal plane. With no main camera, or a camera
        /// looking straight down, it falls back to world forward.
        /// </summary>
        private static Quaternion FacingCamera()
        {
            var cam = Camera.main;
            var f = cam != null ? cam.transform.forward : Vector3.forward;
            f.y = 0f;
            if (f.sqrMagnitude < 0.0001f) f = Vector3.forward;
            return Quaternion.LookRotation(f.normalized, Vector3.up);
        }

        private static void FollowHand(Appearance.TamerRaiseHand hand)
        {
            if (handFx != null && handFx.gameObject.activeInHierarchy
                && handFx.key == handKey)
                handFx.transform.position = hand.HandPosition + Vector3.up * 0.1f;
        }

        /// <summary>
        /// The timeline is a 0.5 s hand raise and a 0.8 s hold in scaled time, then 0.9 s of real
        /// time at 0.45 time scale while the monster lifts. Normal speed is restored at the end.
        /// </summary>
        public static System.Collections.IEnumerator Charge(
            Appearance.TamerRaiseHand hand, Combat.Combatant wild,
            Transform vis, Vector3 visBasePos)
        {
            var hub = VfxHub.Instance;
            var element = wild.Element;
            var foot = wild.transform.position;
            Boss.BossFx.Play("windup", 0.5f, 1.7f);
            FrameBoth(hand.transform.position, foot);

            float t = 0f;
            while (t < 0.5f)
            {
                // Hand weight eases from 0 to 1 and is set to exactly 1 after the loop.
                hand.weight = Mathf.SmoothStep(0f, 1f, t / 0.5f);
                yield return null;
                t += Time.deltaTime;
            }
            hand.weight = 1f;

            // Clearing first means a later ReleaseAll only touches effects spawned by this
            // attempt.
            beamFx = null; runeFx = null; handFx = null;
            if (hub != null)
            {
                // Effect keys are built by joining a prefix with the element, so each element has
                // its own variant.
                handKey = "caphand:" + element;
                handFx = hub.Spawn(handKey,
                    hand.HandPosition + Vector3.up * 0.1f, FacingCamera());
                runeFx = hub.Spawn("caprune:" + element,
                    foot + Vector3.up * 0.02f, Quaternion.identity);
            }

            emblem = CaptureRuneEmblem.Show(element, hand);

            // A dim target of 0.7 is reached in about 0.32 s.
            CaptureScreenFx.Dim(0.7f);
            CaptureScreenFx.StartLink(hand, wild.transform, VfxPalette.Of(element).mid);
            Boss.BossFx.Play("orb", 0.8f, 1.2f);
            Boss.BossFx.Shake(0.04f, 0.5f);

            t = 0f;
            while (t < 0.8f)
            {
                FollowHand(hand);
                yield return null;
                t += Time.deltaTime;
            }

            if (hub != null)
                beamFx = hub.Spawn("capbeam:" + element, foot,
                    Quaternion.identity);

            if (emblem != null)
            {
                // The emblem is released at the monster, 0.6 units up, and the reference is
                // dropped.
                emblem.Release(foot + Vector3.up * 0.6f);
                emblem = null;
            }
            Boss.BossFx.Play("shock", 0.9f, 1.1f);
            Boss.BossFx.Play("whoosh", 0.8f, 0.7f);
            Boss.BossFx.Shake(0.1f, 0.9f);
            CaptureScreenFx.Surge(0.6f);
            CaptureScreenFx.SlowMo(0.45f);

            t = 0f;
            while (t < 0.9f)
            {
                FollowHand(hand);
                // The lift eases over the first 0.5 s and then holds at 0.35 units, the same
                // height Pulse hovers around.
                Lift(vis, visBasePos, Mathf.SmoothStep(0f, 1f, t / 0.5f));
                yield return null;
                // Unscaled, because timeScale is 0.45 here. Scaled time would stretch this wait to
                // 2 s.
                t += Time.unscaledDeltaTime;
            }
            CaptureScreenFx.SlowMo(1f);
        }

        /// <summary>
        /// The monster hovers 0.35 ±0.05 units at 5 rad/s and its scale pulses ±4% at 12 rad/s. The
        /// base height matches where Charge leaves the lift, so there is no jump.
        /// </summary>
        public static void Pulse(Transform vis, Vector3 baseScale, Vector3 basePos,
            float time)
        {
            if (vis == null) return;
            vis.localPosition = basePos + Vector3.up * (0.35f + 0.05f * Mathf.Sin(time * 5f));
            vis.localScale = baseScale * (1f + 0.04f * Mathf.Sin(time * 12f));
        }

        private static void Lift(Transform vis, Vector3 basePos, float k)
        {
            if (vis != null) vis.localPosition = basePos + Vector3.up * (0.35f * k);
        }

        private static void ReleaseAll(VfxHub hub)
        {
            // With no hub the handles are left as they are.
            if (hub == null) return;
            if (runeFx != null) hub.Release(runeFx);
            if (beamFx != null) hub.Release(beamFx);
            if (handFx != null) hub.Release(handFx);
            handFx = null; beamFx = null; runeFx = null;
        }

        /// <summary>
        /// Lerps from the current weight, not from 1, so a hand that is partly raised also drops
        /// smoothly. It ends at exactly 0, and with seconds ≤ 0 the loop is skipped.
        /// </summary>
        private static System.Collections.IEnumerator LowerHand(
            Appearance.TamerRaiseHand hand, float seconds)
        {
            float from = hand.weight;
            for (float t = 0f; t < seconds; t += Time.deltaTime)
            {
                hand.weight = Mathf.Lerp(from, 0f, t / seconds);
                yield return null;
            }
            hand.weight = 0f;
        }

        public static System.Collections.IEnumerator Success(Appearance.TamerRaiseHand hand,
            Combat.Combatant wild, string name = null)
        {
            var hub = VfxHub.Instance;
            var pos = wild.transform.position;
            var element = wild.Element;
            // The charge effects are released before the success burst so the two do not overlap.
            ReleaseAll(hub);
            CaptureScreenFx.StopLink();
            CaptureScreenFx.Dim(0f);
            CaptureScreenFx.Surge(1f);
            CaptureScreenFx.SlowMo(0.4f);
            CaptureScreenFx.Banner(
                Loc.T("จับสำเร็จ!", "Captured!"),
                string.IsNullOrEmpty(name) ? null : Loc.T("ผูกพันกับ " + name, "Bonded with " + name),
                VfxPalette.Gold);
            if (hub != null)
            {
                hub.Spawn("capok", pos + Vector3.up * 0.6f, Quaternion.identity);
                hub.Spawn("capegg:" + element, pos + Vector3.up * 0.02f, Quaternion.identity);
            }
            Boss.BossFx.Play("perfect", 1f, 1f);
            Boss.BossFx.Play("phase", 0.6f, 1.5f);
            Boss.BossFx.Shake(0.15f, 0.6f);
            // Realtime, because time is slowed to 0.4 here. The scaled WaitForSeconds later runs
            // after normal speed is restored.
            yield return new WaitForSecondsRealtime(0.4f);
            CaptureScreenFx.SlowMo(1f);
            yield return LowerHand(hand, 0.5f);
            yield return new WaitForSeconds(0.6f);
            EndCamera();
        }

        public static System.Collections.IEnumerator Fail(Appearance.TamerRaiseHand hand,
            Combat.Combatant wild)
        {
            var hub = VfxHub.Instance;
            var pos = wild.transform.position;
            var element = wild.Element;
            if (hub != null)
                hub.Spawn("capbarrier:" + element, pos, Quaternion.identity);
            Boss.BossFx.Play("stagger", 0.8f, 1.5f);
            const float flash = 0.85f;
            // During the 0.85 s barrier the shake ramps from 0.03 to 0.13. At t=0.425 it is 0.08.
            for (float t = 0f; t < flash; t += Time.deltaTime)
            {
                FollowHand(hand);
                Boss.BossFx.Shake(0.03f + 0.1f * (t / flash), 0.05f);
                yield return null;
            }
            if (hub != null)
                hub.Spawn("capshatter:" + element, pos, Quaternion.identity);
            ReleaseAll(hub);
            CaptureScreenFx.StopLink();
            CaptureScreenFx.Dim(0f);
            CaptureScreenFx.Surge(0.9f);
            CaptureScreenFx.SlowMo(0.3f);
            CaptureScreenFx.Banner(Loc.T("บาเรียแตก!", "Barrier broken!"), null,
                new Color(1f, 0.55f, 0.35f, 1f));
            Boss.BossFx.Play("hit", 1f, 0.7f);
            Boss.BossFx.Play("roar", 0.6f, 1.6f);
            Boss.BossFx.Shake(0.35f, 0.5f);
            yield return new WaitForSecondsRealtime(0.35f);
            CaptureScreenFx.SlowMo(1f);
            yield return LowerHand(hand, 0.35f);
            yield return new WaitForSeconds(0.2f);
            EndCamera();
        }
    }
}
