/*
 * Plays a keyframed camera fly-through for the title screen. Begin resets the clock and starts
 * playback, and LateUpdate then adds the scaled frame time and calls Apply every frame. Apply
 * finds the key segment for the current time, eases the first and last segments, moves the camera
 * along a Catmull-Rom curve, turns it toward each key's lookAt and blends the FOV. It then drives
 * the black fader and the logo from the raw, unclamped time. Keys must be in ascending time order,
 * and Duration is the time of the last key.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Belvavio.Gameplay.Cameras
{
    /// <summary>
    /// กล้องเปิดฉากหน้าจอหลัก — เดินตาม keyframe (ตำแหน่งแบบ Catmull-Rom · หมุนมองเป้า · FOV)
    /// พร้อมเฟดดำเข้า/ออก และโลโก้ค่อย ๆ ปรากฏ</summary>
    public class TitleCinematic : MonoBehaviour
    {
        [System.Serializable]
        public struct Key { public float time; public Vector3 position, lookAt; public float fov; }

        public Camera cam;
        public Key[] keys = new Key[0];
        public float fadeInSeconds = 1.2f;

        // ฉากดำและโลโก้ที่ทับหน้าจอ
        [Header("Overlay")]
        public CanvasGroup fader;
        public CanvasGroup logoGroup;
        public RectTransform logo;
        public float logoIn = 11.8f;
        public float logoFull = 13.0f;
        public float fadeOutStart = 14.3f;

        private float time;

        /// <summary>
        /// Returns 1 when Duration is zero or less, which covers an empty key array and a last key
        /// at time 0.
        /// </summary>
        public float Time01 => Duration <= 0f ? 1f : Mathf.Clamp01(time / Duration);

        public float CurrentTime => time;
        public float Duration => keys.Length == 0 ? 0f : keys[keys.Length - 1].time;
        public bool Playing { get; private set; }
        /// <summary>
        /// Playing is never cleared, so time keeps growing past Duration and Finished stays true
        /// once it is reached.
        /// </summary>
        public bool Finished => Playing && time >= Duration;

        public void Begin()
        {
            time = 0f;
            Playing = true;
            Apply();
        }

        private void LateUpdate()
        {
            if (!Playing) return;
            time += Time.deltaTime;
            Apply();
        }

        private void Apply()
        {
            if (cam == null || keys.Length == 0) return;
            float clamped = Mathf.Min(time, Duration);
            int i = 0;
            while (i < keys.Length - 2 && clamped > keys[i + 1].time) i++;
            Key a = keys[i];
            Key b = keys[Mathf.Min(i + 1, keys.Length - 1)];
            // The tiny floor keeps the division finite when two keys share a time, or when a
            // single key makes a and b the same key.
            float span = Mathf.Max(0.0001f, b.time - a.time);
            float t = Mathf.Clamp01((clamped - a.time) / span);
            // The first segment eases in and the last one eases out;
            // middle segments use plain Catmull-Rom interpolation.
            if (i == 0) t = EaseIn(t);
            // With exactly two keys, i is both 0 and Length-2, so EaseOut is applied on top of
            // EaseIn.
            if (i == keys.Length - 2) t = EaseOut(t);
            // At the ends the neighbour index is clamped, so the end key stands in as its own
            // outer control point.
            Key p0 = keys[Mathf.Max(0, i - 1)];
            Key p3 = keys[Mathf.Min(keys.Length - 1, i + 2)];
            Vector3 pos = CatmullRom(p0.position, a.position, b.position, p3.position, t);
            Quaternion rotA = Quaternion.LookRotation(a.lookAt - a.position, Vector3.up);
            Quaternion rotB = Quaternion.LookRotation(b.lookAt - b.position, Vector3.up);
            cam.transform.position = pos;
            // Rotation and FOV run the eased t through Smooth again, but position uses t directly.
            cam.transform.rotation = Quaternion.Slerp(rotA, rotB, Smooth(t));
            cam.fieldOfView = Mathf.Lerp(a.fov, b.fov, Smooth(t));

            if (fader != null)
            {
                float blackness = 0f;
                // The fade-out test comes second and overrides the fade-in. After Duration the
                // value stays clamped at fully black.
                if (time < fadeInSeconds) blackness = 1f - (time / fadeInSeconds);
                if (time > fadeOutStart) blackness = Mathf.Clamp01((time - fadeOutStart) / Mathf.Max(0.01f, Duration - fadeOutStart));
                fader.alpha = blackness;
            }

            if (logoGroup != null)
            {
                // For example, logoIn 11.8, logoFull 13 and time 12.4 give n = 0.5, so alpha is
                // 0.5 and the base scale is 1.045 before the 1% sine pulse.
                float n = Mathf.Clamp01((time - logoIn) / Mathf.Max(0.01f, logoFull - logoIn));
                logoGroup.alpha = Smooth(n);
                if (logo != null) logo.localScale = Vector3.one * Mathf.Lerp(1.18f, 1f, EaseOut(n)) * (1f + 0.01f * Mathf.Sin(time * 2f));
            }
        }

        private static Vector3 CatmullRom(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, float t)
        {
            float t2 = t * t;
            float t3 = t2 * t;
            // Uniform Catmull-Rom, which returns p1 at t=0 and p2 at t=1.
            return 0.5f * (2f * p1 + (-p0 + p2) * t
                + (2f * p0 - 5f * p1 + 4f * p2 - p3) * t2
                + (-p0 + 3f * p1 - 3f * p2 + p3) * t3);
        }

        /// <summary>
        /// Smoothstep, which maps 0, 0.5 and 1 to themselves.
        /// </summary>
        private static float Smooth(float x) { return x * x * (3f - 2f * x); }
        /// <summary>
        /// Starts at half speed (slope 0.5) and reaches 1 at x=1. For example, 0.5 maps to 0.4375.
        /// </summary>
        private static float EaseIn(float x) { return x * x * (2f - x) * 0.5f + x * 0.5f; }
        /// <summary>
        /// Quadratic ease-out, where 0.5 maps to 0.75.
        /// </summary>
        private static float EaseOut(float x) { float inv = 1f - x; return 1f - inv * inv; }
    }
}
