// Stand-in for UnityEngine's IMGUI Event and EventType (host engine, not rebuilt): the event of the
// current OnGUI pass, set by GUIHost (Layout, then Repaint in each frame).
namespace UnityEngine
{
    public enum EventType
    {
        MouseDown = 0,
        MouseUp = 1,
        MouseMove = 2,
        MouseDrag = 3,
        KeyDown = 4,
        KeyUp = 5,
        ScrollWheel = 6,
        Repaint = 7,
        Layout = 8,
        Used = 12,
        Ignore = 11
    }

    public sealed class Event
    {
        public static Event current { get; set; } = new Event { type = EventType.Repaint };

        public EventType type { get; set; }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }

        public void Use()
        {
            type = EventType.Used;
        }
    }
}
