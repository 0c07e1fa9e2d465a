// Stands in for the optional text chat plug-in (crack.textchat, a peer plug-in, not rebuilt): a
// plug-in whose non-public field View holds the chat window, with IsOpen and Add(sender, text, system).
using System.Collections.Generic;
using BepInEx;

namespace TextChat
{
    [BepInPlugin("crack.textchat", "TextChat", "1.0.0")]
    public sealed class TextChatPlugin : BaseUnityPlugin
    {
        private ChatView View = new ChatView();

        public ChatView Chat => View;
    }

    public sealed class ChatView
    {
        public struct Line
        {
            public string Sender;
            public string Text;
            public bool System;

            public override string ToString() => System ? $"[{Sender}] {Text}" : $"{Sender}: {Text}";
        }

        private readonly List<Line> lines = new List<Line>();

        public bool IsOpen { get; set; }

        public IReadOnlyList<Line> Lines => lines;

        public void Add(string sender, string text, bool system)
        {
            lines.Add(new Line { Sender = sender, Text = text, System = system });
        }

        public void Clear()
        {
            lines.Clear();
        }
    }
}
