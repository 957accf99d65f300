// Stand-in for the Input System's devices and controls (Unity is not available here): the keyboard, mouse and touchscreen exist; nothing is pressed unless a test presses it through InputTestFixture, and every other control reads its resting value. The keyboard holds the keys that the scripts read or bind, under Unity's names.
using System.Linq;

namespace UnityEngine.InputSystem
{
    public enum TouchPhase { Began = 1, Moved = 2, Ended = 3, Canceled = 4, Stationary = 5 }

    public abstract class InputControl
    {
        protected InputControl(string name) { this.name = name; }
        public string name { get; }
    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        protected InputControl(string name) : base(name) { }
        public virtual TValue ReadValue() => default;
    }

    public class ButtonControl : InputControl<float>
    {
        internal bool pressed;
        internal int pressedFrame = -1, releasedFrame = -1;
        static readonly System.Collections.Generic.List<ButtonControl> all = new System.Collections.Generic.List<ButtonControl>();
        public ButtonControl(string name) : base(name) { all.Add(this); }

        // A new play session starts with nothing pressed.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void NewSession() { foreach (var b in all) { b.pressed = false; b.pressedFrame = b.releasedFrame = -1; } }

        public bool isPressed => pressed;
        public bool wasPressedThisFrame => pressedFrame == Time.frameCount;
        public bool wasReleasedThisFrame => releasedFrame == Time.frameCount;
        public override float ReadValue() => pressed ? 1f : 0f;
    }

    // The Input System's test fixture: a test presses and releases a control; the press shows from the next frame.
    public class InputTestFixture
    {
        /// <summary>
        /// isPressed turns true at once, but wasPressedThisFrame only answers in the next frame (a
        /// press in frame 10 sets pressedFrame to 11). Unity's fixture runs an input update inside
        /// Press, so the press shows in the current frame there.
        /// </summary>
        public void Press(ButtonControl button) { button.pressed = true; button.pressedFrame = Time.frameCount + 1; }
        public void Release(ButtonControl button) { button.pressed = false; button.releasedFrame = Time.frameCount + 1; }
    }

    public class KeyControl : ButtonControl
    {
        public KeyControl(string name) : base(name) { }
    }

    public class AnyKeyControl : ButtonControl
    {
        public AnyKeyControl() : base("anyKey") { }
    }

    public class Vector2Control : InputControl<Vector2>
    {
        public Vector2Control(string name) : base(name) { }
    }

    public class TouchControl : InputControl
    {
        public TouchControl(string name) : base(name) { }
        public ButtonControl press { get; } = new ButtonControl("press");
    }

    /// <summary>
    /// Only the keys declared below exist, and Key finds no other name, while Unity's keyboard
    /// carries a control for every key.
    /// </summary>
    public class Keyboard
    {
        public static Keyboard current { get; } = new Keyboard();

        /// <summary>
        /// Here anyKey is an ordinary button that goes down only when a test presses it directly,
        /// whereas Unity's anyKey is down whenever any key is down.
        /// </summary>
        public AnyKeyControl anyKey { get; } = new AnyKeyControl();
        public KeyControl enterKey { get; } = new KeyControl("enter");
        public KeyControl escapeKey { get; } = new KeyControl("escape");
        public KeyControl leftCtrlKey { get; } = new KeyControl("leftCtrl");
        public KeyControl leftShiftKey { get; } = new KeyControl("leftShift");
        public KeyControl spaceKey { get; } = new KeyControl("space");
        public KeyControl rKey { get; } = new KeyControl("r");
        public KeyControl yKey { get; } = new KeyControl("y");
        public KeyControl tabKey { get; } = new KeyControl("tab");
        public KeyControl wKey { get; } = new KeyControl("w");
        public KeyControl aKey { get; } = new KeyControl("a");
        public KeyControl sKey { get; } = new KeyControl("s");
        public KeyControl dKey { get; } = new KeyControl("d");
        public KeyControl qKey { get; } = new KeyControl("q");
        public KeyControl eKey { get; } = new KeyControl("e");
        public KeyControl tKey { get; } = new KeyControl("t");
        public KeyControl fKey { get; } = new KeyControl("f");
        public KeyControl gKey { get; } = new KeyControl("g");
        public KeyControl zKey { get; } = new KeyControl("z");
        public KeyControl xKey { get; } = new KeyControl("x");
        public KeyControl cKey { get; } = new KeyControl("c");
        public KeyControl vKey { get; } = new KeyControl("v");
        public KeyControl bKey { get; } = new KeyControl("b");
        public KeyControl upArrowKey { get; } = new KeyControl("upArrow");
        public KeyControl downArrowKey { get; } = new KeyControl("downArrow");
        public KeyControl leftArrowKey { get; } = new KeyControl("leftArrow");
        public KeyControl rightArrowKey { get; } = new KeyControl("rightArrow");
        public KeyControl digit1Key { get; } = new KeyControl("1");
        public KeyControl digit2Key { get; } = new KeyControl("2");
        public KeyControl digit3Key { get; } = new KeyControl("3");
        public KeyControl digit4Key { get; } = new KeyControl("4");
        public KeyControl digit5Key { get; } = new KeyControl("5");

        // The key a binding path names by its control name (<Keyboard>/w, <Keyboard>/1).
        internal KeyControl Key(string name)
            => GetType().GetProperties().Select(p => p.GetValue(this)).OfType<KeyControl>().FirstOrDefault(k => k.name == name);
    }

    public class Pointer
    {
        /// <summary>
        /// This is always the mouse in this stub, while Unity's Pointer.current is the pointer
        /// device used most recently.
        /// </summary>
        public static Pointer current => Mouse.current;

        public Vector2Control position { get; } = new Vector2Control("position");
        public Vector2Control delta { get; } = new Vector2Control("delta");
        public ButtonControl press { get; } = new ButtonControl("press");
    }

    public class Mouse : Pointer
    {
        public static new Mouse current { get; } = new Mouse();

        public ButtonControl leftButton { get; } = new ButtonControl("leftButton");
        public ButtonControl rightButton { get; } = new ButtonControl("rightButton");
        public Vector2Control scroll { get; } = new Vector2Control("scroll");
    }

    public class Touchscreen : Pointer
    {
        public static new Touchscreen current { get; } = new Touchscreen();

        public TouchControl primaryTouch { get; } = new TouchControl("primaryTouch");
    }
}
