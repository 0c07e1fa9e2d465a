// Stand-in for UnityEngine's GUI (host engine, not rebuilt): fixed-rect controls that GUIHost records and
// that GUIHost's Press can click.
namespace UnityEngine
{
    public static class GUI
    {
        static GUISkin defaultSkin;

        public static Color color { get; set; } = new Color(1f, 1f, 1f, 1f);
        public static bool enabled { get; set; } = true;

        public static GUISkin skin
        {
            get => defaultSkin ??= new GUISkin();
            set => defaultSkin = value;
        }

        public static void Box(Rect position, string text) => GUIHost.Box(text, position);

        public static void Box(Rect position, string text, GUIStyle style) => GUIHost.Box(text, position);

        public static void Label(Rect position, string text) => GUIHost.Label(text, position);

        public static bool Button(Rect position, string text) => GUIHost.Button(text, position);

        public static void DrawTexture(Rect position, Texture image) => GUIHost.Texture(image, position);
    }
}
