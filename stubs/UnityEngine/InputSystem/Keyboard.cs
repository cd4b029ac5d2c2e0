// Stand-in for the game engine (UnityEngine.InputSystem): keyboard and mouse devices that read the legacy input state and the frame loop's pointer.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None = 0, Space = 1, Enter = 2, Tab = 3, Backquote = 4, Quote = 5, Semicolon = 6, Comma = 7, Period = 8,
        Slash = 9, Backslash = 10, LeftBracket = 11, RightBracket = 12, Minus = 13, Equals = 14,
        A = 15, B = 16, C = 17, D = 18, E = 19, F = 20, G = 21, H = 22, I = 23, J = 24, K = 25, L = 26, M = 27,
        N = 28, O = 29, P = 30, Q = 31, R = 32, S = 33, T = 34, U = 35, V = 36, W = 37, X = 38, Y = 39, Z = 40,
        Digit1 = 41, Digit2 = 42, Digit3 = 43, Digit4 = 44, Digit5 = 45, Digit6 = 46, Digit7 = 47, Digit8 = 48,
        Digit9 = 49, Digit0 = 50, LeftShift = 51, RightShift = 52, LeftAlt = 53, RightAlt = 54, LeftCtrl = 55,
        RightCtrl = 56, LeftMeta = 57, RightMeta = 58, ContextMenu = 59, Escape = 60, LeftArrow = 61,
        RightArrow = 62, UpArrow = 63, DownArrow = 64, Backspace = 65, PageDown = 66, PageUp = 67, Home = 68,
        End = 69, Insert = 70, Delete = 71, CapsLock = 72, NumLock = 73, PrintScreen = 74, ScrollLock = 75,
        Pause = 76, NumpadEnter = 77, NumpadDivide = 78, NumpadMultiply = 79, NumpadPlus = 80, NumpadMinus = 81,
        NumpadPeriod = 82, NumpadEquals = 83, Numpad0 = 84, Numpad1 = 85, Numpad2 = 86, Numpad3 = 87,
        Numpad4 = 88, Numpad5 = 89, Numpad6 = 90, Numpad7 = 91, Numpad8 = 92, Numpad9 = 93,
        F1 = 94, F2 = 95, F3 = 96, F4 = 97, F5 = 98, F6 = 99, F7 = 100, F8 = 101, F9 = 102, F10 = 103,
        F11 = 104, F12 = 105
    }

    public abstract class InputControl<TValue> where TValue : struct
    {
        public abstract TValue ReadValue();
    }

    public abstract class InputDevice
    {
    }

    public class Keyboard : InputDevice
    {
        private readonly Dictionary<Key, KeyControl> keys = new Dictionary<Key, KeyControl>();

        /// <summary>
        /// This is always a live instance, unlike the Input System, where current is null when no
        /// keyboard is connected.
        /// </summary>
        public static Keyboard current { get; } = new Keyboard();
        public AnyKeyControl anyKey { get; } = new AnyKeyControl();

        public KeyControl this[Key key]
        {
            get
            {
                if (!keys.TryGetValue(key, out KeyControl control))
                {
                    control = new KeyControl(key, ToKeyCode(key));
                    keys[key] = control;
                }
                return control;
            }
        }

        private static KeyCode ToKeyCode(Key key)
        {
            string name = key.ToString();
            switch (key)
            {
                case Key.Enter: return KeyCode.Return;
                case Key.NumpadEnter: return KeyCode.KeypadEnter;
                case Key.LeftCtrl: return KeyCode.LeftControl;
                case Key.RightCtrl: return KeyCode.RightControl;
            }
            if (key >= Key.Digit1 && key <= Key.Digit0)
            {
                name = "Alpha" + name.Substring("Digit".Length);
            }
            else if (key >= Key.Numpad0 && key <= Key.Numpad9)
            {
                name = "Keypad" + name.Substring("Numpad".Length);
            }
            return Enum.TryParse(name, out KeyCode code) ? code : KeyCode.None;
        }
    }

    public class Pointer : InputDevice
    {
        public Vector2Control position { get; } = new Vector2Control(() => EngineLoop.pointer);
        /// <summary>
        /// The delta here always reads zero, while the Input System reports pointer movement.
        /// </summary>
        public Vector2Control delta { get; } = new Vector2Control();
    }

    public class Mouse : Pointer
    {
        public static Mouse current { get; } = new Mouse();
        public ButtonControl leftButton { get; } = new KeyControl(Key.None, KeyCode.Mouse0);
        /// <summary>
        /// Scroll always reads zero here, unlike the Input System.
        /// </summary>
        public Vector2Control scroll { get; } = new Vector2Control();
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class AxisControl : InputControl<float>
    {
        public override float ReadValue() => 0f;
    }

    public class ButtonControl : AxisControl
    {
        public virtual bool isPressed => false;
        public virtual bool wasPressedThisFrame => false;
        public virtual bool wasReleasedThisFrame => false;
        public override float ReadValue() => isPressed ? 1f : 0f;
    }

    public class KeyControl : ButtonControl
    {
        private readonly KeyCode legacyKey;

        internal KeyControl(Key key, KeyCode legacyKey)
        {
            keyCode = key;
            this.legacyKey = legacyKey;
        }

        public Key keyCode { get; }
        public override bool isPressed => legacyKey != KeyCode.None && Input.GetKey(legacyKey);
        public override bool wasPressedThisFrame => legacyKey != KeyCode.None && Input.GetKeyDown(legacyKey);
        public override bool wasReleasedThisFrame => legacyKey != KeyCode.None && Input.GetKeyUp(legacyKey);
    }

    public class AnyKeyControl : ButtonControl
    {
        public override bool isPressed => Input.anyKey;
        /// <summary>
        /// wasReleasedThisFrame is not overridden, so it is always false, unlike the Input System's
        /// any-key control.
        /// </summary>
        public override bool wasPressedThisFrame => Input.anyKeyDown;
    }

    public class Vector2Control : InputControl<Vector2>
    {
        private readonly Func<Vector2> read;

        internal Vector2Control(Func<Vector2> read = null) { this.read = read; }

        public override Vector2 ReadValue() => read != null ? read() : Vector2.zero;
    }
}

namespace UnityEngine.InputSystem.UI
{
    public class InputSystemUIInputModule : EventSystems.BaseInputModule
    {
        /// <summary>
        /// Process only sends update-selected to the current selection. The Input System's module
        /// also handles pointer, navigation, submit and cancel input.
        /// </summary>
        public override void Process()
        {
            EventSystems.EventSystem system = eventSystem;
            if (system != null && system.currentSelectedGameObject != null)
            {
                EventSystems.ExecuteEvents.Execute(system.currentSelectedGameObject, GetBaseEventData(), EventSystems.ExecuteEvents.updateSelectedHandler);
            }
        }
    }
}
