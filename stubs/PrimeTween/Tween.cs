// Stand-in for PrimeTween (the package is not available here): Tween.Scale really moves a transform's localScale over the stand-in's frames, driven by a hidden runner.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PrimeTween
{
    public enum Ease { Default = 0, Linear = 1, OutQuad = 2 }

    public struct Tween
    {
        readonly TweenData data;
        Tween(TweenData data) { this.data = data; }

        public static Tween Scale(Transform target, Vector3 startValue, Vector3 endValue, float duration,
            Ease ease = Ease.Default, float startDelay = 0f, float endDelay = 0f, bool useUnscaledTime = false)
        {
            if (target == null) throw new ArgumentNullException(nameof(target));
            var data = new TweenData
            {
                target = target,
                apply = t => target.localScale = Vector3.LerpUnclamped(startValue, endValue, t),
                duration = Mathf.Max(0f, duration),
                startDelay = Mathf.Max(0f, startDelay),
                endDelay = Mathf.Max(0f, endDelay),
                ease = ease,
                unscaled = useUnscaledTime,
            };
            if (data.startDelay <= 0f) data.apply(0f);
            TweenRunner.Add(data);
            return new Tween(data);
        }

        public Tween OnComplete<T>(T target, Action<T> onComplete) where T : class
        {
            if (data != null && data.alive) data.onComplete += () =>
            {
                if (target is UnityEngine.Object o && o == null) return;
                onComplete(target);
            };
            return this;
        }

        public static int StopAll(object onTarget = null) => TweenRunner.StopAll(onTarget);
    }

    sealed class TweenData
    {
        public object target;
        public Action<float> apply;
        public float duration, startDelay, endDelay, elapsed;
        public Ease ease;
        public bool unscaled;
        public bool alive = true;
        public Action onComplete;

        /// <summary>
        /// Default behaves like OutQuad here, with the curve 1 − (1 − t)², and only Linear is
        /// linear. In PrimeTween, Default uses the configured default ease, which is OutQuad unless
        /// changed.
        /// </summary>
        static float Eased(Ease ease, float t) => ease switch
        {
            Ease.Linear => t,
            _ => 1f - (1f - t) * (1f - t),
        };

        // Returns true once the tween has run its course.
        public bool Step(float dt)
        {
            elapsed += dt;
            float run = elapsed - startDelay;
            if (run < 0f) return false;
            float t = duration > 0f ? Mathf.Clamp01(run / duration) : 1f;
            apply(Eased(ease, t));
            return run >= duration + endDelay;
        }
    }

    sealed class TweenRunner : Behaviour
    {
        static TweenRunner instance;
        readonly List<TweenData> tweens = new List<TweenData>();

        internal static void Add(TweenData data)
        {
            if (instance == null)
            {
                var go = new GameObject("PrimeTweenRunner") { hideFlags = HideFlags.HideAndDontSave };
                UnityEngine.Object.DontDestroyOnLoad(go);
                instance = go.AddComponent<TweenRunner>();
            }
            instance.tweens.Add(data);
        }

        internal static int StopAll(object onTarget)
        {
            if (instance == null) return 0;
            int stopped = 0;
            foreach (var t in instance.tweens)
            {
                if (!t.alive || (onTarget != null && !ReferenceEquals(t.target, onTarget))) continue;
                t.alive = false;
                stopped++;
            }
            instance.tweens.RemoveAll(t => !t.alive);
            return stopped;
        }

        void Update()
        {
            foreach (var t in tweens.ToArray())
            {
                if (!t.alive) continue;
                if (t.target is UnityEngine.Object o && o == null) { t.alive = false; continue; }
                if (!t.Step(t.unscaled ? Time.unscaledDeltaTime : Time.deltaTime)) continue;
                t.alive = false;
                t.onComplete?.Invoke();
            }
            tweens.RemoveAll(t => !t.alive);
        }
    }
}
