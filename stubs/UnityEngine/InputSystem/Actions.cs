// Stand-in for the Input System's actions and EnhancedTouch (Unity is not available here): an enabled action raises
// performed once in the frame that a press of a keyboard control it is bound to shows (a test presses one through
// InputTestFixture); a value action reads its 2DVector composites from the keys held. No gamepad control answers a
// binding, and there are no touches.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.InputSystem
{
    public enum InputActionType { Value = 0, Button = 1 }

    public sealed class InputAction : IDisposable
    {
        static readonly List<InputAction> live = new List<InputAction>();
        // The keys that the bindings name, found once when bound; the composites' parts are among them.
        readonly List<ButtonControl> keys = new List<ButtonControl>();
        readonly List<Dictionary<string, ButtonControl>> composites = new List<Dictionary<string, ButtonControl>>();

        public InputAction(string name = null, InputActionType type = default, string binding = null,
            string interactions = null, string processors = null, string expectedControlType = null)
        {
            if (!string.IsNullOrEmpty(binding)) AddBindingPath(binding);
        }

        public bool enabled { get; private set; }

        public event Action<CallbackContext> performed;

        internal void AddBindingPath(string path)
        {
            if (Control(path) is ButtonControl key) keys.Add(key);
        }

        internal Dictionary<string, ButtonControl> AddComposite()
        {
            var parts = new Dictionary<string, ButtonControl>();
            composites.Add(parts);
            return parts;
        }

        internal void AddPart(Dictionary<string, ButtonControl> composite, string part, string path)
        {
            if (Control(path) is ButtonControl key) { composite[part] = key; keys.Add(key); }
        }

        public void Enable() { if (!enabled) live.Add(this); enabled = true; }
        public void Disable() { live.Remove(this); enabled = false; }
        public void Dispose() => Disable();

        // A Vector2 is the strongest of the 2DVector composites: right − left, up − down of the keys held.
        public TValue ReadValue<TValue>() where TValue : struct
        {
            var value = Vector2.zero;
            foreach (var c in composites)
            {
                var v = new Vector2(Held(c, "Right") - Held(c, "Left"), Held(c, "Up") - Held(c, "Down"));
                if (v.sqrMagnitude > value.sqrMagnitude) value = v;
            }
            return value is TValue read ? read : default;
        }

        static float Held(Dictionary<string, ButtonControl> composite, string part)
            => composite.TryGetValue(part, out var key) && key.isPressed ? 1f : 0f;

        // The control a binding path names; only the keyboard's keys answer.
        static ButtonControl Control(string path)
            => path.StartsWith("<Keyboard>/") ? Keyboard.current.Key(path.Substring("<Keyboard>/".Length)) : null;

        // The frame's input update, before the scripts' Update: each enabled action whose bound control shows a
        // press in this frame performs once.
        internal static void Update()
        {
            foreach (var action in live.ToArray())
                if (action.enabled && action.keys.Any(key => key.wasPressedThisFrame)) action.performed?.Invoke(default);
        }

        // A new play session starts with no action enabled.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void NewSession() => live.Clear();

        public struct CallbackContext
        {
        }
    }

    public static class InputActionSetupExtensions
    {
        public static BindingSyntax AddBinding(this InputAction action, string path, string interactions = null, string processors = null, string groups = null)
        {
            action.AddBindingPath(path);
            return new BindingSyntax(action);
        }

        public static CompositeSyntax AddCompositeBinding(this InputAction action, string composite, string interactions = null, string processors = null)
            => new CompositeSyntax(action, action.AddComposite());

        public struct BindingSyntax
        {
            internal BindingSyntax(InputAction action) { }
        }

        public struct CompositeSyntax
        {
            readonly InputAction action;
            readonly Dictionary<string, ButtonControl> parts;
            internal CompositeSyntax(InputAction action, Dictionary<string, ButtonControl> parts) { this.action = action; this.parts = parts; }

            public CompositeSyntax With(string name, string binding, string groups = null, string processors = null)
            {
                action.AddPart(parts, name, binding);
                return this;
            }
        }
    }

    public readonly struct ReadOnlyArray<TValue> : IReadOnlyList<TValue>
    {
        readonly TValue[] items;

        public ReadOnlyArray(TValue[] array) { items = array; }

        public int Count => items?.Length ?? 0;
        public TValue this[int index] => items[index];
        public IEnumerator<TValue> GetEnumerator() => ((IEnumerable<TValue>)(items ?? Array.Empty<TValue>())).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace UnityEngine.InputSystem.EnhancedTouch
{
    public static class EnhancedTouchSupport
    {
        static int enableCount;

        public static bool enabled => enableCount > 0;
        public static void Enable() => enableCount++;
        public static void Disable() { if (enableCount > 0) enableCount--; }
    }

    public readonly struct Touch
    {
        public static ReadOnlyArray<Touch> activeTouches
        {
            get
            {
                if (!EnhancedTouchSupport.enabled)
                    throw new InvalidOperationException("Enhanced Touch Support has not been enabled. Call EnhancedTouchSupport.Enable().");
                return new ReadOnlyArray<Touch>(Array.Empty<Touch>());
            }
        }

        public int touchId { get; }
        public TouchPhase phase { get; }
        public Vector2 screenPosition { get; }
    }
}
