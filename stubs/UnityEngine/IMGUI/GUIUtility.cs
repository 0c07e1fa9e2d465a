// Stand-in for UnityEngine's GUIUtility (host engine, not rebuilt): the keyboard focus id.
namespace UnityEngine
{
    public static class GUIUtility
    {
        public static int keyboardControl { get; set; }
    }
}
