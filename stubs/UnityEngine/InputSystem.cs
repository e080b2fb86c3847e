// Stand-in for Unity's Input System: Keyboard.current and Mouse.current with their controls, fed
// by the host through StandIn.Keys and StandIn.Pointer. A press or release between frames shows
// as wasPressedThisFrame during the frame that follows. Also the action
// asset types the code reads bindings from, and InputControlPath.Matches.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash,
        LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu,
        Escape, LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End,
        Insert, Delete, CapsLock, NumLock, PrintScreen, ScrollLock, Pause,
        NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod, NumpadEquals,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        OEM1, OEM2, OEM3, OEM4, OEM5,
    }

    public abstract class InputControl
    {
        internal InputControl(string name, InputDevice device) { this.name = name; this.device = device; }

        public string name { get; }
        internal InputDevice device { get; }
        internal string path => device is null ? "/" + name : "/" + device.name + "/" + name;
    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        internal InputControl(string name, InputDevice device) : base(name, device) { }

        public abstract TValue ReadValue();
    }

    public abstract class InputDevice : InputControl
    {
        internal InputDevice(string name) : base(name, null) { }
    }

    public sealed class Keyboard : InputDevice
    {
        private static readonly Keyboard s_current = new Keyboard();
        private readonly KeyControl[] _keys;
        private readonly ButtonControl _anyKey, _ctrl, _alt, _shift;

        private Keyboard() : base("Keyboard")
        {
            var values = (Key[])Enum.GetValues(typeof(Key));
            _keys = new KeyControl[values.Length - 1];
            for (int i = 1; i < values.Length; i++) _keys[i - 1] = new KeyControl(values[i], this);
            // These derived buttons (anyKey, ctrl, alt and shift) never receive Set or BeginFrame,
            // so their wasPressedThisFrame is always false in this stub. In the Input System it
            // turns true in the frame any, or either, of their keys goes down.
            _anyKey = new ButtonControl("anyKey", this, () => Array.Exists(_keys, k => k.isPressed));
            _ctrl = new ButtonControl("ctrl", this, () => this[Key.LeftCtrl].isPressed || this[Key.RightCtrl].isPressed);
            _alt = new ButtonControl("alt", this, () => this[Key.LeftAlt].isPressed || this[Key.RightAlt].isPressed);
            _shift = new ButtonControl("shift", this, () => this[Key.LeftShift].isPressed || this[Key.RightShift].isPressed);
        }

        /// <summary>
        /// The keyboard is always present in this stub, so this is never null. The Input System
        /// gives null when no keyboard is connected.
        /// </summary>
        public static Keyboard current => s_current;

        /// <summary>
        /// Key.None gives null in this stub, unlike the Input System, which throws for a key
        /// outside the keyboard's range.
        /// </summary>
        public KeyControl this[Key key] => key == Key.None ? null : _keys[(int)key - 1];
        public ReadOnlyArray<KeyControl> allKeys => new ReadOnlyArray<KeyControl>(_keys);
        public ButtonControl anyKey => _anyKey;
        public ButtonControl ctrlKey => _ctrl;
        public ButtonControl altKey => _alt;
        public ButtonControl shiftKey => _shift;
        public KeyControl escapeKey => this[Key.Escape];

        internal void BeginFrame() { foreach (var k in _keys) k.BeginFrame(); }
    }

    public sealed class Mouse : InputDevice
    {
        private static readonly Mouse s_current = new Mouse();

        private Mouse() : base("Mouse")
        {
            leftButton = new ButtonControl("leftButton", this);
            rightButton = new ButtonControl("rightButton", this);
            middleButton = new ButtonControl("middleButton", this);
            forwardButton = new ButtonControl("forwardButton", this);
            backButton = new ButtonControl("backButton", this);
            delta = new Vector2Control("delta", this);
        }

        /// <summary>
        /// Never null in this stub, while the Input System gives null when no mouse is connected.
        /// </summary>
        public static Mouse current => s_current;

        public ButtonControl leftButton { get; }
        public ButtonControl rightButton { get; }
        public ButtonControl middleButton { get; }
        public ButtonControl forwardButton { get; }
        public ButtonControl backButton { get; }
        public Vector2Control delta { get; }

        // Where the pointer is (pixels from the bottom left, as the Input System has it) and
        // where it was when this frame began.
        internal Vector2 Position, FramePosition;
        internal float ScrollPending, Scroll;

        // Buttons by number: 0 left, 1 right, 2 middle, 3 back, 4 forward.
        internal ButtonControl Button(int b) =>
            b switch { 0 => leftButton, 1 => rightButton, 2 => middleButton, 3 => backButton, 4 => forwardButton, _ => null };

        internal void BeginFrame()
        {
            delta.Value = Position - FramePosition;
            FramePosition = Position;
            Scroll = ScrollPending;
            ScrollPending = 0f;
            for (int b = 0; b < 5; b++) Button(b).BeginFrame();
        }
    }

    public static class InputControlPath
    {
        // "<Keyboard>/f8" or "/Keyboard/f8" against a control: device layout and control name,
        // either side matching without regard to case; "*" matches any one part.
        public static bool Matches(string expected, InputControl control)
        {
            if (string.IsNullOrEmpty(expected) || control is null) return false;
            var parts = expected.Trim('/').Split('/');
            var have = control.path.Trim('/').Split('/');
            if (parts.Length != have.Length) return false;
            for (int i = 0; i < parts.Length; i++)
            {
                string p = parts[i].Trim('<', '>');
                if (p != "*" && !string.Equals(p, have[i], StringComparison.OrdinalIgnoreCase)) return false;
            }
            return true;
        }
    }

    public class InputActionAsset : ScriptableObject
    {
        internal readonly List<InputActionMap> maps = new List<InputActionMap>();

        public ReadOnlyArray<InputActionMap> actionMaps => new ReadOnlyArray<InputActionMap>(maps.ToArray());

        internal void AddActionMap(InputActionMap map) => maps.Add(map);
    }

    public sealed class InputActionMap
    {
        internal readonly List<InputAction> list = new List<InputAction>();

        internal InputActionMap(string name = null) { this.name = name; }

        public string name { get; }
        public ReadOnlyArray<InputAction> actions => new ReadOnlyArray<InputAction>(list.ToArray());

        internal InputAction AddAction(string name, string binding = null)
        {
            var action = new InputAction(name, binding);
            list.Add(action);
            return action;
        }
    }

    public sealed class InputAction
    {
        internal readonly List<InputBinding> list = new List<InputBinding>();

        internal InputAction(string name, string binding)
        {
            this.name = name;
            if (binding is not null) list.Add(new InputBinding(binding));
        }

        public string name { get; }
        public ReadOnlyArray<InputBinding> bindings => new ReadOnlyArray<InputBinding>(list.ToArray());

        // The game's stand-in builds composites by hand: the composite first, then its parts.
        internal void Add(InputBinding binding) => list.Add(binding);
    }

    public struct InputBinding
    {
        /// <summary>
        /// Only path and name are kept; action, groups, processors and interactions are ignored
        /// here. The Input System's binding stores all of them.
        /// </summary>
        internal InputBinding(string path, string action = null, string groups = null, string processors = null, string interactions = null, string name = null)
        {
            this.path = path;
            this.name = name;
            overridePath = null;
            isComposite = false;
            isPartOfComposite = false;
        }

        public string name { get; set; }
        internal string path { get; set; }
        internal string overridePath { get; set; }
        public bool isComposite { get; set; }
        public bool isPartOfComposite { get; set; }
        public string effectivePath => !string.IsNullOrEmpty(overridePath) ? overridePath : path;
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl : InputControl<float>
    {
        private readonly Func<bool> _derived;
        private bool _down, _pressedPending, _pressedThisFrame;

        internal ButtonControl(string name, InputDevice device, Func<bool> derived = null) : base(name, device) { _derived = derived; }

        public bool isPressed => _derived is not null ? _derived() : _down;
        public bool wasPressedThisFrame => _pressedThisFrame;

        public override float ReadValue() => isPressed ? 1f : 0f;

        // The host's input between frames.
        internal void Set(bool down)
        {
            if (down == _down) return;
            _down = down;
            if (down) _pressedPending = true;
        }

        internal void BeginFrame()
        {
            _pressedThisFrame = _pressedPending;
            _pressedPending = false;
        }
    }

    public class KeyControl : ButtonControl
    {
        internal KeyControl(Key key, InputDevice device) : base(ControlName(key), device) { keyCode = key; }

        public Key keyCode { get; }

        // Control names are the key's name with a small first letter; digit keys are the digit.
        private static string ControlName(Key key)
        {
            string n = key.ToString();
            if (n.StartsWith("Digit", StringComparison.Ordinal)) return n.Substring(5);
            if (n.StartsWith("OEM", StringComparison.Ordinal)) return "oem" + n.Substring(3);
            return char.ToLowerInvariant(n[0]) + n.Substring(1);
        }
    }

    public class Vector2Control : InputControl<Vector2>
    {
        internal Vector2 Value;

        internal Vector2Control(string name, InputDevice device) : base(name, device) { }

        public override Vector2 ReadValue() => Value;
    }
}

namespace UnityEngine.InputSystem.Utilities
{
    public struct ReadOnlyArray<TValue> : IReadOnlyList<TValue>
    {
        private readonly TValue[] _array;

        internal ReadOnlyArray(TValue[] array) { _array = array ?? Array.Empty<TValue>(); }

        public int Count => _array?.Length ?? 0;
        public TValue this[int index] => _array[index];

        public IEnumerator<TValue> GetEnumerator() => ((IEnumerable<TValue>)(_array ?? Array.Empty<TValue>())).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace UnityEngine.InputSystem.UI
{
    // The code names the namespace and calls nothing in it.
    internal class InputSystemUIInputModule : UnityEngine.EventSystems.BaseInputModule
    {
    }
}
