// Stand-in for the Unity engine (not Unity's code): UnityEngine.InputSystem (InputSystem.Update, Pointer, Mouse, Keyboard) and its Controls (ButtonControl, KeyControl, Vector2Control), with host calls to set device state.
using System.Collections.Generic;

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        private bool raw, pressed, pressedThisFrame;

        internal ButtonControl() { InputSystem.Register(this); }

        // State as of the last InputSystem.Update.
        public bool isPressed => pressed;
        /// <summary>
        /// No wasReleasedThisFrame counterpart exists here, unlike the Input System's
        /// ButtonControl.
        /// </summary>
        public bool wasPressedThisFrame => pressedThisFrame;

        // Host call: raw state, read at the next InputSystem.Update.
        public void SetPressed(bool down) { raw = down; }

        internal void Sample()
        {
            pressedThisFrame = raw && !pressed;
            pressed = raw;
        }
    }

    public class KeyControl : ButtonControl
    {
        internal KeyControl() { }
    }

    public class Vector2Control
    {
        private Vector2 value;
        internal Vector2Control() { }
        public Vector2 ReadValue() => value;
        // Host call.
        public void SetValue(Vector2 v) { value = v; }
    }
}

namespace UnityEngine.InputSystem
{
    using UnityEngine.InputSystem.Controls;

    public static class InputSystem
    {
        private static readonly List<ButtonControl> buttons = new List<ButtonControl>();
        internal static void Register(ButtonControl b) => buttons.Add(b);

        // Called by the frame loop at the start of each frame.
        public static void Update()
        {
            _ = Keyboard.current; _ = Mouse.current;
            foreach (var b in buttons) b.Sample();
        }
    }

    public class Pointer
    {
        internal Pointer() { }
        public Vector2Control position { get; } = new Vector2Control();
    }

    public class Mouse : Pointer
    {
        /// <summary>
        /// Never null in this stub, unlike the Input System, where Mouse.current is null when no
        /// mouse is connected.
        /// </summary>
        public static Mouse current { get; } = new Mouse();
        private Mouse() { }
        public ButtonControl leftButton { get; } = new ButtonControl();
        public ButtonControl rightButton { get; } = new ButtonControl();
    }

    public class Keyboard
    {
        /// <summary>
        /// Likewise always set, and it exposes only the keys listed below, whereas the Input
        /// System's Keyboard has a control for every key.
        /// </summary>
        public static Keyboard current { get; } = new Keyboard();
        private Keyboard() { }

        public KeyControl aKey { get; } = new KeyControl();
        public KeyControl dKey { get; } = new KeyControl();
        public KeyControl eKey { get; } = new KeyControl();
        public KeyControl hKey { get; } = new KeyControl();
        public KeyControl jKey { get; } = new KeyControl();
        public KeyControl kKey { get; } = new KeyControl();
        public KeyControl qKey { get; } = new KeyControl();
        public KeyControl sKey { get; } = new KeyControl();
        public KeyControl wKey { get; } = new KeyControl();
        public KeyControl xKey { get; } = new KeyControl();
        public KeyControl spaceKey { get; } = new KeyControl();
        public KeyControl escapeKey { get; } = new KeyControl();
        public KeyControl upArrowKey { get; } = new KeyControl();
        public KeyControl downArrowKey { get; } = new KeyControl();
        public KeyControl leftArrowKey { get; } = new KeyControl();
        public KeyControl rightArrowKey { get; } = new KeyControl();

        // Host call: the key for a host key name, or null if unknown.
        public KeyControl FindKey(string name) => name switch
        {
            "w" => wKey, "a" => aKey, "s" => sKey, "d" => dKey,
            "up" => upArrowKey, "down" => downArrowKey, "left" => leftArrowKey, "right" => rightArrowKey,
            "space" => spaceKey, "j" => jKey, "e" => eKey, "k" => kKey, "q" => qKey, "h" => hKey, "x" => xKey,
            "escape" => escapeKey,
            _ => null,
        };
    }
}
