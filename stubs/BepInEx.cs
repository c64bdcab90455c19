// Stand-in for the BepInEx mod loader: the plug-in attributes, BaseUnityPlugin with its Logger and Config,
// a logger that prints each line to standard output, and a config file kept in the loader's
// "[Section]" / "Key = Value" form at BepInEx/config/<guid>.cfg under the working folder.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx {
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute {
        /// <summary>
        /// This stub drops the Version argument, while BepInEx parses it into the attribute's
        /// Version property.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        // The loader would load the dependency first; the stand-in has nothing else to load.
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour {
        protected BaseUnityPlugin() {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging {
    public class ManualLogSource {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void LogInfo(object data) => Console.WriteLine($"[Info   :{SourceName}] {data}");
    }
}

namespace BepInEx.Configuration {
    public abstract class ConfigEntryBase {
        protected ConfigEntryBase(string section, string key, string description, object defaultValue) {
            Section = section;
            Key = key;
            Description = description;
            DefaultValue = defaultValue;
        }

        public string Section { get; }
        public string Key { get; }
        public string Description { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase {
        internal ConfigEntry(string section, string key, string description, T defaultValue, T value)
            : base(section, key, description, defaultValue!) => Value = value;

        /// <summary>
        /// Setting Value in this stub neither raises a change event nor saves the file, while
        /// BepInEx does both when SaveOnConfigSet is on.
        /// </summary>
        public T Value { get; set; }
        public override object BoxedValue => Value!;
    }

    public class ConfigFile {
        private readonly Dictionary<(string, string), string> stored = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        // Reads what the file already holds.
        public ConfigFile(string configPath) {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) {
                string section = "";
                foreach (string raw in File.ReadAllLines(configPath)) {
                    string line = raw.Trim();
                    int equals = line.IndexOf('=');
                    if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                    else if (!line.StartsWith("#") && equals > 0) stored[(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
                }
            }
        }

        public string ConfigFilePath { get; }

        // The value in the file when it holds one that reads as a T, else the default; missing entries are written.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) {
            T value = defaultValue;
            if (stored.TryGetValue((section, key), out string text)) {
                try {
                    value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                } catch (FormatException) { }
            }
            var entry = new ConfigEntry<T>(section, key, description, defaultValue, value);
            // Binding the same section and key twice adds a second entry in this stub, while
            // BepInEx returns the entry that is already bound.
            entries.Add(entry);
            Save();
            return entry;
        }

        public void Save() {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            using var writer = new StreamWriter(ConfigFilePath);
            foreach (IGrouping<string, ConfigEntryBase> section in entries.GroupBy(entry => entry.Section)) {
                writer.WriteLine($"[{section.Key}]");
                foreach (ConfigEntryBase entry in section) {
                    writer.WriteLine();
                    writer.WriteLine($"## {entry.Description}");
                    writer.WriteLine($"# Setting type: {entry.DefaultValue.GetType().Name}");
                    writer.WriteLine($"# Default value: {Format(entry.DefaultValue)}");
                    writer.WriteLine($"{entry.Key} = {Format(entry.BoxedValue)}");
                }
                writer.WriteLine();
            }
        }

        private static string Format(object value) => Convert.ToString(value, CultureInfo.InvariantCulture);
    }
}
