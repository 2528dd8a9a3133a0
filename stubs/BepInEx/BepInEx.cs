// Stand-in for BepInEx (the Unity mod loader): the plugin attributes, Paths under a game folder the
// host sets, BaseUnityPlugin, ConfigFile/ConfigEntry reading and writing BepInEx's `.cfg` form,
// ManualLogSource printing `[Level: Source] text`, and a small Chainloader that loads a plugin type
// after checking its hard dependencies.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out var v) ? v : null;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }
    }

    public static class Paths
    {
        /// <summary>Set by the host's part: the game folder.</summary>
        public static string GameRootPath { get; set; } = Directory.GetCurrentDirectory();
        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string CachePath => Path.Combine(BepInExRootPath, "cache");
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Metadata = metadata };
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), metadata);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>Loaded plugins by GUID; the host's part adds stand-in entries for dependencies.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();
        public static GameObject ManagerObject { get; private set; }

        public static BaseUnityPlugin LoadPlugin(Type pluginType)
        {
            var log = new ManualLogSource("BepInEx");
            var metadata = pluginType.GetCustomAttribute<BepInPlugin>();
            var missing = pluginType.GetCustomAttributes<BepInDependency>()
                .Where(d => d.Flags.HasFlag(BepInDependency.DependencyFlags.HardDependency) && !PluginInfos.ContainsKey(d.DependencyGUID))
                .Select(d => d.DependencyGUID).ToList();
            if (missing.Count > 0)
            {
                log.LogError($"Could not load [{metadata.Name} {metadata.Version}] because it has missing dependencies: {string.Join(", ", missing)}");
                return null;
            }
            if (!ManagerObject) ManagerObject = new GameObject("BepInEx_Manager");
            var plugin = (BaseUnityPlugin)ManagerObject.AddComponent(pluginType);
            PluginInfos[metadata.GUID] = plugin.Info;
            return plugin;
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        /// <summary>
        /// Writes straight to standard output; BepInEx's ManualLogSource instead raises its
        /// LogEvent and leaves formatting and output to the registered log listeners.
        /// </summary>
        private void Write(string level, object data) => Console.Out.WriteLine($"[{level}: {SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public sealed record ConfigDefinition(string Section, string Key);

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class AcceptableValueBase
    {
        internal abstract object Clamp(object value);
        internal abstract string Describe();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T min, max;

        /// <summary>
        /// Accepts a minimum above the maximum without complaint, whereas BepInEx throws an
        /// ArgumentException for it.
        /// </summary>
        public AcceptableValueRange(T min, T max)
        {
            this.min = min;
            this.max = max;
        }

        internal override object Clamp(object value) =>
            min.CompareTo(value) > 0 ? min : max.CompareTo(value) < 0 ? max : value;
        internal override string Describe() =>
            $"From {ConfigFile.ToText(min)} to {ConfigFile.ToText(max)}";
    }

    public abstract class ConfigEntryBase
    {
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        internal readonly ConfigFile file;

        internal ConfigEntryBase(ConfigFile file, ConfigDefinition definition, ConfigDescription description)
        {
            this.file = file;
            Definition = definition;
            Description = description;
        }

        internal abstract string TypeName { get; }
        internal abstract string DefaultText { get; }
        internal abstract string ValueText { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly T defaultValue;
        private T value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, description)
        {
            this.defaultValue = defaultValue;
            value = Clamp(defaultValue);
        }

        /// <summary>Setting clamps to the acceptable range and saves the file.</summary>
        public T Value
        {
            get => value;
            // Clamps and saves on every set, even when the value is unchanged, and raises no
            // event; BepInEx returns early for an unchanged value and otherwise raises
            // SettingChanged, saving only when SaveOnConfigSet is on.
            set { this.value = Clamp(value); file.Save(); }
        }

        internal void Load(T fromFile) => value = Clamp(fromFile);
        private T Clamp(T v) => Description.AcceptableValues is { } range ? (T)range.Clamp(v) : v;

        internal override string TypeName => typeof(T).Name;
        internal override string DefaultText => ConfigFile.ToText(defaultValue);
        internal override string ValueText => ConfigFile.ToText(value);
    }

    public class ConfigFile
    {
        private readonly string path;
        private readonly BepInPlugin owner;
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new();
        private readonly Dictionary<ConfigDefinition, string> orphans = new();

        internal ConfigFile(string path, BepInPlugin owner)
        {
            this.path = path;
            this.owner = owner;
            if (File.Exists(path)) Read();
            Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var definition = new ConfigDefinition(section, key);
            if (entries.TryGetValue(definition, out var existing))
                return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription ?? new ConfigDescription(""));
            if (orphans.Remove(definition, out var text) && TryParse(text, out T fromFile)) entry.Load(fromFile);
            entries[definition] = entry;
            Save();
            return entry;
        }

        /// <summary>Removes a bound or orphaned entry so that saves no longer write it, and saves.</summary>
        public bool Remove(ConfigDefinition key)
        {
            bool removed = entries.Remove(key) | orphans.Remove(key);
            Save();
            return removed;
        }

        private void Read()
        {
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith('#')) continue;
                if (line.StartsWith('[') && line.EndsWith(']')) { section = line[1..^1].Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) orphans[new ConfigDefinition(section, line[..eq].Trim())] = line[(eq + 1)..].Trim();
            }
        }

        internal void Save()
        {
            var sb = new StringBuilder();
            sb.AppendLine($"## Settings file was created by plugin {owner.Name} v{owner.Version}");
            sb.AppendLine("## Plugin GUID: " + owner.GUID);
            var all = entries.Keys.Concat(orphans.Keys).OrderBy(d => d.Section, StringComparer.Ordinal).ThenBy(d => d.Key, StringComparer.Ordinal);
            foreach (var group in all.GroupBy(d => d.Section))
            {
                sb.AppendLine().Append('[').Append(group.Key).AppendLine("]");
                foreach (var d in group)
                {
                    sb.AppendLine();
                    if (!entries.TryGetValue(d, out var e)) { sb.AppendLine($"{d.Key} = {orphans[d]}"); continue; }
                    if (e.Description.Description.Length > 0)
                        foreach (var text in e.Description.Description.Split('\n')) sb.AppendLine("## " + text.TrimEnd('\r'));
                    sb.AppendLine("# Setting type: " + e.TypeName);
                    sb.AppendLine("# Default value: " + e.DefaultText);
                    if (e.Description.AcceptableValues != null) sb.AppendLine("# Acceptable value range: " + e.Description.AcceptableValues.Describe());
                    sb.AppendLine($"{d.Key} = {e.ValueText}");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllText(path, sb.ToString());
        }

        internal static string ToText(object value) => value switch
        {
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value?.ToString() ?? ""
        };

        /// <summary>
        /// Reads back only string, bool, int, float and enum values, so any other type keeps its
        /// default; BepInEx converts many more types through its TomlTypeConverter.
        /// </summary>
        private static bool TryParse<T>(string text, out T value)
        {
            object parsed = null;
            var t = typeof(T);
            if (t == typeof(string)) parsed = text;
            else if (t == typeof(bool) && bool.TryParse(text, out var b)) parsed = b;
            else if (t == typeof(int) && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i)) parsed = i;
            else if (t == typeof(float) && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var f)) parsed = f;
            else if (t.IsEnum && Enum.TryParse(t, text, true, out var e)) parsed = e;
            value = parsed is T v ? v : default;
            return parsed != null;
        }
    }
}
