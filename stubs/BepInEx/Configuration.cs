// Stand-in for BepInEx's configuration (the mod loader is not available here). The config is
// really read from and written to its .cfg text file in the loader's format: "[Section]" headers,
// "## description" and "# Setting type / Default value / Acceptable value range" comments, and
// "Key = Value" lines. Values outside an AcceptableValueRange are clamped; each change raises
// SettingChanged and, with SaveOnConfigSet, saves the file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key)
        {
            // Section and key are stored without checks. BepInEx's ConfigDefinition throws on a
            // null section or key, and on characters such as '=', square brackets or a newline in
            // them.
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }

        public bool Equals(ConfigDefinition other) =>
            other != null && string.Equals(Section, other.Section) && string.Equals(Key, other.Key);

        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section ?? "").GetHashCode() ^ (Key ?? "").GetHashCode();
        public override string ToString() => Section + "." + Key;
    }

    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType)
        {
            ValueType = valueType;
        }

        public Type ValueType { get; }
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (maxValue.CompareTo(minValue) < 0)
            {
                throw new ArgumentException("minValue has to be lower than maxValue");
            }

            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override string ToDescriptionString() =>
            "# Acceptable value range: From " + ConfigFile.Format(MinValue) + " to " + ConfigFile.Format(MaxValue);
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public AcceptableValueList(params T[] acceptableValues) : base(typeof(T))
        {
            // The array is stored as given. BepInEx's AcceptableValueList throws on a null or
            // empty list in its constructor; this stub does not.
            AcceptableValues = acceptableValues;
        }

        public T[] AcceptableValues { get; }

        public override object Clamp(object value) =>
            value is T v && AcceptableValues.Any(a => a.Equals(v)) ? value : AcceptableValues[0];

        public override string ToDescriptionString() =>
            "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(a => ConfigFile.Format(a)));
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            // A null description becomes an empty string here, where BepInEx's ConfigDescription
            // throws ArgumentNullException.
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting)
        {
            ChangedSetting = changedSetting;
        }

        public ConfigEntryBase ChangedSetting { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType,
            object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription("");
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => ConfigFile.Format(BoxedValue);

        public void SetSerializedValue(string value)
        {
            try
            {
                // A value that cannot be parsed is dropped silently here. BepInEx logs a warning
                // naming the setting.
                BoxedValue = ConfigFile.Parse(value, SettingType);
            }
            catch (Exception)
            {
                // A value the type can't hold keeps the current one, as the loader does.
            }
        }

        protected object ClampValue(object value) =>
            Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;

        protected void OnSettingChanged(object sender) => ConfigFile.OnSettingChanged(sender, this);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _typedValue;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue,
            ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            _typedValue = (T)ClampValue(defaultValue);
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => _typedValue;
            set
            {
                value = (T)ClampValue(value);
                if (Equals(_typedValue, value))
                {
                    return;
                }

                _typedValue = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                OnSettingChanged(this);
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }

    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();
        private readonly BepInPlugin _owner;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null)
        {
        }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            if (File.Exists(ConfigFilePath))
            {
                Reload();
            }
            else if (saveOnInit)
            {
                Save();
            }
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public IEnumerable<ConfigDefinition> Keys => _entries.Keys;

        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var definition = new ConfigDefinition(section, key);
            if (_entries.TryGetValue(definition, out var existing))
            {
                return (ConfigEntry<T>)existing;
            }

            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            _entries[definition] = entry;
            if (_orphans.TryGetValue(definition, out var stored))
            {
                entry.SetSerializedValue(stored);
                _orphans.Remove(definition);
            }

            if (SaveOnConfigSet)
            {
                Save();
            }

            return entry;
        }

        public void Reload()
        {
            _orphans.Clear();
            var section = "";
            // No event is raised once the file is read. BepInEx's ConfigFile raises ConfigReloaded
            // at the end of Reload.
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                {
                    continue;
                }

                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }

                var eq = line.IndexOf('=');
                if (eq <= 0)
                {
                    continue;
                }

                var definition = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                var value = line.Substring(eq + 1).Trim();
                if (_entries.TryGetValue(definition, out var entry))
                {
                    entry.SetSerializedValue(value);
                }
                else
                {
                    _orphans[definition] = value;
                }
            }
        }

        public void Save()
        {
            var dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }

            var sb = new StringBuilder();
            if (_owner != null)
            {
                sb.AppendLine("## Settings file was created by plugin " + _owner.Name + " v" + _owner.Version);
                sb.AppendLine("## Plugin GUID: " + _owner.GUID);
                sb.AppendLine();
            }

            var all = _entries.Keys.Concat(_orphans.Keys).Select(d => d.Section).Distinct().OrderBy(s => s, StringComparer.Ordinal);
            foreach (var section in all)
            {
                sb.AppendLine("[" + section + "]");
                sb.AppendLine();
                foreach (var entry in _entries.Values.Where(e => e.Definition.Section == section))
                {
                    // An empty description still writes one bare "## " line here. BepInEx writes
                    // the description line only when it is not empty.
                    foreach (var descLine in entry.Description.Description.Split('\n'))
                    {
                        sb.AppendLine("## " + descLine.TrimEnd('\r'));
                    }

                    sb.AppendLine("# Setting type: " + entry.SettingType.Name);
                    sb.AppendLine("# Default value: " + Format(entry.DefaultValue));
                    // Only an explicit AcceptableValues object adds a line here. BepInEx also
                    // lists an enum setting's names when it has none.
                    if (entry.Description.AcceptableValues != null)
                    {
                        sb.AppendLine(entry.Description.AcceptableValues.ToDescriptionString());
                    }

                    sb.AppendLine(entry.Definition.Key + " = " + entry.GetSerializedValue());
                    sb.AppendLine();
                }

                foreach (var orphan in _orphans.Where(o => o.Key.Section == section))
                {
                    sb.AppendLine(orphan.Key.Key + " = " + orphan.Value);
                    sb.AppendLine();
                }
            }

            File.WriteAllText(ConfigFilePath, sb.ToString(), new UTF8Encoding(false));
        }

        internal void OnSettingChanged(object sender, ConfigEntryBase changed)
        {
            SettingChanged?.Invoke(sender, new SettingChangedEventArgs(changed));
            if (SaveOnConfigSet)
            {
                Save();
            }
        }

        internal static string Format(object value)
        {
            switch (value)
            {
                case null: return "";
                case bool b: return b ? "true" : "false";
                case string s: return s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r");
                case IFormattable f: return f.ToString(null, CultureInfo.InvariantCulture);
                default: return value.ToString();
            }
        }

        internal static object Parse(string text, Type type)
        {
            if (type == typeof(string))
            {
                return text.Replace("\\n", "\n").Replace("\\r", "\r").Replace("\\\\", "\\");
            }

            if (type == typeof(bool))
            {
                return bool.Parse(text);
            }

            if (type.IsEnum)
            {
                return Enum.Parse(type, text, true);
            }

            // Every other type goes through Convert.ChangeType. So Color and Vector3, which
            // BepInEx reads with its own registered converters, cannot be read back from the file
            // in this stub.
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }
}
