// Stand-in for BepInEx's plug-in base (the mod loader is not available here). The host creates a
// plug-in as the loader does: a GameObject with the [BepInPlugin] class added to it. The constructor
// gives it its log source and its config file <Paths.ConfigPath>/<GUID>.cfg.
using System;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public string Location { get; internal set; }
    }

    /// <summary>Folders the loader lays out; the host sets them before it creates a plug-in.</summary>
    public static class Paths
    {
        public static string BepInExRootPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx");
        public static string PluginPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx", "plugins");
        public static string ConfigPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
        public static string GameRootPath { get; set; } = Environment.CurrentDirectory;
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            if (meta == null)
            {
                throw new InvalidOperationException("BepInPlugin attribute missing on " + GetType().FullName);
            }

            Info = new PluginInfo { Metadata = meta, Location = GetType().Assembly.Location };
            Logger = BepInEx.Logging.Logger.CreateLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true, meta);
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}
