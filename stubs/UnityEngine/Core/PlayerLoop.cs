// Stand-in for Unity's player loop (Unity is not available here): the lifecycle calls Awake, OnEnable, Start,
// Update, LateUpdate, OnDisable and OnDestroy, coroutines and their yield instructions, Invoke, Time with a fixed
// step per frame, Destroy at the end of the frame, and a main-thread SynchronizationContext drained every frame.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    /// <summary>
    /// Frame drives each step: it advances the clocks, runs due scene loads and input, then Start,
    /// Update, posted callbacks, due Invokes, coroutines, LateUpdate and due destroys, over a
    /// snapshot of live behaviours sorted by DefaultExecutionOrder. Added, Activate, Enable,
    /// Disable, Deactivate and DestroyNow handle enabling, disabling and destroying, and use the
    /// enabledCalled flag so that OnEnable and OnDisable alternate. Clear empties the lists, resets
    /// the clocks and installs a new FrameSyncContext as the thread's current context.
    /// </summary>
    public static class Time
    {
        public static float fixedStep = 1f / 30f;
        public static float timeScale { get; set; } = 1f;
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float time => (float)timeAsDouble;
        public static double timeAsDouble { get; internal set; }
        public static float unscaledTime => (float)unscaledTimeAsDouble;
        public static double unscaledTimeAsDouble { get; internal set; }
        public static float realtimeSinceStartup => (float)realtimeSinceStartupAsDouble;
        public static double realtimeSinceStartupAsDouble { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public sealed class WaitForSecondsRealtime : CustomYieldInstruction
    {
        double until = -1;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                // The deadline is measured on realtimeSinceStartupAsDouble, which this stub
                // advances by Time.fixedStep each frame rather than by the wall clock as Unity
                // does; at the default step of 1/30, a 0.1 s wait ends three frames after it
                // starts.
                if (until < 0) until = Time.realtimeSinceStartupAsDouble + waitTime;
                if (Time.realtimeSinceStartupAsDouble < until) return true;
                until = -1;
                return false;
            }
        }
        public override void Reset() { until = -1; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal IEnumerator root;
        internal Func<bool> waiting;
        internal bool stopped, done;
        internal Coroutine() { }
    }

    internal sealed class FrameSyncContext : SynchronizationContext
    {
        readonly ConcurrentQueue<(SendOrPostCallback, object)> queue = new ConcurrentQueue<(SendOrPostCallback, object)>();
        internal readonly int mainThread = Environment.CurrentManagedThreadId;
        public override void Post(SendOrPostCallback d, object state) => queue.Enqueue((d, state));
        public override void Send(SendOrPostCallback d, object state)
        {
            if (Environment.CurrentManagedThreadId == mainThread) d(state);
            else { using var done = new ManualResetEventSlim(); Post(s => { d(s); done.Set(); }, state); done.Wait(); }
        }
        public override SynchronizationContext CreateCopy() => this;
        internal void Drain()
        {
            int n = queue.Count;
            while (n-- > 0 && queue.TryDequeue(out var item))
            {
                try { item.Item1(item.Item2); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }
    }

    internal static class PlayerLoop
    {
        static readonly List<Behaviour> behaviours = new List<Behaviour>();
        static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly List<(Object obj, double at)> pendingDestroy = new List<(Object, double)>();
        static readonly List<(MonoBehaviour owner, string method, double at, float repeat)> invokes = new List<(MonoBehaviour, string, double, float)>();
        static readonly Dictionary<(Type, string), MethodInfo> magic = new Dictionary<(Type, string), MethodInfo>();
        static readonly Dictionary<Type, int> order = new Dictionary<Type, int>();
        internal static FrameSyncContext syncContext;

        internal static void Clear()
        {
            behaviours.Clear(); coroutines.Clear(); pendingDestroy.Clear(); invokes.Clear();
            Time.deltaTime = Time.unscaledDeltaTime = 0f;
            Time.timeAsDouble = Time.unscaledTimeAsDouble = Time.realtimeSinceStartupAsDouble = 0;
            Time.frameCount = 0;
            Time.timeScale = 1f;
            syncContext = new FrameSyncContext();
            SynchronizationContext.SetSynchronizationContext(syncContext);
        }

        static MethodInfo Magic(Type type, string name)
        {
            if (magic.TryGetValue((type, name), out var m)) return m;
            for (var t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && m == null; t = t.BaseType)
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            magic[(type, name)] = m;
            return m;
        }

        internal static object CallMagic(Object target, string name)
        {
            var m = Magic(target.GetType(), name);
            if (m == null) return null;
            try { return m.Invoke(target, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
            return null;
        }

        static int OrderOf(Type t)
        {
            if (!order.TryGetValue(t, out int o))
                order[t] = o = t.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
            return o;
        }

        internal static void Added(Component c)
        {
            if (c is Behaviour b)
            {
                Wake(b);
                if (b.isActiveAndEnabled && !b.enabledCalled) { b.enabledCalled = true; CallMagic(b, "OnEnable"); }
            }
        }

        static void Wake(Behaviour b)
        {
            if (b.awoken) return;
            b.awoken = true;
            behaviours.Add(b);
            CallMagic(b, "Awake");
        }

        internal static void Activate(GameObject go)
        {
            if (!go.activeInHierarchy) return;
            foreach (var c in go.components.ToArray())
            {
                if (!(c is Behaviour b) || b.destroyed || !go.activeInHierarchy) continue;
                Wake(b);
                if (b.enabled && go.activeInHierarchy && !b.enabledCalled && !b.destroyed) { b.enabledCalled = true; CallMagic(b, "OnEnable"); }
            }
            foreach (Transform child in go.transform)
                if (child.gameObject.activeSelf) Activate(child.gameObject);
        }

        internal static void Deactivate(GameObject go)
        {
            foreach (var c in go.components.ToArray())
            {
                if (c is Behaviour b && b.enabledCalled) { b.enabledCalled = false; CallMagic(b, "OnDisable"); }
                if (c is MonoBehaviour mb) StopCoroutines(mb, null);
            }
            foreach (Transform child in go.transform) Deactivate(child.gameObject);
        }

        internal static void Enable(Behaviour b)
        {
            Wake(b);
            if (!b.enabledCalled && b.isActiveAndEnabled) { b.enabledCalled = true; CallMagic(b, "OnEnable"); }
        }

        internal static void Disable(Behaviour b)
        {
            if (b.enabledCalled) { b.enabledCalled = false; CallMagic(b, "OnDisable"); }
        }

        internal static void ScheduleDestroy(Object obj, float t)
            => pendingDestroy.Add((obj, t > 0f ? Time.timeAsDouble + t : -1));

        internal static void DestroyNow(Object obj)
        {
            if (obj.destroyed) return;
            if (obj is GameObject go)
            {
                Deactivate(go);
                DestroyTree(go);
                if (go.transform.parent != null) go.transform.SetParentRaw(null);
                else go.sceneData?.roots.Remove(go);
            }
            else if (obj is Transform tr) DestroyNow(tr.gameObject);
            else if (obj is Component c)
            {
                if (c is Behaviour b)
                {
                    Disable(b);
                    if (b is MonoBehaviour mb) StopCoroutines(mb, null);
                    if (b.awoken) CallMagic(b, "OnDestroy");
                    behaviours.Remove(b);
                }
                c.destroyed = true;
                c.gameObject?.components.Remove(c);
            }
            else
            {
                CallMagic(obj, "OnDisable");
                CallMagic(obj, "OnDestroy");
                obj.OnEngineDestroy();
            }
        }

        static void DestroyTree(GameObject go)
        {
            foreach (Transform child in go.transform) DestroyTree(child.gameObject);
            foreach (var c in go.components.ToArray())
            {
                if (c is not Behaviour b) continue;
                if (b.awoken && !b.destroyed) CallMagic(b, "OnDestroy");
                behaviours.Remove(b);
            }
            go.OnEngineDestroy();
        }

        internal static IEnumerable<Object> FindAll(Type type, bool includeInactive)
        {
            foreach (var scene in SceneManagement.SceneManager.LoadedData.ToArray())
                foreach (var root in scene.roots.ToArray())
                {
                    if (root.destroyed) continue;
                    if (typeof(GameObject).IsAssignableFrom(type))
                    {
                        foreach (var t in root.GetComponentsInChildren<Transform>(includeInactive))
                            if (includeInactive || t.gameObject.activeInHierarchy) yield return t.gameObject;
                    }
                    else
                        foreach (var c in root.GetComponentsInChildren<Component>(includeInactive))
                            if (type.IsInstanceOfType(c) && (includeInactive || c.gameObject.activeInHierarchy)) yield return c;
                }
        }

        // ---- coroutines ----

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine { owner = owner, root = routine };
            co.stack.Push(routine);
            coroutines.Add(co);
            Advance(co);
            return co;
        }

        internal static void StopCoroutines(MonoBehaviour owner, IEnumerator routine)
        {
            foreach (var co in coroutines)
                if (co.owner == (object)owner && (routine == null || co.root == routine)) co.stopped = true;
        }

        static void Advance(Coroutine co)
        {
            while (!co.stopped)
            {
                if (co.waiting != null)
                {
                    bool wait;
                    try { wait = co.waiting(); }
                    catch (Exception e) { Debug.LogException(e); co.stopped = true; break; }
                    if (wait) return;
                    co.waiting = null;
                }
                if (co.stack.Count == 0) { co.done = true; return; }
                var top = co.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); co.stopped = true; break; }
                if (co.stopped) break;
                if (!more) { co.stack.Pop(); continue; }
                var y = top.Current;
                switch (y)
                {
                    case null:
                    // In this stub WaitForEndOfFrame resumes in the next frame's coroutine pass,
                    // the same as null, whereas Unity resumes it at the end of the current frame.
                    case WaitForEndOfFrame _:
                        { int frame = Time.frameCount; co.waiting = () => Time.frameCount == frame; return; }
                    case WaitForSeconds w:
                        { double until = Time.timeAsDouble + w.seconds; co.waiting = () => Time.timeAsDouble < until; return; }
                    case Coroutine other:
                        co.waiting = () => !other.done && !other.stopped; break;
                    case AsyncOperation op:
                        co.waiting = () => !op.isDone; break;
                    case IEnumerator nested:
                        co.stack.Push(nested); break;
                    default:
                        { int frame = Time.frameCount; co.waiting = () => Time.frameCount == frame; return; }
                }
            }
            co.done = true;
        }

        // ---- Invoke ----

        internal static void Invoke(MonoBehaviour owner, string method, float time, float repeat)
            => invokes.Add((owner, method, Time.timeAsDouble + time, repeat));
        internal static void CancelInvoke(MonoBehaviour owner, string method)
            => invokes.RemoveAll(i => i.owner == (object)owner && (method == null || i.method == method));

        // ---- the frame ----

        internal static void Frame()
        {
            float step = Time.fixedStep;
            Time.frameCount++;
            Time.unscaledDeltaTime = step;
            Time.deltaTime = step * Time.timeScale;
            Time.timeAsDouble += Time.deltaTime;
            Time.unscaledTimeAsDouble += step;
            // Real time advances by the same fixed step here, unlike Unity's wall-clock
            // realtimeSinceStartup.
            Time.realtimeSinceStartupAsDouble += step;

            SceneManagement.SceneManager.ProcessPending();
            InputSystem.InputAction.Update();

            var snapshot = behaviours.Where(b => !b.destroyed).OrderBy(b => OrderOf(b.GetType())).ToArray();
            foreach (var b in snapshot)
            {
                if (b.started || !b.isActiveAndEnabled) continue;
                b.started = true;
                if (CallMagic(b, "Start") is IEnumerator routine && b is MonoBehaviour mb) StartCoroutine(mb, routine);
            }
            // This stub never calls FixedUpdate, while Unity calls it on each physics step.
            foreach (var b in snapshot) if (b.started && b.isActiveAndEnabled) CallMagic(b, "Update");

            syncContext?.Drain();

            foreach (var inv in invokes.Where(i => i.at <= Time.timeAsDouble).ToArray())
            {
                invokes.Remove(inv);
                if (!inv.owner) continue;
                if (inv.repeat > 0f) invokes.Add((inv.owner, inv.method, inv.at + inv.repeat, inv.repeat));
                if (inv.owner.isActiveAndEnabled || inv.repeat <= 0f) CallMagic(inv.owner, inv.method);
            }

            foreach (var co in coroutines.ToArray())
            {
                if (!co.owner || !co.owner.gameObject.activeInHierarchy) co.stopped = true;
                if (!co.stopped && !co.done) Advance(co);
            }
            coroutines.RemoveAll(c => c.stopped || c.done);

            foreach (var b in snapshot) if (b.started && b.isActiveAndEnabled) CallMagic(b, "LateUpdate");

            foreach (var d in pendingDestroy.Where(p => p.at <= Time.timeAsDouble).ToArray())
            {
                pendingDestroy.Remove(d);
                if (d.obj) DestroyNow(d.obj);
            }
        }

        internal static void SendToAll(string message, object arg)
        {
            foreach (var b in behaviours.Where(b => b.isActiveAndEnabled).ToArray())
            {
                var m = b.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (m == null) continue;
                try { m.Invoke(b, m.GetParameters().Length == 1 ? new[] { arg } : null); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
            }
        }
    }
}
