// Stand-in for the Input System's ButtonControl and KeyControl (host package, not rebuilt): a key's state
// with the frame it went down or up, compared to Time.frameCount.
namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        internal int pressedFrame = int.MinValue, releasedFrame = int.MinValue;

        public bool isPressed { get; internal set; }
        public bool wasPressedThisFrame => pressedFrame == Time.frameCount;
    }

    public class KeyControl : ButtonControl
    {
    }
}
