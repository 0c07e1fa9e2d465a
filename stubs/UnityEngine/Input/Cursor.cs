// Stand-in for UnityEngine's Cursor and CursorLockMode (host engine, not rebuilt): plain cursor state.
namespace UnityEngine
{
    public enum CursorLockMode
    {
        None,
        Locked
    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }
}
