// Stand-in for UnityEngine's Application (the engine is not available here): folders are set by the host.
using System;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        OSXEditor = 0,
        OSXPlayer = 1,
        WindowsPlayer = 2,
        WindowsEditor = 7,
        LinuxPlayer = 13,
        LinuxEditor = 16
    }

    public static class Application
    {
        static string s_PersistentDataPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "unity-persistent");
        static string s_DataPath = System.IO.Path.Combine(AppContext.BaseDirectory, "Game_Data");

        public static string persistentDataPath => s_PersistentDataPath;
        public static string dataPath => s_DataPath;
        public static string streamingAssetsPath => System.IO.Path.Combine(s_DataPath, "StreamingAssets");
        public static string temporaryCachePath => System.IO.Path.GetTempPath();
        public static bool isPlaying => true;
        public static bool isEditor => false;
        public static bool isFocused { get; private set; } = true;
        public static bool runInBackground { get; set; }
        public static int targetFrameRate { get; set; } = -1;
        public static string version => "1.0";
        public static string productName => "Game";
        public static string companyName => "Company";
        public static string unityVersion => "6000.0";

        public static RuntimePlatform platform
        {
            get
            {
                if (OperatingSystem.IsWindows()) return RuntimePlatform.WindowsPlayer;
                if (OperatingSystem.IsMacOS()) return RuntimePlatform.OSXPlayer;
                return RuntimePlatform.LinuxPlayer;
            }
        }

        public static event Action quitting;

        public static event Action<bool> focusChanged;

        public static void Quit() { }

        public static void OpenURL(string url) { }

        /// <summary>Host: sets the folder persistentDataPath answers.</summary>
        public static void SetPersistentDataPath(string path) { s_PersistentDataPath = path; }

        /// <summary>Host: sets the folder dataPath answers.</summary>
        public static void SetDataPath(string path) { s_DataPath = path; }

        /// <summary>Host: the window gains or loses focus.</summary>
        public static void SetFocused(bool focused)
        {
            if (isFocused == focused) return;
            isFocused = focused;
            focusChanged?.Invoke(focused);
        }

        internal static void RaiseQuitting() => quitting?.Invoke();
    }
}
