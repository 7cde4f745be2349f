/*
 * Finds companion apps running on this machine by reading the JSON descriptor each one keeps in a
 * shared per-user folder. ScanRunningWorlds parses every file there, drops those without a
 * positive port or whose pid no longer names a live process, fills missing fields with defaults,
 * and returns the rest sorted by port.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using BepInEx.Logging;
using Newtonsoft.Json.Linq;

namespace PeakCompanion.Bridge
{
    /// <summary>
    /// 一个正在运行的伴侣 App（World）。它在本机应用数据目录下的 PeakCompanion/worlds/NAME.json
    /// 里登记自己，文件字段：host, port, configuredPort, companionName, paused, connected, pid。
    /// </summary>
    public sealed class DiscoveredLocalWorld
    {
        public string Host { get; set; } = "127.0.0.1";
        public int Port { get; set; }
        public int ConfiguredPort { get; set; }
        public string CompanionName { get; set; } = string.Empty;
        public bool Paused { get; set; }
        public bool Connected { get; set; }
    }

    public static class LocalWorldDiscovery
    {
        /// <summary>
        /// SpecialFolderOption.Create makes the local application data folder if it is missing, but
        /// the worlds subfolder is not created here, so a scan before any app has registered finds
        /// nothing.
        /// </summary>
        public static string WorldsDirectory => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "PeakCompanion", "worlds");

        /// <summary>
        /// Reads every descriptor whose process is still alive, ordered by port. Runs on the main
        /// thread, so it only reads small files; a broken file is skipped.
        /// </summary>
        public static List<DiscoveredLocalWorld> ScanRunningWorlds(ManualLogSource log)
        {
            var worlds = new List<DiscoveredLocalWorld>();
            string dir = WorldsDirectory;
            if (!Directory.Exists(dir)) return worlds;

            foreach (string file in Directory.GetFiles(dir, "*.json"))
            {
                try
                {
                    JObject o = JObject.Parse(File.ReadAllText(file));
                    // A missing pid becomes 0, which IsProcessAlive rejects, so a descriptor
                    // without a pid is always skipped; a missing or non-positive port is skipped
                    // the same way.
                    int pid = (int?)o["pid"] ?? 0;
                    int port = (int?)o["port"] ?? 0;
                    if (port <= 0 || !IsProcessAlive(pid)) continue;
                    // Absent fields fall back: host to IPv4 loopback, configuredPort to the live
                    // port, companionName to the file name without its extension, and both flags
                    // to false.
                    worlds.Add(new DiscoveredLocalWorld
                    {
                        Host = (string)o["host"] ?? "127.0.0.1",
                        Port = port,
                        ConfiguredPort = (int?)o["configuredPort"] ?? port,
                        CompanionName = (string)o["companionName"] ?? Path.GetFileNameWithoutExtension(file),
                        Paused = (bool?)o["paused"] ?? false,
                        Connected = (bool?)o["connected"] ?? false,
                    });
                }
                catch (Exception ex)
                {
                    log?.LogDebug($"[Bridge] 跳过无法读取的 World 描述 {Path.GetFileName(file)}: {ex.Message}");
                }
            }

            // Sorting by port gives the same order on every scan, for example 8765 before 8766,
            // whatever order the files were listed in.
            worlds.Sort((a, b) => a.Port.CompareTo(b.Port));
            return worlds;
        }

        private static bool IsProcessAlive(int pid)
        {
            if (pid <= 0) return false;
            try
            {
                using (Process p = Process.GetProcessById(pid))
                {
                    // GetProcessById throws when no process has that id, and the catch below turns
                    // that into false.
                    return !p.HasExited;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
