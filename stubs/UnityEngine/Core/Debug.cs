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
                default: prefix = "[Unity] "; break;
            }
            Console.WriteLine(prefix + text);
            Application.RaiseLog(text, type);
        }

        public static void Log(object message) => Write(LogType.Log, Text(message, null));
        public static void LogWarning(object message) => Write(LogType.Warning, Text(message, null));
        public static void LogError(object message) => Write(LogType.Error, Text(message, null));
        public static void LogException(Exception exception) => Write(LogType.Exception, exception == null ? "Null" : exception.ToString());
        public static void LogException(Exception exception, Object context) => Write(LogType.Exception, Text(exception, context));
    }

    /// <summary>
    /// Unity's LogType also has Assert = 1, which this stub leaves out.
    /// </summary>
    public enum LogType
    {
        Error = 0,
        Warning = 2,
        Log = 3,
        Exception = 4
    }
}
