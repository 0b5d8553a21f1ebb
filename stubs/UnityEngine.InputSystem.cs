// Stand-in for Unity's Input System (UnityEngine.InputSystem): one keyboard and one gamepad whose
// keys the host presses for a frame, and the keyboard's typed characters. Not the real package.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        private static readonly List<ButtonControl> Held = new List<ButtonControl>();

        public bool isPressed { get; private set; }
        public bool wasPressedThisFrame { get; private set; }

        // The host presses the key for the coming frame; Engine.RunFrame lets it go at the end.
        public void Press()
        {
            isPressed = true;
            wasPressedThisFrame = true;
            Held.Add(this);
        }

        internal static void ReleaseAll()
        {
            foreach (ButtonControl control in Held)
            {
                control.isPressed = false;
                control.wasPressedThisFrame = false;
            }

            Held.Clear();
        }
    }

    public class KeyControl : ButtonControl
    {
    }
}

namespace UnityEngine.InputSystem
{
    public class Keyboard
    {
        public static Keyboard current { get; } = new Keyboard();

        public KeyControl f10Key { get; } = new KeyControl();
        public KeyControl escapeKey { get; } = new KeyControl();
        public KeyControl enterKey { get; } = new KeyControl();
        public KeyControl numpadEnterKey { get; } = new KeyControl();
        public KeyControl backspaceKey { get; } = new KeyControl();
        public KeyControl ctrlKey { get; } = new KeyControl();
        public KeyControl leftCtrlKey { get; } = new KeyControl();
        public KeyControl vKey { get; } = new KeyControl();

        public event Action<char> onTextInput;

        // The host types text: each character reaches the text listeners.
        public void Type(string text)
        {
            foreach (char character in text)
            {
                onTextInput?.Invoke(character);
            }
        }
    }

    public class Gamepad
    {
        public static Gamepad current { get; } = new Gamepad();

        public ButtonControl buttonEast { get; } = new ButtonControl();
    }
}
