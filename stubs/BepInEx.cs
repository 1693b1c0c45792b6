// Stand-in for BepInEx (the mod loader cannot be had here): the plug-in attributes, the base
// plug-in with its config file and logger, config entries kept in a real .cfg file under
// Paths.ConfigPath, and a logger that writes its lines to the console.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; } public string Name { get; } public string Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public string DependencyGUID { get; } public string MinimumVersion { get; }
        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion) { this.DependencyGUID = DependencyGUID; MinimumVersion = MinimumDependencyVersion; }
    }

    public sealed class PluginInfo { public BepInPlugin Metadata { get; internal set; } }

    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine("BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Metadata = meta };
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true);
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        readonly string source;
        public ManualLogSource(string sourceName) { source = sourceName; }
        void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{source,10}] {data}");
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; } public T MaxValue { get; }
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public override object Clamp(object value) => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }

    public sealed class ConfigDescription
    {
        public string Description { get; } public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description; AcceptableValues = acceptableValues; }
    }

    public struct KeyboardShortcut
    {
        public KeyCode MainKey { get; }
        public KeyboardShortcut(KeyCode mainKey) { MainKey = mainKey; }
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey);
        public override string ToString() => MainKey == KeyCode.None ? "" : MainKey.ToString();
        /// <summary>
        /// Only a single key is read, so a stored shortcut with modifiers fails to parse; BepInEx's
        /// KeyboardShortcut also accepts modifier keys joined with "+".
        /// </summary>
        internal static KeyboardShortcut Parse(string text) => new KeyboardShortcut(string.IsNullOrWhiteSpace(text) ? KeyCode.None : (KeyCode)Enum.Parse(typeof(KeyCode), text.Trim()));
    }

    public abstract class ConfigEntryBase
    {
        public string Section { get; internal set; } public string Key { get; internal set; }
        public ConfigDescription Description { get; internal set; }
        public object DefaultValue { get; internal set; }
        public abstract object BoxedValue { get; set; }
        internal string Text => BoxedValue is bool b ? (b ? "true" : "false") : BoxedValue is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : BoxedValue.ToString();
        internal void Parse(string text)
        {
            var type = DefaultValue.GetType();
            BoxedValue = type == typeof(KeyboardShortcut) ? KeyboardShortcut.Parse(text) : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        internal ConfigFile File;
        public T Value
        {
            get => value;
            set { this.value = Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value); File?.Save(); }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public sealed class ConfigFile
    {
        readonly string path;
        readonly Dictionary<string, string> stored = new Dictionary<string, string>();
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        /// <summary>
        /// The saveOnInit argument is ignored here: BepInEx writes a missing file at once when it
        /// is true, while this stub writes nothing until the first Bind or Save.
        /// </summary>
        public ConfigFile(string configPath, bool saveOnInit)
        {
            path = configPath;
            if (!System.IO.File.Exists(path)) return;
            string section = "";
            foreach (var raw in System.IO.File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains("="))
                    stored[section + "\n" + line.Substring(0, line.IndexOf('=')).Trim()] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
        }
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => Bind(section, key, defaultValue, new ConfigDescription(description));
        /// <summary>
        /// Binding a section and key that are already bound makes a second entry here, which Save
        /// then writes twice; BepInEx instead returns the entry it already holds for that key.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var entry = new ConfigEntry<T> { Section = section, Key = key, Description = configDescription, DefaultValue = defaultValue };
            entry.Value = defaultValue;
            if (stored.TryGetValue(section + "\n" + key, out var text))
                try { entry.Parse(text); } catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException) { }
            entries.Add(entry); entry.File = this;
            Save();
            return entry;
        }
        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            var lines = new List<string>();
            foreach (var group in entries.GroupBy(e => e.Section))
            {
                lines.Add("[" + group.Key + "]"); lines.Add("");
                foreach (var e in group) { lines.Add("## " + e.Description.Description); lines.Add(e.Key + " = " + e.Text); lines.Add(""); }
            }
            System.IO.File.WriteAllLines(path, lines);
        }
    }
}
