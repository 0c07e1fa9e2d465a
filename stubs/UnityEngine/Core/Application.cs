// Stand-in for UnityEngine's Application (host engine, not rebuilt): fixed process facts and the log event.
using System;
using System.IO;

namespace UnityEngine
{
    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;
        public static event Action quitting;

        public static bool isPlaying => true;
        public static string version { get; set; } = "1.0";
        public static RuntimePlatform platform => RuntimePlatform.WindowsPlayer;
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

        public static void Quit()
        {
            quitting?.Invoke();
        }

        public static void Quit(int exitCode)
        {
            quitting?.Invoke();
        }
    }

    public enum RuntimePlatform
    {
        OSXEditor = 0,
        OSXPlayer = 1,
        WindowsPlayer = 2,
        WindowsEditor = 7,
        LinuxPlayer = 13,
        LinuxEditor = 16
    }
}
