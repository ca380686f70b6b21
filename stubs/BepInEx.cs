// Stand-in for the BepInEx mod loader: the plug-in's base class and attributes, a config file that
// reads and writes its settings, and a log source. Written from what the plug-in calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using static System.FormattableString;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        /// <summary>
        /// The version argument is ignored in this stub, unlike BepInEx, which keeps it as the
        /// plug-in's Version.
        /// </summary>
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        /// <summary>
        /// The GUID is discarded in this stub, unlike BepInEx, which keeps it as the dependency's
        /// GUID.
        /// </summary>
        public BepInDependency(string guid)
        {
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            // In this stub the path is relative to the working directory, unlike BepInEx, which
            // places it under Paths.ConfigPath.
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string sourceName;

        public ManualLogSource(string sourceName)
        {
            this.sourceName = sourceName;
        }

        public void LogError(object data)
        {
            // In this stub the log goes straight to standard error, unlike BepInEx, which hands
            // log events to its registered listeners.
            Console.Error.WriteLine($"[Error: {sourceName}] {data}");
        }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// Settings as "key = value" lines under "[section]" headers; lines starting with # are comments.
    /// </summary>
    public class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<(string, string), string> written = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && eq > 0) written[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description = null)
        {
            var bound = entries.Find(e => e.Section == section && e.Key == key);
            if (bound != null) return (ConfigEntry<T>)bound;

            var entry = new ConfigEntry<T>(section, key, defaultValue, description);
            if (written.TryGetValue((section, key), out string text))
                entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            entries.Add(entry);
            Save();
            return entry;
        }

        /// <summary>
        /// This stub writes only bound entries, so keys read from the file but never bound are
        /// lost, unlike BepInEx, which writes orphaned entries back.
        /// </summary>
        private void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            using var writer = new StreamWriter(path);
            foreach (var section in entries.GroupBy(e => e.Section))
            {
                writer.WriteLine($"[{section.Key}]");
                foreach (var entry in section)
                {
                    writer.WriteLine();
                    writer.WriteLine($"# {entry.Description?.Description}");
                    writer.WriteLine(Invariant($"# Default value: {entry.DefaultValue}"));
                    writer.WriteLine(Invariant($"{entry.Key} = {entry.BoxedValue}"));
                }
                writer.WriteLine();
            }
        }
    }

    public abstract class ConfigEntryBase
    {
        public string Section { get; }
        public string Key { get; }
        public object DefaultValue { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; }

        protected ConfigEntryBase(string section, string key, object defaultValue, ConfigDescription description)
        {
            Section = section;
            Key = key;
            DefaultValue = defaultValue;
            Description = description;
        }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        public ConfigEntry(string section, string key, T defaultValue, ConfigDescription description)
            : base(section, key, defaultValue, description)
        {
            Value = defaultValue;
        }

        /// <summary>A value outside the setting's acceptable range is brought into it.</summary>
        public T Value
        {
            get => value;
            // Setting a value here neither raises SettingChanged nor saves the file, unlike
            // BepInEx, which does both.
            set => this.value = Description?.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
        }

        public override object BoxedValue => Value;
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
            Tags = tags;
        }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T min, max;

        /// <summary>
        /// This stub accepts a minimum above the maximum, unlike BepInEx, which throws an
        /// ArgumentException.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            min = minValue;
            max = maxValue;
        }

        public override object Clamp(object value)
        {
            if (min.CompareTo(value) > 0) return min;
            if (max.CompareTo(value) < 0) return max;
            return value;
        }
    }
}
