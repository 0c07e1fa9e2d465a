// Stand-in for UnityEngine's IMGUI Event and EventType (host engine, not rebuilt): the event of the
// current OnGUI pass, set by GUIHost (Layout, then Repaint in each frame).
namespace UnityEngine
{
    public enum EventType
    {
        Repaint = 7,
        Layout = 8
    }

    public sealed class Event
    {
        public static Event current { get; set; } = new Event { type = EventType.Repaint };

        public EventType type { get; set; }
    }
}
