// Stand-in for UnityEngine's GUIStyle, GUIStyleState, RectOffset and TextAnchor (host engine, not rebuilt):
// style values kept for the record, with a simple text measure for the layout.
using System;

namespace UnityEngine
{
    public enum TextAnchor
    {
        UpperCenter = 1, MiddleCenter = 4
    }

    public sealed class RectOffset
    {
        public int left, right, top, bottom;

        public RectOffset() { }

        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left; this.right = right; this.top = top; this.bottom = bottom;
        }

        public int horizontal => left + right;
        public int vertical => top + bottom;
    }

    public sealed class GUIStyleState
    {
        public Color textColor = new Color(1f, 1f, 1f, 1f);
        public Texture2D background;
    }

    public sealed class GUIStyle
    {
        public string name = "";
        public int fontSize;
        public TextAnchor alignment;
        public bool wordWrap;
        public bool richText = true;
        public float fixedWidth, fixedHeight;
        public GUIStyleState normal = new GUIStyleState();
        public RectOffset padding = new RectOffset(4, 4, 3, 3);
        public RectOffset margin = new RectOffset(4, 4, 2, 2);

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            name = other.name; fontSize = other.fontSize; alignment = other.alignment;
            wordWrap = other.wordWrap; richText = other.richText; fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight;
            normal = new GUIStyleState { textColor = other.normal.textColor, background = other.normal.background };
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
            margin = new RectOffset(other.margin.left, other.margin.right, other.margin.top, other.margin.bottom);
        }

        /// <summary>
        /// Line height and character width are fixed multiples of the font size (13 when unset),
        /// not measured from a font as Unity's GUIStyle.CalcSize does.
        /// </summary>
        internal float LineHeight => (fontSize > 0 ? fontSize : 13) * 1.3f;

        internal float CharWidth => (fontSize > 0 ? fontSize : 13) * 0.55f;

        // Width of the longest line plus padding; height of the lines, wrapped to width when wordWrap is set.
        internal Vector2 Measure(string text, float width = 0f)
        {
            var lines = (text ?? "").Split('\n');
            float longest = 0f, count = 0f;
            foreach (var line in lines)
            {
                var w = line.Length * CharWidth;
                longest = Math.Max(longest, w);
                var room = width - padding.horizontal;
                count += wordWrap && room > 0f && w > room ? (float)Math.Ceiling(w / room) : 1f;
            }
            float resultWidth = fixedWidth > 0f ? fixedWidth : longest + padding.horizontal;
            float resultHeight = fixedHeight > 0f ? fixedHeight : count * LineHeight + padding.vertical;
            return new Vector2(resultWidth, resultHeight);
        }
    }
}
