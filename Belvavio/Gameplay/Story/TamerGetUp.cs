using System.Collections.Generic;
using UnityEngine;

namespace Belvavio.Gameplay.Story
{
    /// <summary>
    /// Poses a humanoid skeleton between lying, sitting, tucked and standing,
    /// whatever bones it happens to have.
    ///
    /// Bones are found by name and sorted into kinds:
    ///
    ///   spine   Spine / Torso / Abdomen       flex split between the joints,
    ///                                         shallowest first, each deeper one
    ///                                         taking less
    ///   arm     LeftArm / UpperArm            arms swung back
    ///   upper   UpperLeg                      hips bend
    ///   lower   LowerLeg                      knees bend
    ///   head    Neck / Head                   share the head angle; either may
    ///                                         be missing
    ///
    /// Legs are only posed when both upper and both lower legs exist and every
    /// lower leg ends in a foot.
    ///
    /// Every call rebuilds a bone from its rest rotation rather than adding onto
    /// the previous one, unless something else has moved the bone since.
    ///
    /// "LowestY" scales the contact radii by the hips' scale, so a small model
    /// is not counted as floating.
    /// </summary>
    public sealed class TamerGetUp
    {
        public struct Pose
        {
            public float pitch, flex, thigh, knee, armBack, head;
            public Pose(float pitch, float flex, float thigh, float knee,
                float armBack, float head)
            { this.pitch = pitch; this.flex = flex; this.thigh = thigh; this.knee = knee; this.armBack = armBack; this.head = head; }
            public static Pose Lerp(Pose a, Pose b, float t) => new Pose(
                Mathf.Lerp(a.pitch, b.pitch, t), Mathf.Lerp(a.flex, b.flex, t),
                Mathf.Lerp(a.thigh, b.thigh, t), Mathf.Lerp(a.knee, b.knee, t),
                Mathf.Lerp(a.armBack, b.armBack, t), Mathf.Lerp(a.head, b.head, t));
        }

        /// <summary>
        /// Angles are in degrees. Apply never reads pitch, so it is left for the caller.
        /// </summary>
        public static readonly Pose   Lying    = new Pose(-90, 0, 0, 0, 0, 0);
        public static readonly Pose   Sitting  = new Pose(-90, 104, 0, 0, 36, 0);
        public static readonly Pose   Tucked   = new Pose(-90, 110, -58, 108, -14, 8);
        public static readonly Pose   Standing = new Pose(0, 0, 0, 0, 0, 0);

        private sealed class Ref
        {
            public Transform t;
            public float radius;
            public Quaternion baseLocal;
            public Quaternion lastSet;
            public bool has;
        }

        private readonly List<Ref> spine = new List<Ref>();
        private readonly List<Ref> arms = new List<Ref>();
        private readonly List<Ref> upLegs = new List<Ref>();
        private readonly List<Ref> lowLegs = new List<Ref>();
        private readonly List<Ref> contact = new List<Ref>();

        private Ref neck, head;
        public bool HasLegs { get; private set; }
        public bool Valid => spine.Count > 0;

        private float unit = 1f;

        /// <summary>
        /// Drops any prefix up to the last colon and lowercases the rest, so "rig:LeftArm" matches
        /// "leftarm".
        /// </summary>
        private static string Norm(string name)
        {
            int colon = name.LastIndexOf(':');
            return (colon >= 0 ? name.Substring(colon + 1) : name).ToLowerInvariant();
        }

        private static int Depth(Transform t)
        {
            int d = 0;
            while (t.parent != null) { d++; t = t.parent; }
            return d;
        }

        public void Bind(Transform root)
        {
            // Cleared first so that binding again, or to another root, does not pile up bones.
            spine.Clear(); arms.Clear(); upLegs.Clear(); lowLegs.Clear(); contact.Clear();
            neck = head = null;

            foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
            {
                switch (Norm(t.name))
                {
                    case "spine": case "torso": case "spine1": case "spine2": case "abdomen":
                        spine.Add(new Ref { t = t, radius = 0.13f }); break;
                    // With several matches for neck or head, the last one found wins.
                    case "neck":
                        neck = new Ref { t = t, radius = 0.06f }; break;
                    case "head":
                        head = new Ref { t = t, radius = 0.12f }; break;
                    case "leftarm":  case "rightarm":  case "upperarm.l": case "upperarm.r":
                        arms.Add(new Ref { t = t, radius = 0.06f }); break;
                    case "upperleg.l": case "upperleg.r": case "rightupleg": case "leftupleg":
                        upLegs.Add(new Ref { t = t, radius = 0.09f }); break;
                    case "leftleg": case "rightleg": case "lowerleg.l": case "lowerleg.r":
                        lowLegs.Add(new Ref { t = t, radius = 0.07f }); break;
                    case "hips":
                        contact.Add(new Ref { t = t, radius = 0.15f }); break;
                    case "fist.l": case "fist.r": case "lefthand": case "righthand":
                        contact.Add(new Ref { t = t, radius = 0.05f }); break;
                    case "foot.l": case "foot.r": case "leftfoot": case "rightfoot":
                        contact.Add(new Ref { t = t, radius = 0.07f }); break;
                }
            }

            // Shallowest first, so the largest share of flex goes to the joint nearest the root.
            spine.Sort((a, b) => Depth(a.t).CompareTo(Depth(b.t)));

            // Only counts are checked, so two left legs would also pass.
            HasLegs = upLegs.Count >= 2 && lowLegs.Count >= 2;

            // Every lower leg must actually end in a foot, otherwise the legs
            // are left as they are.
            foreach (Ref r in lowLegs)
            {
                bool foot = false;
                // Any descendant whose name contains foot counts, and the bone itself is included
                // in the search.
                foreach (Transform t in r.t.GetComponentsInChildren<Transform>(true))
                    if (Norm(t.name).Contains("foot")) { foot = true; break; }
                if (!foot) HasLegs = false;
            }

            // Hips, hands and feet are already contacts. The legs join only when they will be
            // posed, and the neck is never a contact.
            foreach (Ref s in spine) contact.Add(s);
            if (head != null) contact.Add(head);
            foreach (Ref a in arms) contact.Add(a);
            if (HasLegs)
            {
                foreach (Ref u in upLegs) contact.Add(u);
                foreach (Ref l in lowLegs) contact.Add(l);
            }

            // Contact radii are in metres for a model at unit scale, so they are
            // scaled by the hips' world scale.
            Transform hips = null;
            // If several bones are named hips, the last one sets the scale.
            foreach (Ref c in contact) if (Norm(c.t.name) == "hips") hips = c.t;
            // Only the y scale is used. It is floored at 0.05 so a tiny or zero scale cannot
            // shrink the radii to nothing; a scale of 0.01 gives 0.05.
            unit = hips != null ? Mathf.Max(0.05f, hips.lossyScale.y) : 1f;
        }

        private static void Rot(Ref r, float deg, Vector3 axis)
        {
            if (r == null || r.t == null) return;
            Quaternion now = r.t.localRotation;
            // If the bone still sits where the last call left it, within 0.02 degrees, restart
            // from the saved rest rotation. Otherwise something else moved it, and its current
            // rotation becomes the new rest.
            Quaternion baseRot = r.has && Quaternion.Angle(now, r.lastSet) < 0.02f ? r.baseLocal : now;
            r.baseLocal = baseRot;
            r.t.localRotation = baseRot;
            // The turn is about the world axis, on top of the rest rotation. Angles near zero
            // leave the bone at rest.
            if (Mathf.Abs(deg) > 1e-3f)
                r.t.rotation = Quaternion.AngleAxis(deg, axis) * r.t.rotation;
            // Remembered so the next call can tell whether the bone was moved elsewhere.
            r.lastSet = r.t.localRotation;
            r.has = true;
        }

        public void Apply(Pose p, Vector3 axis)
        {
            // Without a spine nothing is posed, not even head, arms or legs.
            if (spine.Count == 0) return;

            float sum = 0f;
            float g = 1f;
            // Weights fall by 0.32 per joint and are normalised to sum to 1. With three joints and
            // flex 104, sum is 1.4224 and the joints get about 73.1, 23.4 and 7.5 degrees.
            for (int i = 0; i < spine.Count; i++) { sum += g; g *= 0.32f; }
            g = 1f;
            foreach (Ref r in spine)
            {
                Rot(r, p.flex * g / sum, axis);
                g *= 0.32f;
            }

            // The head angle is split 40/60 between neck and head, so 8 gives 3.2 and 4.8. A
            // missing bone just drops its share.
            Rot(neck, p.head * 0.4f, axis);
            Rot(head, p.head * 0.6f, axis);

            foreach (Ref r in arms) Rot(r, p.armBack, axis);
            if (HasLegs)
            {
                foreach (Ref r in upLegs) Rot(r, p.thigh, axis);
                foreach (Ref r in lowLegs) Rot(r, p.knee, axis);
            }
        }

        public float LowestY()
        {
            // Returns positive infinity when no contact bone is left.
            float low = float.PositiveInfinity;
            foreach (Ref r in contact)
                if (r.t != null) low = Mathf.Min(low, r.t.position.y - r.radius * unit);
            return low;
        }
    }
}
