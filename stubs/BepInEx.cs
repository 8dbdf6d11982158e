// Stand-in for the BepInEx mod loader (BepInEx, BepInEx.Configuration, BepInEx.Logging): the plugin
// base class with its config file and logger, the plugin attributes, the config folder, a config
// file that really writes and rereads a .cfg file, and a logger that prints to standard output.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace BepInEx
{
    /// <summary>Folders of the loader. The host sets ConfigPath before it creates plugins.</summary>
    public static class Paths
    {
        public static string ConfigPath { get; set; } =
            System.IO.Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; protected set; }
        public string Name { get; protected set; }
        public Version Version { get; protected set; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            Version v;
            this.Version = System.Version.TryParse(Version, out v) ? v : new Version(0, 0);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2,
        }

        public string DependencyGUID { get; protected set; }
        public DependencyFlags Flags { get; protected set; }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }
    }

    /// <summary>
    /// Base of every plugin: a MonoBehaviour that gets its own config file
    /// (Paths.ConfigPath/&lt;GUID&gt;.cfg) and a logger named after the plugin when it is created.
    /// </summary>
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        public Configuration.ConfigFile Config { get; }
        protected Logging.ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var attrs = GetType().GetCustomAttributes(typeof(BepInPlugin), true);
            BepInPlugin meta = attrs.Length > 0 ? (BepInPlugin)attrs[0] : null;
            string guid = meta != null ? meta.GUID : GetType().FullName;
            string name = meta != null ? meta.Name : GetType().Name;
            Logger = new Logging.ManualLogSource(name);
            Config = new Configuration.ConfigFile(System.IO.Path.Combine(Paths.ConfigPath, guid + ".cfg"), false, meta);
        }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel
    {
        None = 0,
        Fatal = 1,
        Error = 2,
        Warning = 4,
        Message = 8,
        Info = 16,
        Debug = 32,
    }

    /// <summary>A named log source; each line goes to standard output as "[Info   :Name] text".</summary>
    public class ManualLogSource
    {
        private static readonly object Gate = new object();

        public string SourceName { get; }

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public void Log(LogLevel level, object data)
        {
            string line = "[" + level.ToString().PadRight(7) + ":" + SourceName + "] " + (data != null ? data.ToString() : "");
            lock (Gate) System.Console.WriteLine(line);
        }

        public void LogFatal(object data) { Log(LogLevel.Fatal, data); }
        public void LogError(object data) { Log(LogLevel.Error, data); }
        public void LogWarning(object data) { Log(LogLevel.Warning, data); }
        public void LogMessage(object data) { Log(LogLevel.Message, data); }
        public void LogInfo(object data) { Log(LogLevel.Info, data); }
        public void LogDebug(object data) { Log(LogLevel.Debug, data); }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>Section and key of one setting.</summary>
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }

        public ConfigDefinition(string section, string key)
        {
            if (string.IsNullOrWhiteSpace(section)) throw new ArgumentException("Section is empty", nameof(section));
            if (string.IsNullOrWhiteSpace(key)) throw new ArgumentException("Key is empty", nameof(key));
            Section = section.Trim();
            Key = key.Trim();
        }

        public bool Equals(ConfigDefinition other)
        {
            return other != null && Section == other.Section && Key == other.Key;
        }

        public override bool Equals(object obj) { return Equals(obj as ConfigDefinition); }
        public override int GetHashCode() { return (Section.GetHashCode() * 397) ^ Key.GetHashCode(); }
        public override string ToString() { return Section + "." + Key; }
    }

    /// <summary>Text shown above a setting and, optionally, the values it accepts.</summary>
    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }

        public static ConfigDescription Empty { get; } = new ConfigDescription("");
    }

    /// <summary>Limits the values of a setting.</summary>
    public abstract class AcceptableValueBase
    {
        public Type ValueType { get; }

        protected AcceptableValueBase(Type valueType) { ValueType = valueType; }

        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        public abstract string ToDescriptionString();
    }

    /// <summary>A range from MinValue to MaxValue; values outside it are clamped.</summary>
    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public virtual T MinValue { get; }
        public virtual T MaxValue { get; }

        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("maxValue is below minValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override bool IsValid(object value)
        {
            return MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;
        }

        public override string ToDescriptionString()
        {
            return "# Acceptable value range: From " + ConfigFile.Serialize(MinValue, typeof(T)) + " to " + ConfigFile.Serialize(MaxValue, typeof(T));
        }
    }

    /// <summary>One bound setting, untyped.</summary>
    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            Description = description ?? ConfigDescription.Empty;
            DefaultValue = ClampValue(defaultValue);
        }

        public string GetSerializedValue() { return ConfigFile.Serialize(BoxedValue, SettingType); }

        /// <summary>Sets the value from its text form; text that does not parse leaves the value as it is.</summary>
        public void SetSerializedValue(string value)
        {
            object parsed;
            if (ConfigFile.TryDeserialize(value, SettingType, out parsed)) BoxedValue = parsed;
            else ConfigFile.Log.LogWarning("Config value of setting \"" + Definition + "\" could not be parsed and will be ignored: " + value);
        }

        protected object ClampValue(object value)
        {
            if (Description.AcceptableValues != null) return Description.AcceptableValues.Clamp(value);
            return value;
        }

        /// <summary>Fires the change events and saves the file when the file saves on every set.</summary>
        protected void OnSettingChanged(object sender)
        {
            ConfigFile.OnSettingChanged(sender, this);
        }

        /// <summary>The setting as it stands in the file: description, type, default, range, value.</summary>
        public void WriteDescription(StringBuilder sb)
        {
            if (!string.IsNullOrEmpty(Description.Description))
            {
                foreach (string line in Description.Description.Replace("\r", "").Split('\n'))
                    sb.Append("## ").Append(line).Append('\n');
            }
            sb.Append("# Setting type: ").Append(SettingType.Name).Append('\n');
            sb.Append("# Default value: ").Append(ConfigFile.Serialize(DefaultValue, SettingType)).Append('\n');
            if (Description.AcceptableValues != null)
                sb.Append(Description.AcceptableValues.ToDescriptionString()).Append('\n');
            else if (SettingType.IsEnum)
                sb.Append("# Acceptable values: ").Append(string.Join(", ", Enum.GetNames(SettingType))).Append('\n');
        }
    }

    /// <summary>One bound setting. Setting Value clamps it, fires SettingChanged and saves the file.</summary>
    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _typedValue;

        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            _typedValue = (T)DefaultValue;
        }

        public T Value
        {
            get { return _typedValue; }
            set
            {
                T v = (T)ClampValue(value);
                if (Equals(_typedValue, v)) return;
                _typedValue = v;
                if (SettingChanged != null) SettingChanged(this, EventArgs.Empty);
                OnSettingChanged(this);
            }
        }

        public override object BoxedValue
        {
            get { return Value; }
            set { Value = (T)value; }
        }
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public ConfigEntryBase ChangedSetting { get; }
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }
    }

    /// <summary>
    /// A .cfg file of settings. Every Bind writes the file; a value already in the file is read
    /// back when its setting is bound, so a changed value survives a restart.
    /// </summary>
    public class ConfigFile
    {
        internal static readonly Logging.ManualLogSource Log = new Logging.ManualLogSource("BepInEx");

        private readonly object _lock = new object();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        // Values read from the file whose setting has not been bound (yet).
        private readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();
        private readonly BepInPlugin _owner;

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public event EventHandler<SettingChangedEventArgs> SettingChanged;
        public event EventHandler ConfigReloaded;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = System.IO.Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            return Bind(new ConfigDefinition(section, key), defaultValue, configDescription);
        }

        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!IsSupported(typeof(T))) throw new ArgumentException("Type " + typeof(T) + " is not supported by the config system");
            lock (_lock)
            {
                foreach (ConfigEntryBase e in _entries)
                {
                    if (!e.Definition.Equals(configDefinition)) continue;
                    var typed = e as ConfigEntry<T>;
                    if (typed == null) throw new ArgumentException("The setting " + configDefinition + " is already bound with another type");
                    return typed;
                }
                var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
                _entries.Add(entry);
                string stored;
                if (_orphans.TryGetValue(configDefinition, out stored))
                {
                    _orphans.Remove(configDefinition);
                    bool save = SaveOnConfigSet;
                    SaveOnConfigSet = false;
                    try { entry.SetSerializedValue(stored); }
                    finally { SaveOnConfigSet = save; }
                }
                if (SaveOnConfigSet) Save();
                return entry;
            }
        }

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
        {
            var def = new ConfigDefinition(section, key);
            lock (_lock)
            {
                foreach (ConfigEntryBase e in _entries)
                {
                    if (e.Definition.Equals(def) && e is ConfigEntry<T>) { entry = (ConfigEntry<T>)e; return true; }
                }
            }
            entry = null;
            return false;
        }

        public int Count { get { lock (_lock) return _entries.Count; } }

        /// <summary>Rereads the file: bound settings take the values written there.</summary>
        public void Reload()
        {
            lock (_lock)
            {
                _orphans.Clear();
                string section = "";
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                    int eq = line.IndexOf('=');
                    if (eq <= 0 || section.Length == 0) continue;
                    string key = line.Substring(0, eq).Trim();
                    string value = line.Substring(eq + 1).Trim();
                    if (key.Length == 0) continue;
                    _orphans[new ConfigDefinition(section, key)] = value;
                }
                bool save = SaveOnConfigSet;
                SaveOnConfigSet = false;
                try
                {
                    foreach (ConfigEntryBase e in _entries)
                    {
                        string stored;
                        if (!_orphans.TryGetValue(e.Definition, out stored)) continue;
                        _orphans.Remove(e.Definition);
                        e.SetSerializedValue(stored);
                    }
                }
                finally { SaveOnConfigSet = save; }
            }
            if (ConfigReloaded != null) ConfigReloaded(this, EventArgs.Empty);
        }

        /// <summary>Writes every setting (and values read from the file that nothing bound) to the file.</summary>
        public void Save()
        {
            lock (_lock)
            {
                var sb = new StringBuilder();
                if (_owner != null)
                {
                    sb.Append("## Settings file was created by plugin ").Append(_owner.Name).Append(" v").Append(_owner.Version).Append('\n');
                    sb.Append("## Plugin GUID: ").Append(_owner.GUID).Append('\n').Append('\n');
                }
                var sections = new SortedDictionary<string, List<KeyValuePair<ConfigDefinition, ConfigEntryBase>>>(StringComparer.Ordinal);
                foreach (ConfigEntryBase e in _entries) Add(sections, e.Definition, e);
                foreach (var kv in _orphans) Add(sections, kv.Key, null);
                foreach (var sec in sections)
                {
                    sb.Append('[').Append(sec.Key).Append(']').Append('\n');
                    foreach (var item in sec.Value)
                    {
                        sb.Append('\n');
                        if (item.Value != null)
                        {
                            item.Value.WriteDescription(sb);
                            sb.Append(item.Key.Key).Append(" = ").Append(item.Value.GetSerializedValue()).Append('\n');
                        }
                        else sb.Append(item.Key.Key).Append(" = ").Append(_orphans[item.Key]).Append('\n');
                    }
                    sb.Append('\n');
                }
                string dir = System.IO.Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                File.WriteAllText(ConfigFilePath, sb.ToString(), new UTF8Encoding(false));
            }
        }

        private static void Add(SortedDictionary<string, List<KeyValuePair<ConfigDefinition, ConfigEntryBase>>> sections, ConfigDefinition def, ConfigEntryBase e)
        {
            List<KeyValuePair<ConfigDefinition, ConfigEntryBase>> list;
            if (!sections.TryGetValue(def.Section, out list)) { list = new List<KeyValuePair<ConfigDefinition, ConfigEntryBase>>(); sections[def.Section] = list; }
            list.Add(new KeyValuePair<ConfigDefinition, ConfigEntryBase>(def, e));
        }

        internal void OnSettingChanged(object sender, ConfigEntryBase changed)
        {
            if (SettingChanged != null) SettingChanged(sender, new SettingChangedEventArgs(changed));
            if (SaveOnConfigSet) Save();
        }

        // ---------------------------------------------------------------- value text

        private static bool IsSupported(Type t)
        {
            return t == typeof(string) || t == typeof(bool) || t.IsEnum || t == typeof(int) || t == typeof(long)
                || t == typeof(short) || t == typeof(byte) || t == typeof(uint) || t == typeof(ulong)
                || t == typeof(float) || t == typeof(double) || t == typeof(decimal);
        }

        /// <summary>Text form of a value: numbers in the invariant culture, enums by name, booleans lower case.</summary>
        internal static string Serialize(object value, Type t)
        {
            if (value == null) return "";
            if (t == typeof(string)) return Escape((string)value);
            if (t == typeof(bool)) return (bool)value ? "true" : "false";
            if (t.IsEnum) return value.ToString();
            if (t == typeof(float)) return ((float)value).ToString("R", CultureInfo.InvariantCulture);
            if (t == typeof(double)) return ((double)value).ToString("R", CultureInfo.InvariantCulture);
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        internal static bool TryDeserialize(string text, Type t, out object value)
        {
            value = null;
            text = text ?? "";
            try
            {
                if (t == typeof(string)) { value = Unescape(text); return true; }
                if (t == typeof(bool))
                {
                    bool b;
                    if (!bool.TryParse(text.Trim(), out b)) return false;
                    value = b; return true;
                }
                if (t.IsEnum)
                {
                    object e;
                    if (!Enum.TryParse(t, text.Trim(), true, out e)) return false;
                    value = e; return true;
                }
                value = Convert.ChangeType(text.Trim(), t, CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception) { return false; }
        }

        private static string Escape(string s)
        {
            return s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");
        }

        private static string Unescape(string s)
        {
            if (s.IndexOf('\\') < 0) return s;
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c != '\\' || i + 1 >= s.Length) { sb.Append(c); continue; }
                char n = s[++i];
                switch (n)
                {
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    default: sb.Append(n); break;
                }
            }
            return sb.ToString();
        }
    }
}
