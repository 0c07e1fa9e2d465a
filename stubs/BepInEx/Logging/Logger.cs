// Stand-in for BepInEx's Logger (host loader, not rebuilt): creates sources, writes each line to the
// console and keeps every line so tests and the example can read the log.
using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    public static class Logger
    {
        public struct Line
        {
            public LogLevel Level;
            public string Source;
            public string Text;

            public override string ToString() => $"[{Level,-7}:{Source,10}] {Text}";
        }

        private static readonly List<Line> lines = new List<Line>();

        public static IReadOnlyList<Line> Lines
        {
            get { lock (lines) return lines.ToArray(); }
        }

        public static ManualLogSource CreateLogSource(string sourceName)
        {
            return new ManualLogSource(sourceName);
        }

        internal static void Write(LogLevel level, string source, object data)
        {
            Line line = new Line { Level = level, Source = source, Text = data?.ToString() ?? "" };
            lock (lines) lines.Add(line);
            Console.WriteLine(line.ToString());
        }
    }
}
