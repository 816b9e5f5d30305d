// Stand-in for the BepInEx mod loader's plugin API: BaseUnityPlugin, [BepInPlugin], Paths, a
// config file of [Section] / Key = value lines with Bind and SettingChanged, and a log source
// that prints each line with its level. Only what the mod and the stand-in server call.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        /// <summary>
        /// Version is kept as the string given, where BepInEx parses it into a System.Version.
        /// </summary>
        public string Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
    }

    public static class Paths
    {
        /// <summary>BepInEx's config folder; the host sets where it is.</summary>
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var metadata = (BepInPlugin)GetType().GetCustomAttributes(typeof(BepInPlugin), false).Single();
            Info = new PluginInfo { Metadata = metadata };
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), true);
        }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { Fatal, Error, Warning, Message, Info, Debug }

    public class ManualLogSource
    {
        public string SourceName { get; }
        /// <summary>Where the lines go; the console unless the host says otherwise.</summary>
        public static Action<string> Write = Console.WriteLine;
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public void Log(LogLevel level, object data) => Write($"[{level,-7}:{SourceName,10}] {data}");
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDescription
    {
        public string Description { get; }
        public ConfigDescription(string description) { Description = description; }
    }

    public abstract class ConfigEntryBase
    {
        public string Section { get; internal set; }
        public string Key { get; internal set; }
        public ConfigDescription Description { get; internal set; }
        public abstract object BoxedValue { get; set; }
        public abstract Type SettingType { get; }
        internal ConfigFile File;

        /// <summary>
        /// Convert writes a bool as True or False, where BepInEx writes it in lower case.
        /// </summary>
        public string GetSerializedValue() => Convert.ToString(BoxedValue, CultureInfo.InvariantCulture);

        public void SetSerializedValue(string value) =>
            BoxedValue = Convert.ChangeType(value.Trim(), SettingType, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;
        public override Type SettingType => typeof(T);

        /// <summary>Setting another value saves the file and tells the file's listeners.</summary>
        public T Value
        {
            get => value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(this.value, value)) return;
                this.value = value;
                File.Changed(this);
            }
        }

        internal void Load(T loaded) => value = loaded;

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public ConfigEntryBase ChangedSetting { get; }
        public SettingChangedEventArgs(ConfigEntryBase changed) { ChangedSetting = changed; }
    }

    /// <summary>A file of [Section] headers and Key = value lines, each entry's description above it as comments.</summary>
    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        private readonly Dictionary<(string, string), string> read = new Dictionary<(string, string), string>();
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; } = true;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigFile(string path, bool saveOnInit)
        {
            ConfigFilePath = path;
            Reload();
            if (saveOnInit) Save();
        }

        public ConfigEntryBase this[string section, string key] =>
            entries.FirstOrDefault(e => e.Section == section && e.Key == key)
            ?? throw new KeyNotFoundException($"No setting {section}.{key}");

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            if (entries.FirstOrDefault(e => e.Section == section && e.Key == key) is ConfigEntry<T> bound) return bound;
            var entry = new ConfigEntry<T> { Section = section, Key = key, Description = description, File = this };
            entry.Load(defaultValue);
            if (read.TryGetValue((section, key), out string text))
            {
                try { entry.Load((T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture)); }
                catch (FormatException) { }
            }
            entries.Add(entry);
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public void Reload()
        {
            read.Clear();
            if (!System.IO.File.Exists(ConfigFilePath)) return;
            string section = "";
            foreach (string raw in System.IO.File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith("#") || line.Length == 0) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int equals = line.IndexOf('=');
                if (equals > 0) read[(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
            }
            foreach (ConfigEntryBase entry in entries)
                if (read.TryGetValue((entry.Section, entry.Key), out string text)) entry.SetSerializedValue(text);
        }

        /// <summary>
        /// Writes only the entries bound so far, so lines read for keys never bound are lost on
        /// save, unlike BepInEx, which keeps such orphaned entries and writes them back.
        /// </summary>
        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            var lines = new List<string>();
            foreach (var section in entries.GroupBy(e => e.Section))
            {
                lines.Add($"[{section.Key}]");
                lines.Add("");
                foreach (ConfigEntryBase entry in section)
                {
                    foreach (string part in (entry.Description?.Description ?? "").Split('\n')) lines.Add("## " + part);
                    lines.Add($"# Setting type: {entry.SettingType.Name}");
                    lines.Add($"{entry.Key} = {entry.GetSerializedValue()}");
                    lines.Add("");
                }
            }
            System.IO.File.WriteAllLines(ConfigFilePath, lines);
        }

        internal void Changed(ConfigEntryBase entry)
        {
            if (SaveOnConfigSet) Save();
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
        }
    }
}
