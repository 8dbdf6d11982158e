// Stand-in for the BepInEx mod loader (BepInEx, BepInEx.Configuration, BepInEx.Logging): the plugin
// base class with its config file and logger, the plugin attributes, the config folder, a config
// file that really writes and rereads a .cfg file, and a logger that prints to standard output.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    public static class Paths
    {
        public static string ConfigPath; // set by the host before it creates plugins
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public readonly string GUID, Name;
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { }
    }

    /// <summary>Base of every plugin: its config file is Paths.ConfigPath/GUID.cfg, its logger is named after it.</summary>
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Logging
{
    /// <summary>Prints each line to standard output as "[Info   :Name] text".</summary>
    public class ManualLogSource
    {
        private readonly string _name;

        public ManualLogSource(string sourceName) { _name = sourceName; }

        public void LogError(object data) { Log("Error", data); }
        public void LogWarning(object data) { Log("Warning", data); }
        public void LogInfo(object data) { Log("Info", data); }

        private void Log(string level, object data) { System.Console.WriteLine("[" + level.PadRight(7) + ":" + _name + "] " + data); }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDescription
    {
        internal readonly string Description;
        internal readonly AcceptableValueBase AcceptableValues;

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class AcceptableValueBase
    {
        internal abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T _min, _max;

        public AcceptableValueRange(T minValue, T maxValue) { _min = minValue; _max = maxValue; }

        internal override object Clamp(object value)
        {
            if (_min.CompareTo(value) > 0) return _min;
            if (_max.CompareTo(value) < 0) return _max;
            return value;
        }
    }

    /// <summary>Where a setting stands in its file: section and key.</summary>
    public class ConfigDefinition
    {
        public string Section { get; }
        public string Key { get; }

        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigDefinition Definition { get; protected set; }
        internal ConfigDescription Description;
        public abstract object BoxedValue { get; set; }
    }

    /// <summary>One setting. Setting Value clamps it, fires SettingChanged and saves the file.</summary>
    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile _file;
        private T _value;

        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile file, string section, string key, T value, ConfigDescription description)
        {
            _file = file;
            Definition = new ConfigDefinition(section, key);
            Description = description;
            _value = Clamp(value);
        }

        private T Clamp(T value)
        {
            return Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
        }

        public T Value
        {
            get { return _value; }
            set
            {
                value = Clamp(value);
                if (Equals(_value, value)) return;
                _value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                _file.Save();
            }
        }

        public override object BoxedValue
        {
            get { return Value; }
            set { Value = (T)value; }
        }
    }

    /// <summary>A .cfg file of settings. Every Bind writes the file; a value already in the file is
    /// read back when its setting is bound, so a changed value survives a restart.</summary>
    public class ConfigFile
    {
        private readonly string _path;
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private readonly Dictionary<(string, string), string> _read = new Dictionary<(string, string), string>();

        public ConfigFile(string path)
        {
            _path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && eq > 0) _read[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            T value = defaultValue;
            if (_read.TryGetValue((section, key), out string text))
            {
                try { value = (T)Parse(text, typeof(T)); }
                catch (Exception) { } // unreadable: the default
            }
            var entry = new ConfigEntry<T>(this, section, key, value, description);
            _entries.Add(entry);
            Save();
            return entry;
        }

        private static object Parse(string text, Type type)
        {
            return type.IsEnum ? Enum.Parse(type, text, true) : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        /// <summary>Host: a setting changed from its text, as an in-game configuration manager does
        /// (its SettingChanged fires); false when the file has no such setting.</summary>
        internal bool Set(string section, string key, string text)
        {
            ConfigEntryBase entry = _entries.FirstOrDefault(e => e.Definition.Section == section && e.Definition.Key == key);
            if (entry == null) return false;
            entry.BoxedValue = Parse(text, entry.BoxedValue.GetType());
            return true;
        }

        internal void Save()
        {
            var sb = new StringBuilder();
            foreach (var section in _entries.GroupBy(e => e.Definition.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.Append('[').Append(section.Key).Append("]\n");
                foreach (ConfigEntryBase e in section)
                {
                    sb.Append("\n## ").Append(e.Description.Description).Append('\n');
                    sb.Append(e.Definition.Key).Append(" = ").Append(Convert.ToString(e.BoxedValue, CultureInfo.InvariantCulture)).Append('\n');
                }
                sb.Append('\n');
            }
            File.WriteAllText(_path, sb.ToString());
        }
    }
}
