// Stand-in for UnityEngine's AnimationCurve, Keyframe, Gradient, GradientColorKey and GradientAlphaKey (Unity is not available here): keys kept sorted by time and real tangent smoothing, only the members the project calls.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    [Serializable]
    public struct Keyframe
    {
        public float time;
        public float value;
        public float inTangent;
        public float outTangent;

        public Keyframe(float time, float value) { this.time = time; this.value = value; inTangent = 0f; outTangent = 0f; }
        public Keyframe(float time, float value, float inTangent, float outTangent)
        {
            this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent;
        }
    }

    /// Keys sorted by time.
    [Serializable]
    public class AnimationCurve
    {
        readonly List<Keyframe> list = new List<Keyframe>();

        public AnimationCurve(params Keyframe[] keys) => this.keys = keys;
        public AnimationCurve() { }

        public Keyframe[] keys
        {
            get => list.ToArray();
            set
            {
                list.Clear();
                if (value != null) list.AddRange(value);
                list.Sort((a, b) => a.time.CompareTo(b.time));
            }
        }

        public int length => list.Count;

        /// Sets both tangents of key index to one slope, from the slopes to its neighbours;
        /// weight 0 averages them, +1 follows the left side, -1 the right side.
        public void SmoothTangents(int index, float weight)
        {
            if (index < 0 || index >= list.Count) return;
            Keyframe k = list[index];
            bool hasPrev = index > 0, hasNext = index < list.Count - 1;
            float left = hasPrev ? Slope(list[index - 1], k) : 0f;
            float right = hasNext ? Slope(k, list[index + 1]) : 0f;
            if (!hasPrev) left = right;
            if (!hasNext) right = left;
            float w = Mathf.Clamp(weight, -1f, 1f);
            float m = 0.5f * (1f + w) * left + 0.5f * (1f - w) * right;
            k.inTangent = m;
            k.outTangent = m;
            list[index] = k;
        }

        static float Slope(Keyframe a, Keyframe b) => b.time - a.time > 1e-6f ? (b.value - a.value) / (b.time - a.time) : 0f;

        /// Ease in and out from (timeStart, valueStart) to (timeEnd, valueEnd), flat at both ends.
        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            if (timeStart == timeEnd) return new AnimationCurve(new Keyframe(timeStart, valueStart));
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, 0f), new Keyframe(timeEnd, valueEnd, 0f, 0f));
        }
    }

    [Serializable]
    public struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    [Serializable]
    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;

        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    /// Colour and alpha keys over 0..1, kept sorted by time; white and opaque when no keys are set.
    [Serializable]
    public class Gradient
    {
        GradientColorKey[] color = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        GradientAlphaKey[] alpha = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public GradientColorKey[] colorKeys
        {
            get => (GradientColorKey[])color.Clone();
            set => color = Sorted(value, k => k.time);
        }

        public GradientAlphaKey[] alphaKeys
        {
            get => (GradientAlphaKey[])alpha.Clone();
            set => alpha = Sorted(value, k => k.time);
        }

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }

        static T[] Sorted<T>(T[] keys, Func<T, float> timeOf)
        {
            var copy = keys == null ? new T[0] : (T[])keys.Clone();
            Array.Sort(copy, (a, b) => timeOf(a).CompareTo(timeOf(b)));
            return copy;
        }
    }
}
