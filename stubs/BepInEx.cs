// Stand-in for the BepInEx mod loader: plugin attributes, the chainloader, each plugin's Logger and
// Config (a real .cfg file under BepInEx/config), and its paths. The game folder is the current
// directory.
using System;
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
    /// <summary>
    /// Builds each plugin's logger and settings file while its component is created, adds plugins
    /// to one hidden object after the plugins they depend on, and rewrites a plugin's whole .cfg
    /// file when an entry is newly bound or its value changes.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin(string GUID, string Name, string Version) : Attribute
    {
        public string GUID { get; } = GUID;
        public string Name { get; } = Name;
        public Version Version { get; } = System.Version.Parse(Version);
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInProcess(string ProcessName) : Attribute
    {
        public string ProcessName { get; } = ProcessName;
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency(string DependencyGUID, BepInDependency.DependencyFlags Flags = BepInDependency.DependencyFlags.HardDependency) : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; } = DependencyGUID;
        public DependencyFlags Flags { get; } = Flags;
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public static class Paths
    {
        public static string PluginPath => Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "plugins");
        public static string ConfigPath => Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
        public PluginInfo Info { get; }

        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Metadata = metadata, Instance = this };
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();

        /// <summary>Loads every plugin class found in the game's folder and under BepInEx/plugins, each after
        /// what it depends on, onto one hidden object. A plugin missing a hard dependency is skipped.</summary>
        public static void Start()
        {
            Directory.CreateDirectory(Paths.PluginPath);
            Directory.CreateDirectory(Paths.ConfigPath);
            // Dlls are taken from the game's own folder as well as BepInEx/plugins, the first
            // class found for a GUID is kept, and BepInProcess is never read; BepInEx searches
            // only the plugins folder, keeps the newest version of a GUID and skips plugins whose
            // process filter doesn't match.
            var types = Directory.GetFiles(AppContext.BaseDirectory, "*.dll")
                .Concat(Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories))
                .SelectMany(Types).Where(t => t.GetCustomAttribute<BepInPlugin>() != null && typeof(BaseUnityPlugin).IsAssignableFrom(t))
                .GroupBy(t => t.GetCustomAttribute<BepInPlugin>().GUID).ToDictionary(g => g.Key, g => g.First());
            var manager = new GameObject("BepInEx_Manager") { hideFlags = HideFlags.HideAndDontSave };
            UnityEngine.Object.DontDestroyOnLoad(manager);
            var done = new HashSet<string>();
            void Load(string guid)
            {
                if (!done.Add(guid)) return;
                var type = types[guid];
                var dependencies = type.GetCustomAttributes<BepInDependency>().ToArray();
                foreach (var dependency in dependencies.Where(d => types.ContainsKey(d.DependencyGUID))) Load(dependency.DependencyGUID);
                if (dependencies.FirstOrDefault(d => d.Flags == BepInDependency.DependencyFlags.HardDependency && !PluginInfos.ContainsKey(d.DependencyGUID)) is { } missing)
                {
                    Console.WriteLine($"[Error : BepInEx] Could not load {guid}: it needs {missing.DependencyGUID}");
                    return;
                }
                var plugin = (BaseUnityPlugin)manager.AddComponent(type);
                PluginInfos[guid] = plugin.Info;
            }
            foreach (var guid in types.Keys.OrderBy(g => g)) Load(guid);
        }

        static IEnumerable<Type> Types(string file)
        {
            try { return Assembly.LoadFrom(file).GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
            catch (Exception) { return Array.Empty<Type>(); }
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource(string sourceName)
    {
        public string SourceName { get; } = sourceName;
        /// <summary>
        /// Prints straight to the console; BepInEx also writes its log to a LogOutput.log file.
        /// </summary>
        void Log(string level, object data) => Console.WriteLine($"[{level} : {SourceName}] {data}");
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition(string section, string key)
    {
        public string Section { get; } = section;
        public string Key { get; } = key;
        public override string ToString() => Section + "." + Key;
    }

    public sealed class ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
    {
        public string Description { get; } = description;
        public AcceptableValueBase AcceptableValues { get; } = acceptableValues;
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    /// <summary>
    /// Accepts any minValue and maxValue, where BepInEx's constructor throws when maxValue is less
    /// than minValue.
    /// </summary>
    public class AcceptableValueRange<T>(T minValue, T maxValue) : AcceptableValueBase where T : IComparable
    {
        public override object Clamp(object value)
            => minValue.CompareTo(value) > 0 ? minValue : maxValue.CompareTo(value) < 0 ? maxValue : value;
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; internal set; }
        public ConfigDefinition Definition { get; internal set; }
        public ConfigDescription Description { get; internal set; }
        public abstract Type SettingType { get; }
        public abstract object BoxedValue { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        public event EventHandler SettingChanged;
        public override Type SettingType => typeof(T);
        public override object BoxedValue { get => Value; set => Value = (T)value; }

        /// <summary>Clamped to the acceptable values; a change is saved and raises SettingChanged.</summary>
        public T Value
        {
            get => value;
            set
            {
                value = Clamp(value);
                if (EqualityComparer<T>.Default.Equals(this.value, value)) return;
                this.value = value;
                ConfigFile?.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        internal void Load(T loaded) => value = Clamp(loaded);

        T Clamp(T v) => Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(v) : v;
    }

    public class ConfigFile : IEnumerable<ConfigEntryBase>
    {
        readonly List<ConfigEntryBase> entries = new();
        readonly Dictionary<string, string> read = new();
        public string ConfigFilePath { get; }

        // The file is read once, as it is when the plugin starts.
        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(configPath))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line[1..^1];
                else if (!line.StartsWith("#") && line.IndexOf('=') is var eq and > 0)
                    read[section + "\n" + line[..eq].Trim()] = line[(eq + 1)..].Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description = null)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            // Binding the same setting again gives the entry bound first.
            if (entries.FirstOrDefault(e => e.Definition.Section == section && e.Definition.Key == key) is ConfigEntry<T> bound) return bound;
            var entry = new ConfigEntry<T> { Definition = new ConfigDefinition(section, key), Description = configDescription };
            entry.Load(defaultValue);
            if (read.TryGetValue(section + "\n" + key, out var text))
                try { entry.Load((T)TomlTypeConverter.ConvertToValue(text, typeof(T))); }
                catch (Exception) { Console.WriteLine($"[Warning : BepInEx] {ConfigFilePath}: {section}.{key} = {text} can't be read, the default is used"); }
            entries.Add(entry);
            entry.ConfigFile = this;
            Save();
            return entry;
        }

        /// <summary>
        /// Writes sections in the order they were bound, each entry with only its description and
        /// value, while BepInEx sorts sections and adds a header naming the plugin and each entry's
        /// type and default.
        /// </summary>
        public void Save()
        {
            var text = new StringBuilder();
            foreach (var section in entries.GroupBy(e => e.Definition.Section))
            {
                text.Append('[').Append(section.Key).Append("]\n\n");
                foreach (var e in section)
                    text.Append("## ").Append(e.Description.Description).Append('\n')
                        .Append(e.Definition.Key).Append(" = ").Append(TomlTypeConverter.ConvertToString(e.BoxedValue, e.SettingType)).Append("\n\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        public IEnumerator<ConfigEntryBase> GetEnumerator() => entries.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public static class TomlTypeConverter
    {
        public static string ConvertToString(object value, Type type)
            => value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);

        public static object ConvertToValue(string value, Type type)
            => type.IsEnum ? Enum.Parse(type, value.Trim(), true)
                : type == typeof(bool) ? bool.Parse(value.Trim())
                : Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
    }
}
