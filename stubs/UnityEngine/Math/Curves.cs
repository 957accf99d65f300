// Stand-in for UnityEngine's AnimationCurve, Keyframe, Gradient, GradientColorKey and GradientAlphaKey (Unity is not available here): real interpolation, only the members the project calls.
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

    /// Keys sorted by time; Evaluate is cubic Hermite between keys and holds the end values outside them.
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
        public Keyframe this[int index] => list[index];

        public int AddKey(float time, float value) => AddKey(new Keyframe(time, value));

        public int AddKey(Keyframe key)
        {
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i].time == key.time) return -1;
                if (list[i].time > key.time)
                {
                    list.Insert(i, key);
                    return i;
                }
            }
            list.Add(key);
            return list.Count - 1;
        }

        public float Evaluate(float time)
        {
            int n = list.Count;
            if (n == 0) return 0f;
            if (n == 1 || time <= list[0].time) return list[0].value;
            if (time >= list[n - 1].time) return list[n - 1].value;
            int i = 1;
            while (list[i].time < time) i++;
            Keyframe a = list[i - 1], b = list[i];
            float dt = b.time - a.time;
            if (dt <= 0f) return b.value;
            if (float.IsInfinity(a.outTangent) || float.IsInfinity(b.inTangent)) return a.value;
            float t = (time - a.time) / dt;
            float t2 = t * t, t3 = t2 * t;
            float h00 = 2f * t3 - 3f * t2 + 1f, h10 = t3 - 2f * t2 + t, h01 = -2f * t3 + 3f * t2, h11 = t3 - t2;
            return h00 * a.value + h10 * dt * a.outTangent + h01 * b.value + h11 * dt * b.inTangent;
        }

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

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            if (timeStart == timeEnd) return new AnimationCurve(new Keyframe(timeStart, valueStart));
            float s = (valueEnd - valueStart) / (timeEnd - timeStart);
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, s), new Keyframe(timeEnd, valueEnd, s, 0f));
        }

        public static AnimationCurve Constant(float timeStart, float timeEnd, float value) => Linear(timeStart, value, timeEnd, value);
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

    /// Colour and alpha keys over 0..1, blended linearly; white and opaque when no keys are set.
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

        public Color Evaluate(float time)
        {
            Color c = Blend(color, time, k => k.time, k => k.color, Color.LerpUnclamped, Color.white);
            c.a = Blend(alpha, time, k => k.time, k => k.alpha, Mathf.LerpUnclamped, 1f);
            return c;
        }

        static T[] Sorted<T>(T[] keys, Func<T, float> timeOf)
        {
            var copy = keys == null ? new T[0] : (T[])keys.Clone();
            Array.Sort(copy, (a, b) => timeOf(a).CompareTo(timeOf(b)));
            return copy;
        }

        static V Blend<K, V>(K[] keys, float t, Func<K, float> timeOf, Func<K, V> valueOf, Func<V, V, float, V> lerp, V none)
        {
            if (keys.Length == 0) return none;
            if (t <= timeOf(keys[0])) return valueOf(keys[0]);
            for (int i = 1; i < keys.Length; i++)
            {
                float t0 = timeOf(keys[i - 1]), t1 = timeOf(keys[i]);
                if (t <= t1) return t1 > t0 ? lerp(valueOf(keys[i - 1]), valueOf(keys[i]), (t - t0) / (t1 - t0)) : valueOf(keys[i]);
            }
            return valueOf(keys[keys.Length - 1]);
        }
    }
}
