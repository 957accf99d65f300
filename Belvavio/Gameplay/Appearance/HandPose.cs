using System.Collections.Generic;
using UnityEngine;

namespace Belvavio.Gameplay.Appearance
{
    /// <summary>
    /// Procedural relaxed-hand / fist pose for the rigged characters: when standing or
    /// walking the fingers stay loosely curled, and while running they blend closed into
    /// fists. No clips, no animation-rigging packages: it bends each finger bone toward
    /// the palm in LateUpdate, after the body animator has written its pose.
    /// </summary>
    public class HandPose : MonoBehaviour
    {
        /// <summary>
        /// One finger link. Its rotation is rebuilt from the rest rotation captured at bind time.
        /// </summary>
        struct Seg
        {
            public Transform bone;
            public Quaternion rest;      // bind-pose local rotation
            public Vector3 axis;         // model-space curl axis (palm direction)
            public float angle;          // degrees, per link, from the knuckle out
        }

        [SerializeField] TamerAppearance appearance;
        [SerializeField] TamerAnimator tamerAnimator;   // optional: speed-driven blend

        [SerializeField, Tooltip("Speed (m/s) where the hands are fully closed")]
        float fistSpeed = 3.2f;
        [SerializeField, Range(0f, 1f), Tooltip("Curl while standing / walking")]
        float relaxed = 0.2f;
        [SerializeField] float blendSpeed = 8f;
        [SerializeField] float[] fingerCurl = { 60f, 70f, 60f };
        [SerializeField] float[] thumbCurl = { 35f, 30f, 25f };

        readonly List<Seg> segs = new List<Seg>();
        Animator boundTo;
        float weight;

        /// <summary>0 = fully relaxed (fingers loose), 1 = fully closed into fists.</summary>
        public float Weight => weight;
        public int SegmentCount => segs.Count;

        /// <summary>
        /// Each frame overwrites the finger rotations with rest × curl instead of adding to them.
        /// The curl never accumulates, and any finger motion from the body animator is replaced.
        /// </summary>
        void LateUpdate()
        {
            var anim = appearance ? appearance.CurrentAnimator : null;
            if (anim == null)
            {
                return;
            }
            // Rebinds only when the animator instance changes, for example after a costume swap.
            if (anim != boundTo)
            {
                Bind(anim);
            }
            if (segs.Count == 0)
            {
                return;
            }

            float speed = tamerAnimator ? tamerAnimator.Speed : 0f;
            // Closing starts at 60% of fistSpeed. With 3.2 it runs from 0 at 1.92 m/s to 1 at 3.2
            // m/s; at 2.56 m/s this gives 0.5, which maps to a curl weight of 0.2 + 0.8 × 0.5 =
            // 0.6.
            float target = Mathf.InverseLerp(fistSpeed * 0.6f, fistSpeed, speed);
            target = Mathf.Lerp(relaxed, 1f, target);
            weight = Mathf.Lerp(weight, target, 1f - Mathf.Exp(-blendSpeed * Time.deltaTime));

            for (int i = 0; i < segs.Count; i++)
            {
                var s = segs[i];
                s.bone.localRotation = s.rest * Quaternion.AngleAxis(s.angle * weight, s.axis);
            }
        }

        /// <summary>
        /// Find the avatar's hand bones through the skinned mesh with the most bones:
        /// bone names (with any "prefix:" stripped) locate the wrist and finger links,
        /// and the mesh's bind poses give their positions.
        /// </summary>
        void Bind(Animator anim)
        {
            // boundTo is set before the search, so a rig without hand bones is searched once, not
            // every frame.
            boundTo = anim;
            segs.Clear();

            SkinnedMeshRenderer best = null;
            foreach (var smr in anim.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                // Picks the renderer with the most bones; on a tie the first one found is kept.
                if (best == null || smr.bones.Length > best.bones.Length) best = smr;
            }
            if (best == null || best.sharedMesh == null)
            {
                return;
            }

            var binds = best.sharedMesh.bindposes;
            var index = new Dictionary<string, int>();   // key -> index (later duplicates win)
            // Bone i pairs with bind pose i, so the loop stops at the shorter of the two arrays.
            for (int i = 0; i < best.bones.Length && i < binds.Length; i++)
            {
                var b = best.bones[i];
                if (b == null) continue;
                string key = b.name;
                // After stripping, names must match exactly, for example "LeftHand" or
                // "LeftHandIndex1".
                int colon = key.LastIndexOf(':');         // stripped "mixamorig:Hand" -> "Hand"
                if (colon >= 0) key = key.Substring(colon + 1);
                index[key] = i;
            }

            foreach (string side in new[] { "Left", "Right" })
            {
                if (!index.TryGetValue(side + "Hand", out int wrist)) continue;
                // Toward the palm: inward along x, judged from which side of the body
                // the wrist sits on in the bind pose.
                var wristPos = binds[wrist].inverse.GetColumn(3);
                // Points from the wrist back toward the body's midline in mesh space. A wrist at
                // exactly x = 0 gets -x, because Mathf.Sign(0) is 1.
                Vector3 palm = new Vector3(-Mathf.Sign(wristPos.x), 0f, 0f);

                foreach (string name in new[] { "Index", "Middle", "Ring", "Pinky" })
                {
                    AddChain(best, binds, index, side + "Hand" + name, wrist, palm, fingerCurl);
                }
                AddChain(best, binds, index, side + "HandThumb", wrist, palm, thumbCurl);
            }
        }

        void AddChain(SkinnedMeshRenderer smr, Matrix4x4[] binds, Dictionary<string, int> index,
                      string prefix, int hand, Vector3 palm, float[] angles)
        {
            // Collect links 1..3 of the finger that exist on this rig.
            var chain = new List<int>();
            // Missing links are skipped, so the chain can have gaps.
            for (int n = 1; n <= 3; n++)
            {
                if (index.TryGetValue(prefix + n, out int i)) chain.Add(i);
            }

            for (int k = 0; k < chain.Count; k++)
            {
                int b = chain[k];
                Vector3 pos = binds[b].inverse.GetColumn(3);
                // Uses the direction to the next link. The last link reuses the direction from the
                // previous link, or from the wrist when it is the only one.
                Vector3 next = k + 1 < chain.Count ? (Vector3)binds[chain[k + 1]].inverse.GetColumn(3) - pos
                                                   : pos - (Vector3)binds[k > 0 ? chain[k - 1] : hand].inverse.GetColumn(3);
                if (next.sqrMagnitude < 1e-12f) continue;
                // The bind pose maps mesh space into the bone's own space, so the axis matches the
                // frame AngleAxis is applied in after rest.
                Vector3 finger = binds[b].MultiplyVector(next).normalized;
                Vector3 toPalm = binds[b].MultiplyVector(palm).normalized;

                // Axis perpendicular to both the finger and the palm direction: rotating
                // by the angle bends the finger toward the palm, whichever hand it is.
                Vector3 axis = Vector3.Cross(finger, toPalm);
                // A finger parallel to the palm direction gives no usable axis, so that link gets
                // no curl.
                if (axis.sqrMagnitude < 1e-8f) continue;

                var t = smr.bones[b];
                segs.Add(new Seg
                {
                    bone = t,
                    rest = t.localRotation,
                    axis = axis.normalized,
                    angle = angles[Mathf.Min(k, angles.Length - 1)]
                });
            }
        }
    }
}
