// Stand-in for UnityEngine's Debug (host engine, not rebuilt): writes log lines to the console.
using System;

namespace UnityEngine
{
    public static class Debug
    {
        private static string Text(object message, Object context)
        {
            string text = message == null ? "Null" : message.ToString();
            return ReferenceEquals(context, null) ? text : text + " (" + context.name + ")";
        }

        private static void Write(LogType type, string text)
        {
            string prefix;
            switch (type)
            {
                case LogType.Warning: prefix = "[Unity Warning] "; break;
                case LogType.Error: prefix = "[Unity Error] "; break;
                case LogType.Exception: prefix = "[Unity Exception] "; break;
                case LogType.Assert: prefix = "[Unity Assert] "; break;
                default: prefix = "[Unity] "; break;
            }
            Console.WriteLine(prefix + text);
            Application.RaiseLog(text, type);
        }

        public static void Log(object message) => Write(LogType.Log, Text(message, null));
        public static void Log(object message, Object context) => Write(LogType.Log, Text(message, context));
        public static void LogWarning(object message) => Write(LogType.Warning, Text(message, null));
        public static void LogWarning(object message, Object context) => Write(LogType.Warning, Text(message, context));
        public static void LogError(object message) => Write(LogType.Error, Text(message, null));
        public static void LogError(object message, Object context) => Write(LogType.Error, Text(message, context));
        public static void LogException(Exception exception) => Write(LogType.Exception, exception == null ? "Null" : exception.ToString());
        public static void LogException(Exception exception, Object context) => Write(LogType.Exception, Text(exception, context));

        public static void Assert(bool condition)
        {
            if (!condition) Write(LogType.Assert, "Assertion failed");
        }

        public static void Assert(bool condition, object message)
        {
            if (!condition) Write(LogType.Assert, Text(message, null));
        }

        public static void DrawLine(Vector3 start, Vector3 end)
        {
        }

        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration = 0f, bool depthTest = true)
        {
        }

        public static void DrawRay(Vector3 start, Vector3 dir)
        {
        }

        public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration = 0f, bool depthTest = true)
        {
        }

        public static void Break()
        {
        }
    }

    public enum LogType
    {
        Error = 0,
        Assert = 1,
        Warning = 2,
        Log = 3,
        Exception = 4
    }

    public interface ILogger
    {
        bool logEnabled { get; set; }
        void Log(LogType logType, object message);
    }

    public class Logger : ILogger
    {
        public bool logEnabled { get; set; } = true;

        public void Log(LogType logType, object message)
        {
            if (!logEnabled) return;
            if (logType == LogType.Error || logType == LogType.Exception) Debug.LogError(message);
            else if (logType == LogType.Warning) Debug.LogWarning(message);
            else Debug.Log(message);
        }
    }
}
