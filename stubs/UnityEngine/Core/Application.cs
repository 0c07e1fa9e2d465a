// Stand-in for UnityEngine's Application (host engine, not rebuilt): the persistent data folder and the log event.
using System.IO;

namespace UnityEngine
{
    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;

        private static string persistent = Path.Combine(Path.GetTempPath(), "unity-standin", "persistent");

        public static string persistentDataPath
        {
            get => Existing(persistent);
            set => persistent = value;
        }

        private static string Existing(string path)
        {
            Directory.CreateDirectory(path);
            return path;
        }

        internal static void RaiseLog(string text, LogType type)
        {
            logMessageReceived?.Invoke(text, string.Empty, type);
        }
    }
}
