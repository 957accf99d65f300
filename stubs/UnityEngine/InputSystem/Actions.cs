// Stand-in for the Input System's actions and EnhancedTouch (Unity is not available here): actions keep their bindings and enabled state but never fire, since nothing is pressed; there are no touches.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public enum InputActionType { Value = 0, Button = 1, PassThrough = 2 }

    public sealed class InputAction : IDisposable
    {
        readonly List<string> bindings = new List<string>();

        public InputAction(string name = null, InputActionType type = default, string binding = null,
            string interactions = null, string processors = null, string expectedControlType = null)
        {
            this.name = name;
            this.type = type;
            this.expectedControlType = expectedControlType;
            if (!string.IsNullOrEmpty(binding)) bindings.Add(binding);
        }

        public string name { get; }
        public InputActionType type { get; }
        public string expectedControlType { get; set; }
        public bool enabled { get; private set; }
        public bool triggered => false;

        public event Action<CallbackContext> started;
        public event Action<CallbackContext> performed;
        public event Action<CallbackContext> canceled;

        internal void AddBindingPath(string path) => bindings.Add(path);

        public void Enable() => enabled = true;
        public void Disable() => enabled = false;
        public void Dispose() => enabled = false;

        public TValue ReadValue<TValue>() where TValue : struct => default;

        public override string ToString() => name + "[" + string.Join(",", bindings) + "]";

        public struct CallbackContext
        {
            public InputAction action { get; internal set; }
            public bool started => false;
            public bool performed => false;
            public bool canceled => false;
            public TValue ReadValue<TValue>() where TValue : struct => default;
            public bool ReadValueAsButton() => false;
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
        {
            action.AddBindingPath(composite);
            return new CompositeSyntax(action, composite);
        }

        public struct BindingSyntax
        {
            internal BindingSyntax(InputAction action) { }
        }

        public struct CompositeSyntax
        {
            readonly InputAction action;
            readonly string composite;
            internal CompositeSyntax(InputAction action, string composite) { this.action = action; this.composite = composite; }

            public CompositeSyntax With(string name, string binding, string groups = null, string processors = null)
            {
                action.AddBindingPath(composite + "/" + name + "=" + binding);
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
