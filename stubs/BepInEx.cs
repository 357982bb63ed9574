// Stand-in for the plug-in host (BepInEx): the plug-in attributes, the base plug-in class with its
// logger and its config file, which really is saved to and loaded from disk.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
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

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public static class Paths
    {
        // The folder that holds every plug-in's config file; the host sets it.
        public static string ConfigPath { get; set; } = "config";
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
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
        private readonly Dictionary<string, string> loaded = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(configPath))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains("="))
                {
                    int split = line.IndexOf('=');
                    loaded[section + "." + line.Substring(0, split).Trim()] = line.Substring(split + 1).Trim();
                }
            }
        }

        public string ConfigFilePath { get; }

        /// <summary>
        /// Binding the same section and key twice adds a second entry here, and both are written.
        /// BepInEx returns the entry already bound.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            if (loaded.TryGetValue(section + "." + key, out var text))
                entry.SetFromText(text);
            entries.Add(entry);
            Save();
            return entry;
        }

        public void Save()
        {
            var text = new System.Text.StringBuilder();
            string section = null;
            foreach (var entry in entries)
            {
                if (entry.Section != section)
                    text.Append(section == null ? "" : "\n").Append('[').Append(section = entry.Section).Append("]\n");
                text.Append("\n## ").Append(entry.Description).Append('\n')
                    .Append(entry.Key).Append(" = ").Append(entry.ValueText).Append('\n');
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        internal string Section, Key, Description;

        internal abstract string ValueText { get; }

        internal abstract void SetFromText(string text);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile file;
        private T value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
        {
            this.file = file;
            Section = section;
            Key = key;
            Description = description;
            value = defaultValue;
        }

        // Setting the value writes the config file.
        public T Value
        {
            get => value;
            set
            {
                this.value = value;
                file.Save();
            }
        }

        internal override string ValueText => Convert.ToString(value, CultureInfo.InvariantCulture);

        /// <summary>
        /// Parses with Convert.ChangeType, so an enum or other type that string cannot convert to
        /// throws here. BepInEx converts through its TomlTypeConverter.
        /// </summary>
        internal override void SetFromText(string text) =>
            value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        public void LogInfo(object data) => Log("Info", data);

        public void LogWarning(object data) => Log("Warning", data);

        public void LogError(object data) => Log("Error", data);

        /// <summary>
        /// Prints straight to the console, whereas BepInEx hands log events to its registered
        /// listeners.
        /// </summary>
        private void Log(string level, object data) =>
            Console.WriteLine("[" + level.PadRight(7) + ":" + SourceName + "] " + data);
    }
}
