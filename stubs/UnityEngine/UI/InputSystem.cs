// Stands in for Unity's Input System package: the keyboard, the mouse and PlayerInput with its actions.
// The host presses keys and clicks through StubInput; each press lasts exactly one frame step.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// Imitates the Input System's keys, devices and actions; Keyboard.current and Mouse.current
    /// always exist in this stub, while in Unity they are null when no such device is connected.
    /// </summary>
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu, Escape,
        LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete, CapsLock, NumLock, PrintScreen,
        ScrollLock, Pause, NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod, NumpadEquals,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public class Keyboard
    {
        static readonly Keyboard _current = new Keyboard();
        readonly Dictionary<Key, KeyControl> _keys = new Dictionary<Key, KeyControl>();
        public static Keyboard current { get { return _current; } }

        public KeyControl this[Key key]
        {
            get
            {
                KeyControl k;
                if (!_keys.TryGetValue(key, out k)) _keys[key] = k = new KeyControl(key);
                return k;
            }
        }
    }

    public class Mouse
    {
        static readonly Mouse _current = new Mouse();
        public static Mouse current { get { return _current; } }
        public Vector2Control position { get; } = new Vector2Control();
        public ButtonControl leftButton { get; } = new ButtonControl(() => StubInput.Clicking);
    }

    /// <summary>A player's input component; the game switches its actions off while a menu is open.</summary>
    public class PlayerInput : MonoBehaviour
    {
        public InputActionAsset actions { get; set; }
        /// <summary>
        /// Both are empty in this stub, so no action is ever switched on or off, unlike Unity,
        /// where these enable and disable the player's actions.
        /// </summary>
        public void ActivateInput() { }
        public void DeactivateInput() { }
    }

    public class InputActionAsset : ScriptableObject
    {
        readonly List<InputActionMap> _maps = new List<InputActionMap>();
        public ReadOnlyArray<InputActionMap> actionMaps { get { return new ReadOnlyArray<InputActionMap>(_maps.ToArray()); } }
        public InputActionMap AddActionMap(InputActionMap map) { _maps.Add(map); return map; }
    }

    public class InputActionMap
    {
        readonly List<InputAction> _actions = new List<InputAction>();
        public string name { get; }
        public InputActionMap(string name = null) { this.name = name; }
        public ReadOnlyArray<InputAction> actions { get { return new ReadOnlyArray<InputAction>(_actions.ToArray()); } }
        public InputAction AddAction(string name, string binding = null)
        {
            var a = new InputAction(name, binding);
            _actions.Add(a);
            return a;
        }
    }

    public class InputAction
    {
        readonly List<InputBinding> _bindings = new List<InputBinding>();
        public string name { get; }
        public InputAction(string name = null, string binding = null)
        {
            this.name = name;
            if (binding != null) AddBinding(binding);
        }
        public ReadOnlyArray<InputBinding> bindings { get { return new ReadOnlyArray<InputBinding>(_bindings.ToArray()); } }
        public void AddBinding(string path) { _bindings.Add(new InputBinding(path)); }
    }

    public struct InputBinding
    {
        public InputBinding(string path) { this.path = path; overridePath = null; }
        public string path { get; set; }
        public string overridePath { get; set; }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        readonly Func<bool> _down;
        public ButtonControl(Func<bool> down) { _down = down; }
        /// <summary>Host presses last one frame, so a button is down exactly in the frame it was pressed.</summary>
        public bool wasPressedThisFrame { get { return _down(); } }
    }

    public class KeyControl : ButtonControl
    {
        public KeyControl(Key key) : base(() => StubInput.IsDown(key)) { }
    }

    public class Vector2Control
    {
        /// <summary>
        /// Gives the point of the host's latest click, since no pointer moves between clicks here;
        /// Unity reports the live pointer position.
        /// </summary>
        public Vector2 ReadValue() { return StubInput.MousePosition; }
    }
}

namespace UnityEngine.InputSystem.Utilities
{
    public struct ReadOnlyArray<T> : IReadOnlyList<T>
    {
        readonly T[] _a;
        public ReadOnlyArray(T[] array) { _a = array; }
        public int Count { get { return _a == null ? 0 : _a.Length; } }
        public T this[int index] { get { return _a[index]; } }
        public IEnumerator<T> GetEnumerator() { return ((IEnumerable<T>)(_a ?? new T[0])).GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}

namespace UnityEngine.InputSystem.UI
{
    /// <summary>The module that feeds the Input System to UI events; the stand-in's clicks need none.</summary>
    public class InputSystemUIInputModule : MonoBehaviour { }
}
