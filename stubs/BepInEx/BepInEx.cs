// Stand-in for BepInEx 5: the plug-in attributes, its base class, config entries kept in memory, console logging and the chainloader's plug-in list.
using BepInEx.Configuration;
using BepInEx.Logging;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// Version stays a string here; BepInEx parses it into a System.Version.
        /// </summary>
        public readonly string GUID, Name, Version;
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        /// <summary>
        /// Both arguments are dropped here. BepInEx keeps them, and its chainloader uses them to
        /// order plug-ins and to skip one whose hard dependency is missing.
        /// </summary>
        public BepInDependency(string guid, DependencyFlags flags) { }
    }

    public class PluginInfo
    {
        public string Location { get; set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Location = GetType().Assembly.Location };
            // The plug-in adds its own entry and logs its own loading here; in BepInEx the
            // chainloader does both before it creates the plug-in.
            Bootstrap.Chainloader.PluginInfos[metadata.GUID] = Info;
            new ManualLogSource("BepInEx").LogInfo($"Loading [{metadata.Name} {metadata.Version}]");
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile();
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDefinition
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigDefinition Definition { get; protected set; }
        public object DefaultValue { get; protected set; }
        public abstract object BoxedValue { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;

        internal ConfigEntry(ConfigDefinition definition, T defaultValue, string description)
        {
            Definition = definition;
            DefaultValue = value = defaultValue;
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => value;
            set
            {
                // Unlike in BepInEx, the new value is not clamped to any acceptable values and
                // nothing is saved to a file.
                if (!Equals(this.value, value))
                {
                    this.value = value;
                    SettingChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var existing = entries.Find(e => e.Definition.Section == section && e.Definition.Key == key);
            if (existing != null)
            {
                return (ConfigEntry<T>)existing;
            }
            var entry = new ConfigEntry<T>(new ConfigDefinition(section, key), defaultValue, description);
            entries.Add(entry);
            return entry;
        }

        public ConfigEntryBase[] GetConfigEntries() => entries.ToArray();
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        public void LogDebug(object data) => Log("Debug", data);
    }
}
