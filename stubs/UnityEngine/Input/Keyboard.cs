// Stand-in for the Input System's Keyboard (host package, not rebuilt): keys by Key and text input. The host's
// part drives it with Press/Release (seen as pressed or released this frame during the next frame only) and
// TypeText (raises onTextInput once per character, at once).
using System;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public class Keyboard
    {
        readonly KeyControl[] keys;

        public static Keyboard current { get; set; } = new Keyboard();

        public event Action<char> onTextInput;

        public Keyboard()
        {
            var values = (Key[])Enum.GetValues(typeof(Key));
            keys = new KeyControl[values.Length];
            foreach (var key in values) keys[(int)key] = new KeyControl();
        }

        public KeyControl this[Key key] => keys[(int)key];

        public KeyControl escapeKey => this[Key.Escape];

        // Time.frameCount of the frame that runs after the host's current call.
        static int NextFrame => Time.frameCount + 1;

        public void Press(Key key)
        {
            var control = this[key];
            control.isPressed = true;
            control.pressedFrame = NextFrame;
        }

        public void Release(Key key)
        {
            var control = this[key];
            control.isPressed = false;
            control.releasedFrame = NextFrame;
        }

        public void Tap(Key key)
        {
            Press(key);
            this[key].isPressed = false;
            this[key].releasedFrame = NextFrame;
        }

        public void TypeText(string text)
        {
            foreach (var character in text ?? "") onTextInput?.Invoke(character);
        }
    }
}
