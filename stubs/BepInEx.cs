// Stand-in for BepInEx, the mod loader: plug-in base class, attributes, settings file and logging.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public static class Paths
    {
        // Settable by the host; each plug-in's settings file is <ConfigPath>/<GUID>.cfg.
        public static string ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
    }

    public class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        // Set up here, as the loader does before Awake: metadata from [BepInPlugin], a log source named
        // after the plug-in and its settings file (read at once if it exists).
        protected BaseUnityPlugin()
        {
            // A class without [BepInPlugin] gets metadata built from its type name and version
            // 0.0.0 in this stub, whereas BepInEx refuses to create such a plug-in and throws.
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin))
                ?? new BepInPlugin(GetType().FullName, GetType().Name, "0.0.0");
            Info = new PluginInfo { Metadata = metadata };
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency, SoftDependency }

        /// <summary>
        /// Both arguments are dropped in this stub, and Flags has no default, whereas BepInEx keeps
        /// the GUID and the flags and defaults Flags to HardDependency.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags) { }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }

        /// <summary>
        /// Any section or key is accepted in this stub, whereas BepInEx throws for ones holding
        /// characters such as '=', brackets, quotes, tabs or line breaks.
        /// </summary>
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section ?? "").GetHashCode() * 397 ^ (Key ?? "").GetHashCode();
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            // A null description becomes empty text in this stub, whereas BepInEx throws
            // ArgumentNullException.
            Description = description ?? "";
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        public AcceptableValueRange(T minValue, T maxValue)
        {
            if (maxValue.CompareTo(minValue) < 0)
                throw new ArgumentException("maxValue is below minValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override string ToDescriptionString() =>
            "# Acceptable value range: From " + ConfigEntryBase.Serialize(MinValue) + " to " + ConfigEntryBase.Serialize(MaxValue);
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = configDescription ?? new ConfigDescription("");
        }

        public string GetSerializedValue() => Serialize(BoxedValue);

        // Throws when the text does not parse as the setting's type.
        public void SetSerializedValue(string value) => BoxedValue = Deserialize(value, SettingType);

        protected T ClampValue<T>(T value) =>
            Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;

        protected void OnSettingChanged()
        {
            ConfigFile.OnSettingChanged();
        }

        public static string Serialize(object value)
        {
            switch (value)
            {
                case null: return "";
                case bool b: return b ? "true" : "false";
                // Strings are written and read as they are in this stub, whereas BepInEx escapes
                // backslashes, quotes and line breaks in them.
                case string s: return s;
                case Enum e: return e.ToString();
                case IConvertible c: return c.ToString(CultureInfo.InvariantCulture);
                // Types with no BepInEx converter fall through to ToString here and to
                // Convert.ChangeType when read, whereas BepInEx's Bind throws for such a type.
                default: return value.ToString();
            }
        }

        public static object Deserialize(string text, Type type)
        {
            text = (text ?? "").Trim();
            if (type == typeof(string)) return text;
            if (type == typeof(bool)) return bool.Parse(text);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _typedValue;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            _typedValue = ClampValue(defaultValue);
        }

        // Clamped through the description's acceptable values; a change is saved (ConfigFile.SaveOnConfigSet).
        public T Value
        {
            get { return _typedValue; }
            set
            {
                value = ClampValue(value);
                if (EqualityComparer<T>.Default.Equals(_typedValue, value)) return;
                _typedValue = value;
                // Only the file is saved here, unlike BepInEx, which also raises SettingChanged on
                // the entry and on the file.
                OnSettingChanged();
            }
        }

        public override object BoxedValue
        {
            get { return Value; }
            set { Value = (T)value; }
        }
    }

    public class ConfigFile
    {
        public string ConfigFilePath { get; }
        // When true, every Bind and every changed value writes the file.
        public bool SaveOnConfigSet { get; set; } = true;

        private readonly BepInPlugin _owner;
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        // Values read from the file for settings not bound (yet); Bind takes them up.
        private readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();
        private bool _reloading;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = configPath;
            _owner = ownerMetadata;
            if (File.Exists(configPath))
                Reload();
            else if (saveOnInit)
                Save();
        }

        public ICollection<ConfigDefinition> Keys => _entries.Keys;

        public ConfigEntryBase this[ConfigDefinition key] => _entries[key];

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var definition = new ConfigDefinition(section, key);
            if (_entries.TryGetValue(definition, out var existing))
                return existing as ConfigEntry<T> ?? throw new ArgumentException("The setting " + definition + " is already bound with type " + existing.SettingType.Name);

            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            _entries[definition] = entry;
            if (_orphans.TryGetValue(definition, out var saved))
            {
                _orphans.Remove(definition);
                SetQuietly(entry, saved);
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        // Writes sections in [brackets] (sorted), each setting with its "# description" lines and "Key = value".
        public void Save()
        {
            var text = new StringBuilder();
            if (_owner != null)
            {
                text.AppendLine("## Settings file was created by plugin " + _owner.Name + " v" + _owner.Version);
                text.AppendLine("## Plugin GUID: " + _owner.GUID);
                text.AppendLine();
            }

            var sections = _entries.Keys.Concat(_orphans.Keys).Select(d => d.Section).Distinct().OrderBy(s => s, StringComparer.Ordinal);
            foreach (var section in sections)
            {
                text.AppendLine("[" + section + "]");
                text.AppendLine();
                foreach (var entry in _entries.Values.Where(e => e.Definition.Section == section))
                {
                    foreach (var line in entry.Description.Description.Split('\n'))
                        if (line.Trim().Length > 0) text.AppendLine("# " + line.TrimEnd('\r'));
                    text.AppendLine("# Setting type: " + entry.SettingType.Name);
                    text.AppendLine("# Default value: " + ConfigEntryBase.Serialize(entry.DefaultValue));
                    if (entry.Description.AcceptableValues != null)
                        text.AppendLine(entry.Description.AcceptableValues.ToDescriptionString());
                    text.AppendLine(entry.Definition.Key + " = " + entry.GetSerializedValue());
                    text.AppendLine();
                }
                foreach (var orphan in _orphans.Where(o => o.Key.Section == section))
                {
                    text.AppendLine(orphan.Key.Key + " = " + orphan.Value);
                    text.AppendLine();
                }
            }

            var folder = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        // Reads the file back: bound settings take its values (clamped), the rest are kept for a later Bind.
        public void Reload()
        {
            var section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                var cut = line.IndexOf('=');
                if (cut <= 0) continue;
                var definition = new ConfigDefinition(section, line.Substring(0, cut).Trim());
                var value = line.Substring(cut + 1).Trim();
                if (_entries.TryGetValue(definition, out var entry))
                    SetQuietly(entry, value);
                else
                    _orphans[definition] = value;
            }
        }

        internal void OnSettingChanged()
        {
            if (SaveOnConfigSet && !_reloading) Save();
        }

        private void SetQuietly(ConfigEntryBase entry, string value)
        {
            _reloading = true;
            try
            {
                entry.SetSerializedValue(value);
            }
            catch (Exception ex)
            {
                Debug.LogWarning("Config value of " + entry.Definition + " could not be read (" + ex.Message + "); the default is kept.");
            }
            finally
            {
                _reloading = false;
            }
        }
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// BepInEx's LogLevel is a flags enum with other numeric values that also has None, Fatal,
    /// Message and All; this stub has only these four levels.
    /// </summary>
    public enum LogLevel { Error, Warning, Info, Debug }

    public class ManualLogSource
    {
        // Raised for every message logged through any source (level, message text): for hosts and tests.
        public static event Action<LogLevel, string> Logged;

        public string SourceName { get; }

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        // Writes "[Level: Source] message" to the console.
        public void Log(LogLevel level, object data)
        {
            var message = data?.ToString() ?? "";
            // Messages go straight to the console in this stub, whereas BepInEx hands them to its
            // registered log listeners.
            Console.WriteLine("[" + level + ": " + SourceName + "] " + message);
            Logged?.Invoke(level, message);
        }

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}
