// Stand-in for BepInEx, the plug-in loader the game runs under: the plug-in base class and attributes,
// its config file, its log and the list of loaded plug-ins. Written from how src/ calls it; not BepInEx's code.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        /// <summary>
        /// Version stays the string given; BepInEx's attribute keeps it as a parsed System.Version.
        /// </summary>
        public string Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInProcess : Attribute
    {
        public string ProcessName { get; }
        public BepInProcess(string processName) { ProcessName = processName; }
    }

    /// <summary>Where the loader keeps things; the host sets them from the game folder.</summary>
    public static class Paths
    {
        /// <summary>
        /// Public setters with relative defaults let the host point these at any folder; in BepInEx
        /// the loader fills them in and they have no public setter.
        /// </summary>
        public static string ConfigPath { get; set; } = Path.Combine("BepInEx", "config");
        public static string PluginPath { get; set; } = Path.Combine("BepInEx", "plugins");
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public BaseUnityPlugin Instance { get; set; }
        public string Location { get; set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            // A class without BepInPlugin still gets a log source and a config file named after
            // its type here; BepInEx's constructor throws instead.
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(meta != null ? meta.Name : GetType().Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, (meta != null ? meta.GUID : GetType().Name) + ".cfg"), meta);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        private void Write(string level, object data)
        {
            // Writes straight to standard output; BepInEx's log source instead raises an event
            // that its registered listeners, such as its console and disk logs, write out.
            lock (typeof(ManualLogSource)) System.Console.WriteLine("[" + level.PadRight(7) + ":" + SourceName + "] " + data);
        }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// One plug-in's settings, kept in a .cfg file: [Section] headers, each setting with its
    /// description above it and "key = value". Read back on Bind, written again whenever a value is set.
    /// </summary>
    public class ConfigFile
    {
        private readonly string _path;
        private readonly BepInPlugin _owner;
        private readonly Dictionary<string, string> _read = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public ConfigFile(string path, BepInPlugin owner)
        {
            _path = path;
            _owner = owner;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) _read[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            foreach (var e in _entries)
                if (e.Section == section && e.Key == key) return (ConfigEntry<T>)e;

            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description ?? new ConfigDescription(""));
            _entries.Add(entry);
            if (_read.TryGetValue(section + "\n" + key, out var text))
            {
                try { entry.Load(text); }
                catch (Exception) { entry.Load(ConfigEntryBase.Text(defaultValue)); }
            }
            else Save();
            return entry;
        }

        public void Save()
        {
            var sb = new StringBuilder();
            if (_owner != null) sb.Append("## Settings of ").Append(_owner.Name).Append(' ').Append(_owner.Version).Append(" (").Append(_owner.GUID).Append(")\n");
            var sections = new List<string>();
            foreach (var e in _entries) if (!sections.Contains(e.Section)) sections.Add(e.Section);
            foreach (var s in sections)
            {
                sb.Append("\n[").Append(s).Append("]\n");
                foreach (var e in _entries)
                {
                    if (e.Section != s) continue;
                    sb.Append("\n## ").Append(e.Description.Description.Replace("\n", "\n## ")).Append('\n');
                    sb.Append("# Type: ").Append(e.Type.Name).Append(". Default: ").Append(e.DefaultText).Append('\n');
                    if (e.Description.AcceptableValues != null) sb.Append("# ").Append(e.Description.AcceptableValues.Describe()).Append('\n');
                    sb.Append(e.Key).Append(" = ").Append(e.ValueText).Append('\n');
                }
            }
            string dir = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(_path, sb.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        public string Section { get; protected set; }
        public string Key { get; protected set; }
        public ConfigDescription Description { get; protected set; }
        internal abstract Type Type { get; }
        internal abstract string ValueText { get; }
        internal abstract string DefaultText { get; }
        internal abstract void Load(string text);

        internal static string Text(object value)
        {
            switch (value)
            {
                case bool b: return b ? "true" : "false";
                case float f: return f.ToString(CultureInfo.InvariantCulture);
                case KeyboardShortcut k: return k.MainKey.ToString();
                default: return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }

        internal static object Parse(string text, Type type)
        {
            if (type == typeof(string)) return text;
            if (type == typeof(bool)) return bool.Parse(text);
            if (type == typeof(int)) return int.Parse(text, CultureInfo.InvariantCulture);
            if (type == typeof(float)) return float.Parse(text, CultureInfo.InvariantCulture);
            if (type == typeof(KeyboardShortcut)) return new KeyboardShortcut((KeyCode)Enum.Parse(typeof(KeyCode), text, true));
            if (type.IsEnum) return Enum.Parse(type, text, true);
            throw new NotSupportedException("Setting type " + type.Name);
        }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile _file;
        private readonly T _default;
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
        {
            _file = file;
            Section = section;
            Key = key;
            Description = description;
            _default = defaultValue;
            _value = Clamp(defaultValue);
        }

        public T Value
        {
            get => _value;
            set
            {
                value = Clamp(value);
                if (Equals(value, _value)) return;
                _value = value;
                _file.Save();
            }
        }

        private T Clamp(T v) => Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(v) : v;

        internal override Type Type => typeof(T);
        internal override string ValueText => Text(_value);
        internal override string DefaultText => Text(_default);
        internal override void Load(string text) => _value = Clamp((T)Parse(text, typeof(T)));
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class AcceptableValueBase
    {
        internal abstract object Clamp(object value);
        internal abstract string Describe();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        /// <summary>
        /// Any pair is taken here; BepInEx's range throws unless the minimum is below the maximum.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }

        internal override object Clamp(object value)
        {
            var v = (T)value;
            if (v.CompareTo(MinValue) < 0) return MinValue;
            if (v.CompareTo(MaxValue) > 0) return MaxValue;
            return v;
        }

        internal override string Describe() => "Acceptable range: " + ConfigEntryBase.Text(MinValue) + " to " + ConfigEntryBase.Text(MaxValue);
    }

    public struct KeyboardShortcut
    {
        /// <summary>
        /// A single key with no modifiers, so IsDown and IsPressed test only it; BepInEx's shortcut
        /// can also carry modifier keys that must be held.
        /// </summary>
        public KeyCode MainKey { get; }
        public KeyboardShortcut(KeyCode mainKey) { MainKey = mainKey; }

        /// <summary>True on the frame the key goes down.</summary>
        public bool IsDown() => Input.GetKeyDown(MainKey);
        /// <summary>True while the key is held.</summary>
        public bool IsPressed() => Input.GetKey(MainKey);
        public override string ToString() => MainKey.ToString();
    }
}
