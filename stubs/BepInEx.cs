/*
 * Stand-in for the BepInEx mod loader: the plugin attributes, the plugin base class with its logger
 * and settings file, and the settings types. The settings file does the real work: it reads the
 * file, keeps unbound rows as orphans, binds, removes and saves, in UTF-8.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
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
    public class BepInPlugin : Attribute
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

    // Names the program a plugin is meant for; kept as metadata here.
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInProcess : Attribute
    {
        public BepInProcess(string ProcessName)
        {
            this.ProcessName = ProcessName;
        }

        public string ProcessName { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        // The settings file is BepInEx/config/<GUID>.cfg under the running program's folder, as
        // BepInEx keeps it under the game's folder.
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(AppContext.BaseDirectory, "BepInEx", "config", info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        protected ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    // Writes one console line per message, with its level and source.
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        private void Write(string level, object data)
        {
            Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
        }
    }
}

namespace BepInEx.Configuration
{
    // Equal by section and key, so a new instance finds a row.
    public sealed record ConfigDefinition(string Section, string Key);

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

    // Only documented in the file; the plugin clamps and checks its values itself.
    public abstract class AcceptableValueBase
    {
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueList<T> : AcceptableValueBase
    {
        private readonly T[] _values;

        public AcceptableValueList(params T[] acceptableValues)
        {
            _values = acceptableValues;
        }

        public override string ToDescriptionString() => "# Acceptable values: " + string.Join(", ", _values);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T _min;
        private readonly T _max;

        public AcceptableValueRange(T minValue, T maxValue)
        {
            _min = minValue;
            _max = maxValue;
        }

        public override string ToDescriptionString() => $"# Acceptable value range: From {_min} to {_max}";
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigDefinition Definition;
        internal ConfigDescription Description;
        internal abstract string Text { get; set; }
        internal abstract string DefaultText { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        // Converts the file's text to and from T: enums such as KeyCode by name, bool, int, string.
        private static readonly TypeConverter Converter = TypeDescriptor.GetConverter(typeof(T));
        private readonly T _default;

        internal ConfigEntry(ConfigDefinition definition, T defaultValue, ConfigDescription description)
        {
            Definition = definition;
            Description = description;
            _default = defaultValue;
            Value = defaultValue;
        }

        public T Value { get; set; }

        internal override string Text
        {
            get => Converter.ConvertToInvariantString(Value);
            set => Value = (T)Converter.ConvertFromInvariantString(value);
        }

        internal override string DefaultText => Converter.ConvertToInvariantString(_default);
    }

    public class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();

        // Rows read from the file that nothing has bound yet; Save writes them back unchanged.
        protected Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public ConfigFile(string configPath)
        {
            _path = configPath;
            if (!File.Exists(configPath)) return;
            var section = "";
            foreach (var raw in File.ReadAllLines(configPath, Encoding.UTF8))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                }
                else if (!line.StartsWith("#") && line.Contains('='))
                {
                    var parts = line.Split('=', 2);
                    OrphanedEntries[new ConfigDefinition(section, parts[0].Trim())] = parts[1].Trim();
                }
            }
        }

        // A value already in the file wins over the default; one that does not parse keeps it.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var definition = new ConfigDefinition(section, key);
            if (_entries.TryGetValue(definition, out var bound)) return (ConfigEntry<T>)bound;

            var entry = new ConfigEntry<T>(definition, defaultValue, configDescription);
            if (OrphanedEntries.Remove(definition, out var text))
            {
                try
                {
                    entry.Text = text;
                }
                catch (Exception)
                {
                    Console.WriteLine($"[Warning:BepInEx] Invalid value \"{text}\" for [{section}] {key}; using the default.");
                }
            }
            _entries[definition] = entry;
            Save();
            return entry;
        }

        public bool ContainsKey(ConfigDefinition key) => _entries.ContainsKey(key);

        public bool Remove(ConfigDefinition key) => _entries.Remove(key);

        // Writes bound entries with their descriptions, then orphans, grouped by section.
        public void Save()
        {
            var rows = _entries.Values
                .Select(e => (Definition: e.Definition, Text: Describe(e)))
                .Concat(OrphanedEntries.Select(o => (Definition: o.Key, Text: $"{o.Key.Key} = {o.Value}")));
            var file = new StringBuilder();
            foreach (var section in rows.GroupBy(r => r.Definition.Section))
            {
                file.AppendLine($"[{section.Key}]").AppendLine();
                foreach (var row in section) file.AppendLine(row.Text).AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllText(_path, file.ToString(), Encoding.UTF8);
        }

        private static string Describe(ConfigEntryBase entry)
        {
            var lines = new List<string> { "## " + entry.Description.Description, "# Default value: " + entry.DefaultText };
            if (entry.Description.AcceptableValues != null) lines.Add(entry.Description.AcceptableValues.ToDescriptionString());
            lines.Add($"{entry.Definition.Key} = {entry.Text}");
            return string.Join(Environment.NewLine, lines);
        }
    }
}
