// Stands in for BepInEx 5 (BepInEx, BepInEx.Configuration, BepInEx.Logging): the plugin attributes, BaseUnityPlugin
// with its Logger and Config, Paths as the host sets them, a config file in BepInEx's text format that is read when
// made and written on each change, and a log source that writes BepInEx's console lines.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
            Version = version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInProcess : Attribute
    {
        public BepInProcess(string processName)
        {
            ProcessName = processName;
        }

        public string ProcessName { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2
        }

        public BepInDependency(string dependencyGUID, DependencyFlags flags = DependencyFlags.HardDependency)
        {
            DependencyGUID = dependencyGUID;
            Flags = flags;
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    /// <summary>BepInEx's folders; the host sets them before it loads a plugin.</summary>
    public static class Paths
    {
        public static string ConfigPath { get; set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        // As in BepInEx, both come from the class's own BepInPlugin when the component is made.
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), false);
        }

        protected ManualLogSource Logger { get; }
        protected ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _name;

        public ManualLogSource(string sourceName)
        {
            _name = sourceName;
        }

        public void LogInfo(object data) { Write("Info", data); }
        public void LogWarning(object data) { Write("Warning", data); }
        public void LogError(object data) { Write("Error", data); }

        // BepInEx's console line: the level padded to seven, the source, the words.
        private void Write(string level, object data)
        {
            System.Console.WriteLine("[" + level.PadRight(7) + ":" + _name + "] " + data);
        }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// A .cfg file: `[Section]`, then per setting `## description`, `# Setting type`, `# Default value` and
    /// `Key = Value`. Values in the file when it is made win over the defaults; the whole file is written again when
    /// a setting is first bound and when a value changes.
    /// </summary>
    public class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<string, string> _found = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            _path = configPath;
            if (File.Exists(configPath))
            {
                string section = "";
                foreach (string raw in File.ReadAllLines(configPath, Encoding.UTF8))
                {
                    string line = raw.Trim();
                    int eq = line.IndexOf('=');
                    if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                    else if (!line.StartsWith("#") && eq > 0) _found[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
            if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            foreach (ConfigEntryBase bound in _entries)
                if (bound.Section == section && bound.Key == key) return (ConfigEntry<T>)bound;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            if (_found.TryGetValue(section + "\n" + key, out string text))
            {
                // A value that does not read as the setting's type leaves the default, as BepInEx does.
                try { entry.BoxedValue = typeof(T).IsEnum ? Enum.Parse(typeof(T), text, true) : Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException) { }
            }
            _entries.Add(entry);
            Save();
            return entry;
        }

        public void Save()
        {
            var text = new StringBuilder();
            var sections = new SortedSet<string>(StringComparer.Ordinal);
            foreach (ConfigEntryBase entry in _entries) sections.Add(entry.Section);
            foreach (string section in sections)
            {
                text.Append('[').Append(section).Append("]\n\n");
                foreach (ConfigEntryBase entry in _entries)
                {
                    if (entry.Section != section) continue;
                    text.Append("## ").Append(entry.Description).Append('\n')
                        .Append("# Setting type: ").Append(entry.Default.GetType().Name).Append('\n')
                        .Append("# Default value: ").Append(Said(entry.Default)).Append('\n')
                        .Append(entry.Key).Append(" = ").Append(Said(entry.BoxedValue)).Append("\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllText(_path, text.ToString(), new UTF8Encoding(false));
        }

        private static string Said(object value)
        {
            return value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }

    public abstract class ConfigEntryBase
    {
        internal string Section, Key, Description;
        internal object Default;
        internal object BoxedValue;
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile _file;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
        {
            _file = file;
            Section = section;
            Key = key;
            Description = description;
            Default = BoxedValue = defaultValue;
        }

        /// <summary>Setting a different value writes the file at once.</summary>
        public T Value
        {
            get { return (T)BoxedValue; }
            set
            {
                if (Equals(BoxedValue, value)) return;
                BoxedValue = value;
                _file.Save();
            }
        }
    }
}
