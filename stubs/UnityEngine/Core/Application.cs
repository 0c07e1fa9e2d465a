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
        public static bool isEditor => false;
        public static bool isBatchMode => true;
        public static bool isFocused => true;
        public static bool runInBackground { get; set; } = true;
        public static int targetFrameRate { get; set; } = -1;
        public static string version { get; set; } = "1.0";
        public static string unityVersion => "6000.0.0f1";
        public static string productName { get; set; } = "Game";
        public static string companyName { get; set; } = "Company";
        public static string identifier => companyName + "." + productName;
        public static RuntimePlatform platform => RuntimePlatform.WindowsPlayer;
        public static SystemLanguage systemLanguage => SystemLanguage.English;
        public static string dataPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "Game_Data");
        public static string streamingAssetsPath => Path.Combine(dataPath, "StreamingAssets");
        private static string persistent = Path.Combine(Path.GetTempPath(), "unity-standin", "persistent");

        public static string persistentDataPath
        {
            get => Existing(persistent);
            set => persistent = value;
        }

        public static string temporaryCachePath => Existing(Path.Combine(Path.GetTempPath(), "unity-standin", "cache"));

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

        public static void OpenURL(string url)
        {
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

    public enum SystemLanguage
    {
        English = 10,
        Unknown = 42
    }
}
