// Stand-in for BepInEx, the plug-in loader: the plug-in attributes, the plug-in base class with its
// logger and settings file, and a settings file of "[section]" and "key = value" lines that is read
// when an entry is bound and written with every bound entry.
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
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            // Version is ignored in this stub, whereas BepInEx keeps it as the plug-in's version.
            this.Name = Name;
        }

        public string GUID { get; }

        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2
        }

        /// <summary>
        /// Both constructors drop their arguments in this stub, so no dependency is recorded or
        /// checked, unlike BepInEx, whose loader uses them.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
        }

        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion)
        {
        }
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }

        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<string, string> _fileValues = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly Dictionary<string, ConfigEntryBase> _entries = new Dictionary<string, ConfigEntryBase>(StringComparer.Ordinal);

        internal ConfigFile(string path)
        {
            _path = path;
            if (!File.Exists(path)) return;

            string section = string.Empty;
            foreach (string rawLine in File.ReadAllLines(path))
            {
                string line = rawLine.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                }
                else if (!line.StartsWith("#") && equals > 0)
                {
                    _fileValues[section + "\n" + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
                }
            }
        }

        /// <summary>
        /// The file's value when it has one that reads as T, else the default. Binding a bound key
        /// again returns the same entry.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            string id = section + "\n" + key;
            ConfigEntryBase bound;
            if (_entries.TryGetValue(id, out bound)) return (ConfigEntry<T>)bound;

            ConfigEntry<T> entry = new ConfigEntry<T>(section, key, defaultValue, description);
            string text;
            if (_fileValues.TryGetValue(id, out text))
            {
                try
                {
                    // Only a FormatException is swallowed here; any other conversion failure, such
                    // as an overflowing number, escapes Bind. BepInEx instead logs a warning and
                    // keeps the default.
                    entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                }
                catch (FormatException)
                {
                }
            }

            _entries.Add(id, entry);
            Save();
            return entry;
        }

        private void Save()
        {
            StringBuilder text = new StringBuilder();
            List<string> sections = new List<string>();
            foreach (ConfigEntryBase entry in _entries.Values)
            {
                if (!sections.Contains(entry.Section)) sections.Add(entry.Section);
            }

            foreach (string section in sections)
            {
                text.Append('[').Append(section).AppendLine("]").AppendLine();
                foreach (ConfigEntryBase entry in _entries.Values)
                {
                    if (entry.Section != section) continue;
                    text.Append("## ").AppendLine(entry.Description);
                    text.Append("# Default value: ").AppendLine(Format(entry.DefaultValue));
                    text.Append(entry.Key).Append(" = ").AppendLine(Format(entry.BoxedValue)).AppendLine();
                }
            }

            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllText(_path, text.ToString());
        }

        private static string Format(object value)
        {
            return value is bool flag ? (flag ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }

    public abstract class ConfigEntryBase
    {
        internal readonly string Section;
        internal readonly string Key;
        internal readonly string Description;

        internal ConfigEntryBase(string section, string key, string description)
        {
            Section = section;
            Key = key;
            Description = description;
        }

        internal abstract object BoxedValue { get; }

        internal abstract object DefaultValue { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly T _defaultValue;
        private T _value;

        internal ConfigEntry(string section, string key, T defaultValue, string description) : base(section, key, description)
        {
            _defaultValue = defaultValue;
            _value = defaultValue;
        }

        public event EventHandler SettingChanged;

        /// <summary>
        /// Setting a different value raises SettingChanged.
        /// </summary>
        public T Value
        {
            get => _value;
            set
            {
                if (Equals(_value, value)) return;
                _value = value;
                // This stub does not write the file when a value changes; a change reaches disk
                // only on the next Bind, whereas BepInEx saves on set by default.
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        internal override object BoxedValue => _value;

        internal override object DefaultValue => _defaultValue;
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string _sourceName;

        public ManualLogSource(string sourceName)
        {
            _sourceName = sourceName;
        }

        public void LogInfo(object data)
        {
            Write("Info", data);
        }

        public void LogWarning(object data)
        {
            Write("Warning", data);
        }

        public void LogError(object data)
        {
            Write("Error", data);
        }

        private void Write(string level, object data)
        {
            // Writes straight to the console, while BepInEx hands log events to its log listeners.
            Console.WriteLine("[" + level.PadRight(7) + ":" + _sourceName + "] " + data);
        }
    }
}
