// Stand-in for UnityEngine's Application (the engine is not available here): the host sets the data folder.
using System;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        OSXPlayer = 1,
        WindowsPlayer = 2,
        WindowsEditor = 7,
        LinuxPlayer = 13
    }

    public static class Application
    {
        static string s_PersistentDataPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "unity-persistent");

        public static string persistentDataPath => s_PersistentDataPath;

        public static RuntimePlatform platform
        {
            get
            {
                if (OperatingSystem.IsWindows()) return RuntimePlatform.WindowsPlayer;
                if (OperatingSystem.IsMacOS()) return RuntimePlatform.OSXPlayer;
                return RuntimePlatform.LinuxPlayer;
            }
        }

        /// <summary>Host: sets the folder persistentDataPath answers.</summary>
        public static void SetPersistentDataPath(string path) { s_PersistentDataPath = path; }
    }
}
