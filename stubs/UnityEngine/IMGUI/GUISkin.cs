// Stand-in for UnityEngine's GUISkin (host engine, not rebuilt): the styles GUI.skin hands out.
namespace UnityEngine
{
    public sealed class GUISkin
    {
        public GUIStyle box = new GUIStyle { name = "box", alignment = TextAnchor.UpperCenter };
        public GUIStyle label = new GUIStyle { name = "label", wordWrap = true };
        public GUIStyle button = new GUIStyle { name = "button", alignment = TextAnchor.MiddleCenter };
        public GUIStyle toggle = new GUIStyle { name = "toggle", padding = new RectOffset(15, 0, 3, 3) };
        public GUIStyle textField = new GUIStyle { name = "textfield" };
    }
}
