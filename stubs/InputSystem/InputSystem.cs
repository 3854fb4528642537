// Stand-in for Unity's Input System package, written for this project: the keyboard, the mouse,
// no gamepads, and action maps that resolve "<Keyboard>/w"-style bindings and 1DAxis composites
// against the devices they are given. The host (play/, tests) sets the controls' state with
// Press, Release, Type and MoveTo before a frame runs.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        bool down;
        int pressedFrame = -1;

        public bool isPressed => down;
        public bool wasPressedThisFrame => pressedFrame == Time.frameCount;

        /// <summary>Host side: the state the next frame sees.</summary>
        internal void Set(bool value)
        {
            if (value == down) return;
            down = value;
            if (value) pressedFrame = Time.frameCount + 1;
        }
    }

    public class Vector2Control
    {
        internal Vector2 value;

        public Vector2 ReadValue() => value;
    }
}

namespace UnityEngine.InputSystem
{
    public abstract class InputDevice
    {
        readonly Dictionary<string, ButtonControl> buttons = new Dictionary<string, ButtonControl>(StringComparer.OrdinalIgnoreCase);

        internal ButtonControl Button(string controlName)
        {
            if (!buttons.TryGetValue(controlName, out ButtonControl button))
            {
                button = new ButtonControl();
                buttons[controlName] = button;
            }
            return button;
        }

        /// <summary>Host side: holds a control down from the next frame on.</summary>
        public void Press(string controlName) => Button(controlName).Set(true);

        /// <summary>Host side: lets a control go from the next frame on.</summary>
        public void Release(string controlName) => Button(controlName).Set(false);
    }

    public class Keyboard : InputDevice
    {
        public static Keyboard current { get; } = new Keyboard();

        public event Action<char> onTextInput;

        public ButtonControl escapeKey => Button("escape");
        public ButtonControl enterKey => Button("enter");
        public ButtonControl numpadEnterKey => Button("numpadEnter");
        public ButtonControl backspaceKey => Button("backspace");
        public ButtonControl spaceKey => Button("space");

        /// <summary>Host side: characters typed, as the platform reports them.</summary>
        public void Type(string text)
        {
            foreach (char c in text) onTextInput?.Invoke(c);
        }
    }

    public class Mouse : InputDevice
    {
        public static Mouse current { get; } = new Mouse();

        public Vector2Control position { get; } = new Vector2Control();
        public ButtonControl leftButton => Button("leftButton");
        public ButtonControl rightButton => Button("rightButton");

        /// <summary>Host side: the pointer in screen pixels, origin bottom-left.</summary>
        public void MoveTo(Vector2 screenPosition) => position.value = screenPosition;
    }

    public class Gamepad : InputDevice
    {
        /// <summary>No pads are attached here.</summary>
        public static IReadOnlyList<Gamepad> all { get; } = new Gamepad[0];
    }

    public enum InputActionType
    {
        Value,
        Button,
    }

    public class InputActionMap : IDisposable
    {
        readonly List<InputAction> actions = new List<InputAction>();

        public InputActionMap(string name) { this.name = name; }

        public string name { get; }
        public bool enabled { get; private set; }
        /// <summary>
        /// Starts empty, so no binding of the map resolves until devices are set. In the Input
        /// System, the default is null, which leaves bindings free to use any device.
        /// </summary>
        public InputDevice[] devices { get; set; } = new InputDevice[0];

        /// <summary>
        /// The type argument is ignored: every action reads as the float level below. The Input
        /// System keeps it as the action's type.
        /// </summary>
        public InputAction AddAction(string actionName, InputActionType type)
        {
            var action = new InputAction(this, actionName);
            actions.Add(action);
            return action;
        }

        public void Enable() => enabled = true;
        public void Disable() => enabled = false;
        public void Dispose() => enabled = false;
    }

    public class InputAction
    {
        readonly InputActionMap map;
        readonly List<string> bindings = new List<string>();
        readonly List<(string negative, string positive)> axes = new List<(string, string)>();

        internal InputAction(InputActionMap map, string name)
        {
            this.map = map;
            this.name = name;
        }

        public string name { get; }

        public InputAction AddBinding(string path)
        {
            bindings.Add(path);
            return this;
        }

        public CompositeSyntax AddCompositeBinding(string composite)
        {
            axes.Add((null, null));
            return new CompositeSyntax(this, axes.Count - 1);
        }

        public struct CompositeSyntax
        {
            readonly InputAction action;
            readonly int index;

            internal CompositeSyntax(InputAction action, int index)
            {
                this.action = action;
                this.index = index;
            }

            /// <summary>
            /// Any part other than "Negative" is taken as the positive side, whatever composite was
            /// named, so only 1DAxis-style parts work here.
            /// </summary>
            public CompositeSyntax With(string part, string path)
            {
                var axis = action.axes[index];
                if (part == "Negative") axis.negative = path;
                else axis.positive = path;
                action.axes[index] = axis;
                return this;
            }
        }

        /// <summary>The strongest of the bound controls, as the Input System resolves a conflict.</summary>
        public TValue ReadValue<TValue>() where TValue : struct
        {
            float value = 0f;
            if (map.enabled)
            {
                foreach (string path in bindings) value = Strongest(value, Level(path));
                foreach (var (negative, positive) in axes) value = Strongest(value, Level(positive) - Level(negative));
            }
            // Only float works here: asking for any other TValue, such as Vector2, throws an
            // InvalidCastException, where the Input System would read that type.
            return (TValue)(object)value;
        }

        public bool IsPressed() => Mathf.Abs(ReadValue<float>()) >= 0.5f;

        static float Strongest(float a, float b) => Mathf.Abs(b) > Mathf.Abs(a) ? b : a;

        float Level(string path)
        {
            if (string.IsNullOrEmpty(path) || !path.StartsWith("<")) return 0f;
            int close = path.IndexOf('>');
            string layout = path.Substring(1, close - 1);
            string control = path.Substring(close + 2);
            foreach (InputDevice device in map.devices)
            {
                if (device != null && device.GetType().Name == layout && device.Button(control).isPressed) return 1f;
            }
            return 0f;
        }
    }
}
