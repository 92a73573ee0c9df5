// Stand-in for BepInEx: the plug-in base class and its attributes, a chainloader that the host
// hands the plug-in types to, a console log, and config files that are read and written for real
// in a plain form of BepInEx's .cfg format.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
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
        /// The version argument is dropped in this stub, while BepInEx keeps it as the attribute's
        /// Version.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
        protected BaseUnityPlugin()
        {
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true);
        }
    }

    public static class Paths { public static string ConfigPath { get; internal set; } }

    public sealed class PluginInfo { public BaseUnityPlugin Instance { get; internal set; } }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>
        /// Stand-in only: BepInEx finds the plug-ins in its folder. Each loads after the plug-ins it
        /// depends on, on one manager object; a missing hard dependency or a failing Awake is logged.
        /// </summary>
        public static void Start(string configPath, params Type[] plugins)
        {
            Paths.ConfigPath = configPath;
            var manager = new GameObject("BepInEx_Manager");
            var log = new ManualLogSource("BepInEx");
            string Guid(Type type) => type.GetCustomAttribute<BepInPlugin>().GUID;
            var waiting = plugins.ToList();
            for (bool progress = true; progress;)
            {
                progress = false;
                foreach (Type type in waiting.ToList())
                {
                    var dependencies = type.GetCustomAttributes<BepInDependency>().ToList();
                    if (dependencies.Any(d => waiting.Any(w => Guid(w) == d.DependencyGUID))) continue;
                    waiting.Remove(type); progress = true;
                    BepInPlugin meta = type.GetCustomAttribute<BepInPlugin>();
                    var missing = dependencies.Find(d => d.Flags == BepInDependency.DependencyFlags.HardDependency && !PluginInfos.ContainsKey(d.DependencyGUID));
                    if (missing != null) { log.LogError($"Could not load [{meta.Name}]: missing dependency {missing.DependencyGUID}"); continue; }
                    var info = new PluginInfo();
                    PluginInfos[meta.GUID] = info;
                    try { info.Instance = (BaseUnityPlugin)manager.AddComponent(type); }
                    catch (TargetInvocationException e) { log.LogError($"Error loading [{meta.Name}]: {e.InnerException}"); }
                }
            }
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        readonly string source;
        public ManualLogSource(string sourceName) { source = sourceName; }
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        /// <summary>
        /// Every message goes straight to the console here; in BepInEx a log source only raises a
        /// log event, and its registered listeners decide where the message is written.
        /// </summary>
        void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{source,10}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public sealed record ConfigDefinition(string Section, string Key);

    public sealed class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description; AcceptableValues = acceptableValues; }
    }

    public abstract class AcceptableValueBase { public abstract object Clamp(object value); }

    /// <summary>
    /// This stub accepts any pair of bounds, unlike BepInEx, which throws ArgumentException when
    /// the minimum is not below the maximum.
    /// </summary>
    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        readonly T min, max;
        public AcceptableValueRange(T minValue, T maxValue) { min = minValue; max = maxValue; }
        public override object Clamp(object value) => min.CompareTo(value) > 0 ? min : max.CompareTo(value) < 0 ? max : value;
        public override string ToString() => $"From {min} to {max}";
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public ConfigEntryBase ChangedSetting { get; }
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public abstract object BoxedValue { get; set; }
        protected ConfigEntryBase(ConfigFile file, Type type, ConfigDescription description) { ConfigFile = file; SettingType = type; Description = description; }
        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);
        /// <summary>As in BepInEx, text that does not parse is ignored and the value is kept.</summary>
        public void SetSerializedValue(string value)
        {
            try { BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType); }
            catch (Exception e) when (e is FormatException || e is OverflowException) { }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        public event EventHandler SettingChanged;
        internal ConfigEntry(ConfigFile file, T defaultValue, ConfigDescription description) : base(file, typeof(T), description) { value = defaultValue; }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
        public T Value
        {
            get => value;
            set
            {
                if (Description.AcceptableValues != null) value = (T)Description.AcceptableValues.Clamp(value);
                if (Equals(this.value, value)) return;
                this.value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.OnSettingChanged(this);
            }
        }
    }

    public sealed class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        /// <summary>Values that the file holds for entries not bound yet.</summary>
        readonly Dictionary<ConfigDefinition, string> orphans = new Dictionary<ConfigDefinition, string>();
        bool loading;
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Reload(); else if (saveOnInit) Save();
        }
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var definition = new ConfigDefinition(section, key);
            if (entries.TryGetValue(definition, out ConfigEntryBase bound)) return (ConfigEntry<T>)bound;
            var entry = new ConfigEntry<T>(this, defaultValue, configDescription);
            entries.Add(definition, entry);
            if (orphans.Remove(definition, out string text)) entry.SetSerializedValue(text);
            if (SaveOnConfigSet) Save();
            return entry;
        }
        public void Reload()
        {
            loading = true;
            try
            {
                orphans.Clear();
                string section = "";
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                    int equals = line.IndexOf('=');
                    if (line.StartsWith("#") || equals < 0) continue;
                    var definition = new ConfigDefinition(section, line.Substring(0, equals).Trim());
                    string value = line.Substring(equals + 1).Trim();
                    if (entries.TryGetValue(definition, out ConfigEntryBase entry)) entry.SetSerializedValue(value);
                    else orphans[definition] = value;
                }
            }
            finally { loading = false; }
        }
        public void Save()
        {
            var rows = entries.Select(e => (e.Key, e.Value.GetSerializedValue(), e.Value.Description))
                .Concat(orphans.Select(o => (o.Key, o.Value, (ConfigDescription)null)));
            var text = new StringBuilder();
            foreach (var section in rows.GroupBy(r => r.Key.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                text.Append('[').Append(section.Key).Append("]\n");
                foreach (var (definition, value, description) in section)
                {
                    text.Append('\n');
                    // Each entry gets only its description and range lines here; BepInEx also
                    // writes the setting type and the default value as comments, and puts a header
                    // naming the plug-in at the top of the file.
                    if (description != null) text.Append("## ").Append(description.Description).Append('\n');
                    if (description?.AcceptableValues != null) text.Append("# Acceptable value range: ").Append(description.AcceptableValues).Append('\n');
                    text.Append(definition.Key).Append(" = ").Append(value).Append('\n');
                }
                text.Append('\n');
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
            if (SaveOnConfigSet && !loading) Save();
        }
        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() => entries.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public static class TomlTypeConverter
    {
        /// <summary>
        /// Every type goes through Convert.ChangeType in this stub, so an enum setting throws
        /// InvalidCastException, which SetSerializedValue does not catch; BepInEx converts enums
        /// with a converter of its own.
        /// </summary>
        public static object ConvertToValue(string value, Type valueType) => Convert.ChangeType(value, valueType, CultureInfo.InvariantCulture);
        public static string ConvertToString(object value, Type valueType) =>
            value is bool flag ? (flag ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
    }
}
