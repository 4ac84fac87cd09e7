// Stand-in for BepInEx 5 (the plug-in loader is not served): the plug-in attributes, the plug-in
// base class with its config file and log, the config entries and the loader's list of loaded
// plug-ins. A host sets Paths.ConfigPath and adds the plug-in to a GameObject, which runs Awake.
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
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        /// <summary>
        /// Both arguments are dropped in this stub; BepInEx keeps them, and its loader orders
        /// plug-ins by them and skips one whose hard dependency is absent.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { }
    }

    public class PluginInfo { }

    public static class Paths
    {
        public static string ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            // A class without BepInPlugin fails here with a NullReferenceException, where BepInEx
            // throws an InvalidOperationException naming the class.
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>
        /// Nothing fills this in the stub; BepInEx's loader adds each loaded plug-in, keyed by
        /// GUID.
        /// </summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void LogDebug(object data) => Log("Debug", data);
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);

        void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// A file of [Section] blocks with "Key = Value" lines. Values saved in it are read when an
    /// entry is bound; each Bind writes the file anew, keeping saved values that nothing bound yet.
    /// </summary>
    public class ConfigFile
    {
        readonly Dictionary<ConfigDefinition, string> values = new();
        readonly List<ConfigEntryBase> entries = new();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Load();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        /// <summary>
        /// A second Bind of the same section and key makes a new entry here; BepInEx returns the
        /// entry already bound.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            ConfigDefinition definition = new(section, key);
            ConfigEntry<T> entry = new(definition, defaultValue, configDescription);
            // A saved value that Convert.ChangeType cannot read, enums included, throws out of
            // Bind here; BepInEx logs a warning and keeps the default.
            if (values.TryGetValue(definition, out string saved))
                entry.Value = (T)Convert.ChangeType(saved, typeof(T), CultureInfo.InvariantCulture);
            values[definition] = Convert.ToString(entry.Value, CultureInfo.InvariantCulture);
            entries.Add(entry);
            Save();
            return entry;
        }

        void Load()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (line.Length > 0 && !line.StartsWith("#") && line.Contains("="))
                {
                    int split = line.IndexOf('=');
                    values[new ConfigDefinition(section, line.Substring(0, split).Trim())] = line.Substring(split + 1).Trim();
                }
            }
        }

        void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            using StreamWriter writer = new(ConfigFilePath);
            foreach (IGrouping<string, ConfigDefinition> section in values.Keys.GroupBy(d => d.Section))
            {
                writer.WriteLine($"[{section.Key}]");
                writer.WriteLine();
                foreach (ConfigDefinition definition in section)
                {
                    ConfigEntryBase entry = entries.FirstOrDefault(e => e.Definition.Equals(definition));
                    if (entry != null)
                    {
                        writer.WriteLine($"## {entry.Description?.Description}");
                        writer.WriteLine($"# Default value: {Convert.ToString(entry.DefaultValue, CultureInfo.InvariantCulture)}");
                        if (entry.Description?.AcceptableValues != null)
                            writer.WriteLine($"# Acceptable value range: {entry.Description.AcceptableValues}");
                    }
                    writer.WriteLine($"{definition.Key} = {values[definition]}");
                    writer.WriteLine();
                }
            }
        }
    }

    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }

        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section, Key).GetHashCode();
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    /// <summary>Clamps every value given to the entry into [MinValue, MaxValue].</summary>
    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// Unlike BepInEx, this stub throws no ArgumentException when minValue is not below
        /// maxValue.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "From {0} to {1}", MinValue, MaxValue);
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigDefinition definition, object defaultValue, ConfigDescription description)
        {
            Definition = definition;
            DefaultValue = defaultValue;
            Description = description;
        }

        public ConfigDefinition Definition { get; }
        public object DefaultValue { get; }
        public ConfigDescription Description { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;

        public ConfigEntry(ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(definition, defaultValue, description) => Value = defaultValue;

        public T Value
        {
            get => value;
            // Setting Value here neither saves the file nor raises an event; BepInEx raises
            // SettingChanged and by default saves the file.
            set => this.value = Description?.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
        }
    }
}
