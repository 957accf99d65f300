using Unity.Cinemachine;
using UnityEngine;

namespace Belvavio.Gameplay.Cameras
{
    /// <summary>
    /// กล้อง Isometric — หมุน yaw 360° รอบตัว + ซูมได้ 3.5–34m
    /// ใส่บน GameObject เดียวกับ CinemachineCamera · หมุน/ซูม/เอียงไหลลื่นแบบ exponential
    ///
    /// มุมก้มเปลี่ยนตามระยะ:
    /// - ใกล้สุด: มุม ~15°
    /// - ไกลสุด: มุม ~50° (ไล่ตามเส้น sqrt ของระยะ)
    /// tilt ปรับเพิ่ม/ลดจากมุมตามระยะได้ แต่ไม่เกิน minPitch–maxPitch
    /// ระยะกล้องส่งให้ Position Composer ของ Cinemachine 3
    /// </summary>
    [RequireComponent(typeof(CinemachineCamera))]
    [RequireComponent(typeof(CinemachinePositionComposer))]
    public class IsoCameraRig : MonoBehaviour
    {
        [Header("Distance (m)")]
        [SerializeField] private float minDistance = 3.5f;
        [SerializeField] private float maxDistance = 34f;     // ซูมออกได้ไกลมาก
        [SerializeField] private float startDistance = 14f;

        [Header("Pitch (deg)")]
        [SerializeField] private float pitchZoomedIn = 15f;   // ใกล้สุด: มุมต่ำ
        [SerializeField] private float pitchZoomedOut = 50f;   // ไกลสุด: มุมสูง
        [SerializeField] private float minPitch = 5f;         // มุมต่ำสุด
        [SerializeField] private float maxPitch = 85f;        // มุมสูงสุด

        [Header("Yaw (deg)")]
        [SerializeField] private float startYaw = 45f;

        [Header("Smoothing")]
        [SerializeField] private float zoomSharpness = 10f;
        [SerializeField] private float yawSharpness = 14f;
        [SerializeField] private float tiltSharpness = 14f;

        private CinemachinePositionComposer composer;
        /// <summary>
        /// Overwritten by the first Apply in Awake. After that it always holds the pitch last
        /// written to the transform.
        /// </summary>
        private float lastPitch = 50f;  // มุมก้มล่าสุดที่ใช้ · BeginFocus ใช้ล็อกมุม

        // target = ค่าที่ "อยาก"ให้ถึง (ปุ่มเปลี่ยนแบบกระโดด)  ·  current = ค่าที่กล้อง "อยู่ตอนนี้" (ไล่ตาม target)
        private float targetDistance, distance;
        private float targetYaw, yaw;
        private float targetTilt, tilt;   // มุมเพิ่ม/ลดจากมุมตามระยะ
        private Transform focusProxy;     // temporary follow target while focusing on two positions
        private Transform savedFollow;    // follow เดิม เก็บไว้คืน
        private float savedDistanceTarget;
        private bool focusing;            // true = กำลังโฟกัสสองตัว
        private Vector3 focusPoint;       // จุดกลางสองตัว
        private bool returning;           // true = กำลังเลื่อนกลับไป follow เดิม · ให้ LateUpdate ต่อ
        private bool pitchLocked;         // ล็อกมุมก้มระหว่างโฟกัส จนซูมกลับถึงเป้า
        private float lockedPitch;        // มุมก้มตอน BeginFocus

        /// <summary>ทิศหน้าบนระนาบ XZ ตาม yaw ของกล้อง</summary>
        public Vector3 PlanarForward => Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
        public Vector3 PlanarRight {
            get { return Quaternion.Euler(0f, yaw, 0f) * Vector3.right; }
        }
        public float Distance { get { return distance; } }

        private void Awake()
        {
            composer = GetComponent<CinemachinePositionComposer>();
            // Clamped so that a serialised start distance outside the zoom range still starts
            // inside it.
            targetDistance = distance = Mathf.Clamp(startDistance, minDistance, maxDistance);
            targetYaw = yaw = startYaw;
            targetTilt = tilt = 0f;
            // Applied at once, so the camera has its rotation and distance before the first
            // LateUpdate.
            Apply();
        }

        /// <summary>
        /// Frames two positions: follows their midpoint and zooms out to fit both, with the pitch locked
        /// </summary>
        public void BeginFocus(Vector3 tamerPos, Vector3 otherPos)
        {
            CinemachineCamera cam = GetComponent<CinemachineCamera>();
            if (cam == null) return;
            float sep = Vector3.Distance(tamerPos, otherPos);
            focusPoint = (tamerPos + otherPos) * 0.5f + Vector3.up * 0.8f;
            // Only the first call of a focus saves state. Later calls just update focusPoint and
            // the zoom target.
            if (!focusing)
            {
                // Lock the current pitch and remember the follow target and zoom.
                lockedPitch = lastPitch; pitchLocked = true;
                // While returning, cam.Follow is still the proxy. The already saved follow target
                // is therefore kept rather than overwritten with the proxy.
                if (!returning) savedFollow = cam.Follow;
                savedDistanceTarget = targetDistance;
                // Start the temporary focus at the current follow target so the view does not jump.
                if (focusProxy == null) focusProxy = new GameObject("~CaptureFocus").transform;
                // During a return the proxy keeps its current position, so refocusing continues
                // from wherever the glide has reached.
                if (!returning) focusProxy.position = savedFollow != null ? savedFollow.position : tamerPos;
                cam.Follow = focusProxy;
                focusing = true;
            }
            returning = false;
            // Zoom out to fit the separation, never closer than the saved zoom.
            targetDistance = Mathf.Clamp(Mathf.Max(savedDistanceTarget, sep * 1.4f + 8f), minDistance, maxDistance);

        }

        /// <summary>
        /// Ends the focus: restores the saved zoom and glides back to the saved follow target.
        /// </summary>
        public void EndFocus()
        {
            if (!focusing) return;
            targetDistance = savedDistanceTarget;
            focusing = false;
            // With a saved follow target the proxy glides back in LateUpdate; otherwise Follow is
            // restored at once.
            returning = (savedFollow != null);
            if (!returning)
            {
                CinemachineCamera cam = GetComponent<CinemachineCamera>();
                if (cam != null) cam.Follow = savedFollow;
            }
        }

        // ---------------------------------------------------------------------
        // inputs  — yaw + zoom + tilt
        // ---------------------------------------------------------------------

        /// <param name="metres">+ = ออก, − = เข้า</param>
        public void Zoom(float metres)
        {
            targetDistance = Mathf.Clamp(targetDistance + metres, minDistance, maxDistance);
        }

        /// <param name="degrees">+ = หมุนขวา</param>
        public void Rotate(float degrees)
        {
            // targetYaw is unbounded, and LerpAngle takes the shortest way. Adding a whole 360°
            // turn therefore produces no visible spin.
            targetYaw += degrees;
        }

        /// <summary>(−) กล้องต่ำลง / (+) กล้องสูงขึ้น</summary>
        public void Tilt(float degrees)
        {
            float envelope = maxPitch - minPitch;
            // With the default 5–85° limits the offset is held to ±80°. Apply trims it further
            // against the current zoom pitch.
            targetTilt = Mathf.Clamp(targetTilt + degrees, -envelope, envelope);
        }

        /// <summary>คืน yaw และ tilt เป็นค่าเริ่มต้น</summary>
        public void ResetYaw()
        {
            targetYaw = startYaw;
            targetTilt = 0f;
        }

        // ---------------------------------------------------------------------
        // smoothing
        // ---------------------------------------------------------------------

        private void LateUpdate()
        {
            // unscaledDeltaTime: กล้องยังลื่นแม้ timeScale ถูกปรับ
            float dt = Time.unscaledDeltaTime;

            // โฟกัส: proxy ไล่ไปจุดกลาง · กลับ: proxy ไล่กลับไปหา follow เดิม
            if (focusing && focusProxy != null)
            {
                // 1 − e^(−k·dt) keeps the smoothing frame-rate independent. At 60 fps with k = 6,
                // about 9.5% of the gap closes each frame.
                focusProxy.position = Vector3.Lerp(focusProxy.position, focusPoint,
                    1f - Mathf.Exp(-6f * dt));
            }
            else if (returning)
            {
                // If the saved follow target is destroyed mid-return, the return stops.
                if (savedFollow == null) returning = false;
                else
                {
                    focusProxy.position = Vector3.Lerp(focusProxy.position, savedFollow.position,
                        1f - Mathf.Exp(-5f * dt));
                    // A squared threshold of 0.04 means within 0.2 m.
                    if ((focusProxy.position - savedFollow.position).sqrMagnitude < 0.04f)
                    {
                        // ถึงแล้ว → คืน follow เดิม
                        CinemachineCamera cam = GetComponent<CinemachineCamera>();
                        if (cam != null) cam.Follow = savedFollow;
                        returning = false;
                    }
                }
            }
            // ปลดล็อกมุมก้มเมื่อซูมกลับถึงเป้าแล้ว
            if (pitchLocked && !focusing && !returning
                && Mathf.Abs(distance - targetDistance) < 0.15f)
                pitchLocked = false;
            // With zoomSharpness 10 at 60 fps, about 15% of the remaining zoom closes each frame,
            // and half the gap closes in roughly 0.07 s.
            distance = Mathf.Lerp(distance, targetDistance, 1f - Mathf.Exp(-zoomSharpness * dt));
            yaw = Mathf.LerpAngle(yaw, targetYaw, 1f - Mathf.Exp(-yawSharpness * dt));
            tilt = Mathf.Lerp(tilt, targetTilt, 1f - Mathf.Exp(-tiltSharpness * dt));
            Apply();
        }

        private void Apply()
        {
            // t is 0 at minDistance and 1 at maxDistance. With the defaults at 14 m: t ≈ 0.34,
            // sqrt ≈ 0.59, so pitch ≈ 15 + 35·0.59 ≈ 35.5°. The sqrt makes pitch rise fastest near
            // the close end.
            float t = Mathf.InverseLerp(minDistance, maxDistance, distance);
            // มุมก้มตามระยะ ไล่ตามเส้น sqrt
            float zoomedPitch = Mathf.Lerp(pitchZoomedIn, pitchZoomedOut, Mathf.Sqrt(t));
            float finalPitch = Mathf.Clamp(zoomedPitch + tilt, minPitch, maxPitch);
            if (pitchLocked) finalPitch = lockedPitch; // ระหว่างโฟกัสใช้มุมที่ล็อกไว้
            // This records the locked pitch too, so a new focus started during a lock keeps the
            // same angle.
            lastPitch = finalPitch;
            // จำกัด targetTilt ไม่ให้ดันเกินขอบมุมก้ม
            if (zoomedPitch + targetTilt > maxPitch) targetTilt = maxPitch - zoomedPitch;
            else if (zoomedPitch + targetTilt < minPitch) targetTilt = minPitch - zoomedPitch;

            transform.rotation = Quaternion.Euler(finalPitch, yaw, 0f);
            if (composer != null) composer.CameraDistance = distance;
        }

        private void OnValidate()
        {
            // Keeps the InverseLerp range in Apply non-zero.
            maxDistance = Mathf.Max(maxDistance, minDistance + 0.1f);
            startDistance = Mathf.Clamp(startDistance, minDistance, maxDistance);
            // The 89° cap keeps the camera off straight-down, where yaw no longer sets the view
            // direction. minPitch then stays at least 5° below it.
            maxPitch = Mathf.Clamp(maxPitch, 20f, 89f);
            minPitch = Mathf.Clamp(minPitch, 0f, maxPitch - 5f);
        }
    }
}
