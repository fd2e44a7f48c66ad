// Stand-in for Unity's Input System: keys, the keyboard the host presses keys on, and the mouse.
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Escape, Backspace, LeftArrow, RightArrow, UpArrow, DownArrow,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public class ButtonControl
    {
        public bool isPressed { get; internal set; }
        public bool wasPressedThisFrame { get; internal set; }
    }

    public sealed class KeyControl : ButtonControl { }

    public sealed class Vector2Control
    {
        internal Vector2 Value;

        public Vector2 ReadValue() => Value;
    }

    public class InputDevice : Il2CppObjectBase
    {
        public InputDevice(string name) : base(IntPtr.Zero)
        {
            this.name = name;
        }

        public string name { get; }

        public static List<InputDevice> all { get; } = new() { Keyboard.current, Mouse.current };
    }

    public sealed class Keyboard : InputDevice
    {
        private readonly HashSet<Key> _down = new();

        private Keyboard() : base("Keyboard") { }

        public static Keyboard current { get; } = new();

        /// <summary>
        /// Only isPressed is filled in this stub, so wasPressedThisFrame is always false for keys,
        /// unlike the Input System, where it is true in the frame a key goes down.
        /// </summary>
        public KeyControl this[Key key] => new KeyControl { isPressed = _down.Contains(key) };

        // The host holds a key down or lets it go.
        public void Press(Key key, bool down)
        {
            if (down)
                _down.Add(key);
            else
                _down.Remove(key);
        }

        internal void Clear() => _down.Clear();
    }

    public sealed class Mouse : InputDevice
    {
        private Mouse() : base("Mouse") { }

        public static Mouse current { get; } = new();

        public ButtonControl rightButton { get; } = new();
        public Vector2Control scroll { get; } = new();
    }
}
