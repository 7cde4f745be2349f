// Stand-in for UnityEngine's Debug (the engine is not available here): the log calls print to standard output.
using System;

namespace UnityEngine
{
    public static class Debug
    {
        public static void Log(object message) => Write("Log", message);
        public static void LogWarning(object message) => Write("Warning", message);
        public static void LogError(object message) => Write("Error", message);
        public static void LogException(Exception exception) => Write("Exception", exception);

        static void Write(string level, object message)
        {
            lock (typeof(Debug)) Console.Out.WriteLine("[Unity:" + level + "] " + (message ?? "Null"));
        }
    }
}
