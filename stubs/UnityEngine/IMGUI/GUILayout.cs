// Stand-in for UnityEngine's GUILayout, GUILayoutOption and GUILayoutUtility (host engine, not rebuilt):
// a plain flow layout (areas, rows, scroll views stacked without clipping) that hands rects to the
// controls GUIHost records.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class GUILayoutOption
    {
        internal readonly bool height;
        internal readonly float value;

        internal GUILayoutOption(bool height, float value)
        {
            this.height = height;
            this.value = value;
        }
    }

    public static class GUILayout
    {
        const float Spacing = 4f;

        sealed class Group
        {
            public float x, y, width, cursor, extent;
            public bool horizontal;
        }

        static readonly Stack<Group> groups = new Stack<Group>();
        static Group screen;

        internal static void Reset()
        {
            groups.Clear();
            screen = null;
        }

        static Group Top => groups.Count > 0 ? groups.Peek() : screen ??= new Group { width = Screen.width };

        static float Room(Group group) => group.horizontal ? Math.Max(0f, group.width - group.cursor) : group.width;

        /// <summary>
        /// Rects are handed out at once in every pass from a running cursor with a fixed 4-pixel
        /// gap. Unity instead measures all controls in the Layout pass, hands out the stored rects
        /// later and spaces them by style margins.
        /// </summary>
        static Rect Place(float width, float height)
        {
            var group = Top;
            Rect rect;
            if (group.horizontal)
            {
                rect = new Rect(group.x + group.cursor, group.y, width, height);
                group.cursor += width + Spacing;
                group.extent = Math.Max(group.extent, height);
            }
            else
            {
                rect = new Rect(group.x, group.y + group.cursor, width, height);
                group.cursor += height + Spacing;
                group.extent = Math.Max(group.extent, width);
            }
            return rect;
        }

        // Width: option, else the whole room in a column (stretch) or the natural width; height: option or natural.
        internal static Rect Layout(Vector2 natural, bool stretch, GUILayoutOption[] options)
        {
            float? width = null, height = null;
            if (options != null)
                foreach (var option in options)
                    if (option.height) height = option.value;
                    else width = option.value;
            var group = Top;
            var w = width ?? (stretch && !group.horizontal ? Room(group) : natural.x);
            return Place(w, height ?? natural.y);
        }

        static Rect LayoutText(GUIStyle style, string text, bool stretch, GUILayoutOption[] options) =>
            Layout(style.Measure(text, Room(Top)), stretch, options);

        static void Push(Group group) => groups.Push(group);

        /// <summary>
        /// An unmatched End call pops nothing and passes silently here, whereas Unity reports an
        /// error for a layout group that was never begun.
        /// </summary>
        static Group Pop() => groups.Count > 0 ? groups.Pop() : null;

        static Group Open(bool horizontal)
        {
            var parent = Top;
            var group = parent.horizontal
                ? new Group { x = parent.x + parent.cursor, y = parent.y, width = Room(parent), horizontal = horizontal }
                : new Group { x = parent.x, y = parent.y + parent.cursor, width = parent.width, horizontal = horizontal };
            Push(group);
            return group;
        }

        static void Close()
        {
            var group = Pop();
            if (group == null) return;
            float width = group.horizontal ? group.cursor : group.extent, height = group.horizontal ? group.extent : group.cursor;
            Place(width, height);
        }

        public static GUILayoutOption Width(float width) => new GUILayoutOption(false, width);

        public static GUILayoutOption Height(float height) => new GUILayoutOption(true, height);

        public static void BeginArea(Rect screenRect, GUIStyle style)
        {
            var padding = style?.padding ?? new RectOffset();
            Push(new Group { x = screenRect.x + padding.left, y = screenRect.y + padding.top,
                width = Math.Max(0f, screenRect.width - padding.horizontal) });
        }

        public static void EndArea() => Pop();

        /// <summary>
        /// The options are ignored here, unlike Unity, which applies them to the group.
        /// </summary>
        public static void BeginHorizontal(params GUILayoutOption[] options) => Open(true);

        public static void EndHorizontal() => Close();

        /// <summary>
        /// The position comes back unchanged and nothing is clipped or scrolled, unlike Unity,
        /// which returns the scroll position after user input and clips the content to the view.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options)
        {
            Open(false);
            return scrollPosition;
        }

        public static void EndScrollView() => Close();

        public static void Space(float pixels) => Top.cursor += pixels;

        /// <summary>
        /// Empty body: Unity inserts space that expands to fill the group, but here nothing is
        /// added and the following controls are not pushed aside.
        /// </summary>
        public static void FlexibleSpace() { }

        public static void Label(string text, params GUILayoutOption[] options) => Label(text, GUI.skin.label, options);

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) =>
            GUIHost.Label(text, LayoutText(style ?? GUI.skin.label, text, true, options));

        public static bool Button(string text, params GUILayoutOption[] options) =>
            GUIHost.Button(text, LayoutText(GUI.skin.button, text, true, options));

        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) =>
            Toggle(value, text, GUI.skin.toggle, options);

        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options) =>
            GUIHost.Toggle(value, text, LayoutText(style ?? GUI.skin.toggle, text, true, options));

        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options) =>
            GUIHost.Slider(value, leftValue, rightValue, Layout(new Vector2(100f, 16f), true, options));

        public static string TextField(string text, int maxLength, params GUILayoutOption[] options) =>
            GUIHost.TextField(text, maxLength, LayoutText(GUI.skin.textField, text, false, options));

        public static int Toolbar(int selected, string[] texts, params GUILayoutOption[] options) =>
            GUIHost.Toolbar(selected, texts ?? new string[0], Layout(GUI.skin.button.Measure("M"), true, options));
    }

    public static class GUILayoutUtility
    {
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options) =>
            GUILayout.Layout(new Vector2(width, height), false, options);
    }
}
