// Stand-in for the BepInEx mod loader: the plugin attributes, BaseUnityPlugin, Paths, the
// chainloader's plugin list, the .cfg config files and the log sources, with only the members this
// project's plug-in calls plus Chainloader.LoadPlugin for a host program.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.Parse(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    // The folders the loader uses; a host sets them to folders of its choice.
    public static class Paths
    {
        /// <summary>
        /// Unlike BepInEx, whose Paths have private setters that the loader fills with folders
        /// under the game's root, these start as relative folders and any code may reassign them; a
        /// plugin constructed after a change reads the new ConfigPath.
        /// </summary>
        public static string ConfigPath { get; set; } = Path.Combine("BepInEx", "config");
        public static string PluginPath { get; set; } = Path.Combine("BepInEx", "plugins");
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException($"{GetType().FullName} has no BepInPlugin attribute");
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false);
            Logger = new ManualLogSource(metadata.Name);
        }

        protected ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();

        // Registers a plugin type as the loader does: its info goes into PluginInfos, then the
        // component is added to the manager object (which runs Awake), then Instance is set.
        // A version given here replaces the one in the type's BepInPlugin attribute.
        public static PluginInfo LoadPlugin(Type type, UnityEngine.GameObject manager, Version version = null)
        {
            var metadata = type.GetCustomAttribute<BepInPlugin>()
                ?? throw new ArgumentException($"{type.FullName} has no BepInPlugin attribute", nameof(type));
            if (version != null)
                metadata = new BepInPlugin(metadata.GUID, metadata.Name, version.ToString());
            var info = new PluginInfo { Metadata = metadata };
            PluginInfos[metadata.GUID] = info;
            info.Instance = (BaseUnityPlugin)manager.AddComponent(type);
            return info;
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue)
        {
            if (minValue.CompareTo(maxValue) > 0) throw new ArgumentException("minValue is above maxValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        internal T MinValue { get; }
        internal T MaxValue { get; }

        public override object Clamp(object value)
        {
            var v = (T)value;
            if (v.CompareTo(MinValue) < 0) return MinValue;
            if (v.CompareTo(MaxValue) > 0) return MaxValue;
            return v;
        }

        public override string ToDescriptionString() =>
            FormattableString.Invariant($"# Acceptable value range: From {MinValue} to {MaxValue}");
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigEntryBase(ConfigFile file, string section, string key, Type type, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            SettingType = type;
            DefaultValue = defaultValue;
            Description = description;
        }

        public abstract object BoxedValue { get; set; }

        internal ConfigFile ConfigFile { get; }
        internal Type SettingType { get; }
        internal object DefaultValue { get; }
        internal string Section { get; }
        internal string Key { get; }
        internal ConfigDescription Description { get; }

        internal string Serialize() => Serialize(BoxedValue);

        /// <summary>
        /// Strings are written as they stand, so a value holding a line break splits across lines
        /// and reads back cut short, whereas BepInEx's converter escapes line breaks and
        /// backslashes on save and unescapes them on load.
        /// </summary>
        internal static string Serialize(object value) => value switch
        {
            null => "",
            bool b => b ? "true" : "false",
            Enum e => e.ToString(),
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString(),
        };

        // Null when the text does not parse as the setting's type.
        internal object Parse(string text)
        {
            try
            {
                if (SettingType.IsEnum)
                    return Enum.TryParse(SettingType, text, true, out object e) ? e : null;
                if (SettingType == typeof(bool))
                    return bool.TryParse(text, out bool b) ? b : null;
                return Convert.ChangeType(text, SettingType, CultureInfo.InvariantCulture);
            }
            catch (Exception e) when (e is FormatException or OverflowException or InvalidCastException)
            {
                return null;
            }
        }

        // Sets the value read from the file without firing SettingChanged or saving.
        internal abstract void Load(object value);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, typeof(T), defaultValue, description)
        {
            _value = Clamp(defaultValue);
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => _value;
            set
            {
                value = Clamp(value);
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }

        internal override void Load(object value) => _value = Clamp((T)value);

        T Clamp(T value) =>
            Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
    }

    // A .cfg file: [Section] headers and "Key = value" lines, with '#' comment lines.
    public class ConfigFile
    {
        readonly object _lock = new();
        readonly Dictionary<(string, string), ConfigEntryBase> _entries = new();
        // Values read from the file for keys not bound yet; kept so saving does not drop them.
        readonly Dictionary<(string, string), string> _orphans = new();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            lock (_lock)
            {
                // BepInEx throws for a section or key containing characters such as '=', '[', ']'
                // or a line break, or with leading or trailing spaces; this Bind has no such
                // check, so a key like "a=b" is saved in a form that Reload splits at the first
                // '='.
                if (_entries.TryGetValue((section, key), out var existing))
                    return existing as ConfigEntry<T> ?? throw new ArgumentException(
                        $"[{section}] {key} is already bound as {existing.SettingType.Name}, not {typeof(T).Name}");
                var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription ?? new ConfigDescription(""));
                if (_orphans.Remove((section, key), out string text) && entry.Parse(text) is { } value)
                    entry.Load(value);
                _entries[(section, key)] = entry;
                if (SaveOnConfigSet) Save();
                return entry;
            }
        }

        // Reads the file again; bound entries take the values in it.
        public void Reload()
        {
            lock (_lock)
            {
                _orphans.Clear();
                string section = "";
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith('#')) continue;
                    if (line.StartsWith('[') && line.EndsWith(']'))
                    {
                        section = line[1..^1].Trim();
                        continue;
                    }
                    int eq = line.IndexOf('=');
                    if (eq < 0) continue;
                    string key = line[..eq].Trim(), text = line[(eq + 1)..].Trim();
                    // Text that fails to parse is dropped without a message and the entry keeps
                    // its value, whereas BepInEx logs a warning for it.
                    if (!_entries.TryGetValue((section, key), out var entry))
                        _orphans[(section, key)] = text;
                    else if (entry.Parse(text) is { } value)
                        entry.Load(value);
                }
            }
        }

        public void Save()
        {
            lock (_lock)
            {
                var lines = _entries.Values.Select(e => (e.Section, e.Key, Entry: e, Text: e.Serialize()))
                    .Concat(_orphans.Select(o => (Section: o.Key.Item1, Key: o.Key.Item2, Entry: (ConfigEntryBase)null, Text: o.Value)));
                // The file has no header naming the owning plugin, which BepInEx writes above the
                // first section when the file belongs to a plugin.
                var text = new StringBuilder();
                foreach (var group in lines.GroupBy(l => l.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    text.Append('[').Append(group.Key).Append("]\n");
                    foreach (var l in group.OrderBy(l => l.Key, StringComparer.Ordinal))
                    {
                        text.Append('\n');
                        if (l.Entry != null)
                        {
                            if (l.Entry.Description.Description.Length > 0)
                                text.Append("## ").Append(l.Entry.Description.Description.Replace("\n", "\n## ")).Append('\n');
                            text.Append("# Setting type: ").Append(l.Entry.SettingType.Name).Append('\n');
                            text.Append("# Default value: ").Append(ConfigEntryBase.Serialize(l.Entry.DefaultValue)).Append('\n');
                            if (l.Entry.Description.AcceptableValues != null)
                                text.Append(l.Entry.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                        }
                        text.Append(l.Key).Append(" = ").Append(l.Text).Append('\n');
                    }
                    text.Append('\n');
                }
                string dir = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                File.WriteAllText(ConfigFilePath, text.ToString());
            }
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        static readonly object Lock = new();
        static TextWriter _output;

        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        // Where every source writes; Console.Out (as it is at the time of writing) unless set.
        public static TextWriter Output
        {
            get => _output ?? Console.Out;
            set => _output = value;
        }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        /// <summary>
        /// Lines go straight to Output, whereas a BepInEx log source only raises events that
        /// registered listeners, such as the console and the log file, turn into text.
        /// </summary>
        void Write(string level, object data)
        {
            lock (Lock) Output.WriteLine($"[{level,-7}:{SourceName}] {data}");
        }
    }
}
