// host driver of the IMGUI stand-in, not a Unity API. The frame loop calls BeginFrame, runs every
// OnGUI (Layout pass), calls NextPass, runs every OnGUI again (Repaint pass) and calls EndFrame; Frame(...)
// does all of that. What the last pass drew is kept (Texts, All). Press, Type and Slide queue an input
// for the next frame: it goes to the first matching enabled control drawn in that frame, and is dropped
// (listed in Missed) if none was drawn. A TextField or slider is named by the text of the last Label drawn
// before it in the same pass; Type and Slide match that name exactly or by prefix.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace UnityEngine
{
    public static class GUIHost
    {
        public sealed class Item
        {
            public string Kind;
            public string Text;
            public string Name;
            public Rect Rect;
            public object Value;
            public bool Enabled;
            public Color Color;

            public override string ToString() =>
                Kind + " \"" + (Text ?? Name) + "\"" + (Value != null ? " = " + Convert.ToString(Value, CultureInfo.InvariantCulture) : "")
                + (Enabled ? "" : " (disabled)");
        }

        sealed class Input
        {
            public string Kind, Label;
            public int Occurrence;
            public object Value;

            public override string ToString() => Kind + " \"" + Label + "\"" + (Occurrence >= 0 ? " #" + Occurrence : "");
        }

        static List<Item> drawn = new List<Item>(), recording = new List<Item>();
        static readonly List<Input> queued = new List<Input>(), pending = new List<Input>();
        static readonly Dictionary<string, int> seen = new Dictionary<string, int>();
        static string lastLabel;

        public static readonly List<string> Missed = new List<string>();
        public static int Frames { get; private set; }

        public static void BeginFrame()
        {
            pending.AddRange(queued);
            queued.Clear();
            BeginPass(EventType.Layout);
        }

        public static void NextPass() => BeginPass(EventType.Repaint);

        public static void EndFrame()
        {
            drawn = recording;
            recording = new List<Item>();
            foreach (var input in pending) Missed.Add(input.ToString());
            pending.Clear();
            Frames++;
            Event.current = new Event { type = EventType.Repaint };
        }

        public static void Frame(Action onGui)
        {
            BeginFrame();
            onGui();
            NextPass();
            onGui();
            EndFrame();
        }

        static void BeginPass(EventType type)
        {
            Event.current = new Event { type = type };
            recording = new List<Item>();
            seen.Clear();
            lastLabel = null;
            GUI.enabled = true;
            GUI.color = new Color(1f, 1f, 1f, 1f);
            GUILayout.Reset();
        }

        public static List<string> Texts() => drawn
            .Where(item => item.Kind is "Label" or "Button" or "Box" or "Toggle" or "Toolbar" && !string.IsNullOrEmpty(item.Text))
            .Select(item => item.Text).ToList();

        public static IEnumerable<Item> All(string kind) => drawn.Where(item => item.Kind == kind);

        // occurrence -1 takes the first enabled Button/Toggle/Toolbar entry with this text; n >= 0 takes the
        // n-th one drawn with this text (nothing happens if that one is disabled).
        public static void Press(string label, int occurrence = -1) =>
            queued.Add(new Input { Kind = "Press", Label = label ?? "", Occurrence = occurrence });

        public static void Type(string fieldName, string text) =>
            queued.Add(new Input { Kind = "Type", Label = fieldName, Occurrence = -1, Value = text ?? "" });

        public static void Slide(string sliderName, float value) =>
            queued.Add(new Input { Kind = "Slide", Label = sliderName, Occurrence = -1, Value = value });

        static Item Record(string kind, string text, string name, Rect rect, object value)
        {
            var item = new Item { Kind = kind, Text = text, Name = name, Rect = rect, Value = value, Enabled = GUI.enabled, Color = GUI.color };
            recording.Add(item);
            return item;
        }

        /// <summary>
        /// A queued press is taken by the first matching control drawn in the frame, normally
        /// during the Layout pass, and only that one call returns true. Unity's GUI.Button and
        /// GUI.Toggle react only while handling a mouse-up event, never during Layout or Repaint.
        /// </summary>
        static bool TakePress(string text)
        {
            text ??= "";
            seen.TryGetValue(text, out var index);
            seen[text] = index + 1;
            var input = pending.FirstOrDefault(candidate => candidate.Kind == "Press" && candidate.Label == text
                && (candidate.Occurrence < 0 ? GUI.enabled : candidate.Occurrence == index));
            if (input == null) return false;
            pending.Remove(input);
            if (GUI.enabled) return true;
            Missed.Add(input + " (disabled)");
            return false;
        }

        static string TakeName(bool orLabel = true)
        {
            return orLabel ? lastLabel : null;
        }

        static bool TakeInput(string kind, string name, out object value)
        {
            value = null;
            if (!GUI.enabled || name == null) return false;
            var input = pending.FirstOrDefault(candidate => candidate.Kind == kind && candidate.Label == name)
                ?? pending.FirstOrDefault(candidate => candidate.Kind == kind && name.StartsWith(candidate.Label, StringComparison.Ordinal));
            if (input == null) return false;
            pending.Remove(input);
            value = input.Value;
            return true;
        }

        internal static void Box(string text, Rect rect) => Record("Box", text, null, rect, null);

        internal static void Label(string text, Rect rect)
        {
            Record("Label", text, null, rect, null);
            lastLabel = text;
        }

        internal static void Texture(Texture image, Rect rect) => Record("Texture", image != null ? image.name : null, null, rect, image);

        internal static bool Button(string text, Rect rect)
        {
            var pressed = TakePress(text);
            Record("Button", text, TakeName(false), rect, pressed);
            return pressed;
        }

        internal static bool Toggle(bool value, string text, Rect rect)
        {
            if (TakePress(text)) value = !value;
            Record("Toggle", text, TakeName(false), rect, value);
            return value;
        }

        internal static int Toolbar(int selected, string[] texts, Rect rect)
        {
            var result = selected;
            var width = texts.Length > 0 ? rect.width / texts.Length : 0f;
            for (var i = 0; i < texts.Length; i++)
            {
                if (TakePress(texts[i])) result = i;
                Record("Toolbar", texts[i], null, new Rect(rect.x + i * width, rect.y, width, rect.height), i == selected);
            }
            return result;
        }

        internal static float Slider(float value, float left, float right, Rect rect)
        {
            var name = TakeName();
            if (TakeInput("Slide", name, out var slid))
            {
                float low = Math.Min(left, right), high = Math.Max(left, right);
                value = Math.Max(low, Math.Min(high, (float)slid));
            }
            Record("Slider", null, name, rect, value);
            return value;
        }

        internal static string TextField(string text, int maxLength, Rect rect)
        {
            var name = TakeName();
            if (TakeInput("Type", name, out var typed))
            {
                text = (string)typed;
                if (maxLength > 0 && text.Length > maxLength) text = text.Substring(0, maxLength);
            }
            Record("TextField", text, name, rect, text);
            return text ?? "";
        }
    }
}
