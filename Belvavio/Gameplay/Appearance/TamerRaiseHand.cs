/*
 * Raises the tamer's right arm after the Animator has posed it, bending it by weight on every
 * frame. The upper arm, forearm and hand bones are found by their Mixamo names and looked up again
 * when missing or inactive. Aim then turns the upper arm so the forearm points along a mostly
 * upward direction, and next the forearm so the hand follows.
 */
using UnityEngine;

namespace Belvavio.Gameplay.Appearance
{
    /// <summary>
    /// ทาเมอร์ยกแขนขวาขึ้นเหนือศีรษะ ตามน้ำหนัก weight
    ///
    /// หมุนต้นแขนและแขนท่อนล่างให้ชี้ขึ้น เอียงไปข้างหน้าและด้านขวาเล็กน้อย
    /// ทำใน LateUpdate หลัง Animator วางท่าแล้ว
    /// </summary>
    public sealed class TamerRaiseHand : MonoBehaviour
    {
        /// <summary>
        /// 0 or less switches the effect off; Aim clamps the value to 0–1, and disabling resets it
        /// to 0.
        /// </summary>
        public float weight;

        Transform arm;
        Transform fore;
        Transform hand;

        /// <summary>
        /// Without a hand bone, a point 1.9 units above this object is used instead.
        /// </summary>
        public Vector3 HandPosition =>
            hand != null ? hand.position : transform.position + Vector3.up * 1.9f;

        void OnDisable() => weight = 0f;

        void Bind()
        {
            arm = fore = hand = null;
            // Only active transforms are searched, so bones on a disabled model are skipped.
            foreach (Transform t in GetComponentsInChildren<Transform>(false))
                switch (t.name)
                {
                    case "mixamorig:RightArm": arm = t; break;
                    case "mixamorig:RightForeArm": fore = t; break;
                    case "mixamorig:RightHand": hand = t; break;
                }
        }

        void LateUpdate()
        {
            if (weight <= 0.001f) return;
            // หากระดูกใหม่เมื่อยังไม่มีหรือโมเดลเดิมถูกปิด
            if (arm == null || fore == null || hand == null || !arm.gameObject.activeInHierarchy)
            {
                Bind();
                if (arm == null || fore == null || hand == null) return;
            }
            // Mostly straight up, tilted slightly forward and slightly to the character's right.
            Vector3 dir = (Vector3.up + transform.forward * 0.18f + transform.right * 0.10f).normalized;
            Aim(arm, fore, dir, weight);
            // The upper arm goes first because turning it moves the forearm and hand, which the
            // second call then measures.
            Aim(fore, hand, dir, weight);
        }

        static void Aim(Transform bone, Transform child, Vector3 dir, float w)
        {
            Vector3 want = child.position - bone.position;
            if (want.sqrMagnitude < 1e-6f) return;
            Quaternion q = Quaternion.FromToRotation(want.normalized, dir);
            // Blending from identity scales the world-space correction, so weight 0.5 applies half
            // the turn; multiplying on the left applies it on top of the animated pose.
            bone.rotation = Quaternion.Slerp(Quaternion.identity, q, Mathf.Clamp01(w)) * bone.rotation;
        }
    }
}
