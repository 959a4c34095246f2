// Stand-in for the BepInEx mod loader: plugin attributes, the chainloader, the plugin base class, config files and log sources.
using System.Reflection;
using BepInEx.Configuration;
using HG.GeneralSerializer;
using UnityEngine;

namespace BepInEx {
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin(string GUID, string Name, string Version) : Attribute {
        public string GUID { get; } = GUID;
    }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency(string DependencyGUID, BepInDependency.DependencyFlags Flags) : Attribute {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
    }
    public static class Paths {
        public static string ConfigPath = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");
    }
    public class BaseUnityPlugin : MonoBehaviour {
        public ConfigFile Config { get; }
        protected BaseUnityPlugin() {
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, GetType().GetCustomAttribute<BepInPlugin>().GUID + ".cfg"), true);
        }
    }
}
namespace BepInEx.Bootstrap {
    public static class Chainloader {
        public static Dictionary<string, BepInPlugin> PluginInfos = new();
        // Registers every plugin given, then creates each on its own GameObject.
        public static void Load(params Type[] plugins) {
            foreach (var type in plugins) {
                var info = type.GetCustomAttribute<BepInPlugin>();
                PluginInfos[info.GUID] = info;
            }
            foreach (var type in plugins) {
                // Plugins are created in the order given. BepInEx's chainloader sorts them by
                // their BepInDependency attributes and skips any plugin that lacks a hard
                // dependency.
                new GameObject(type.Name).AddComponent(type);
            }
        }
    }
}
namespace BepInEx.Logging {
    public class ManualLogSource(string sourceName) {
        public void LogError(object data) => Console.WriteLine($"[Error: {sourceName}] {data}");
    }
    public static class Logger {
        public static ManualLogSource CreateLogSource(string sourceName) => new(sourceName);
    }
}
namespace BepInEx.Configuration {
    public record ConfigDefinition(string Section, string Key);
    public class ConfigDescription(string description, AcceptableValueBase acceptableValues = null) {
        public string Description => description;
        public AcceptableValueBase AcceptableValues => acceptableValues;
    }
    public abstract class AcceptableValueBase { }
    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable {
        public T MinValue, MaxValue;
    }
    public struct KeyboardShortcut {
        public KeyCode MainKey;
        public IEnumerable<KeyCode> Modifiers;
    }
    public abstract class ConfigEntryBase {
        public ConfigDefinition Definition;
        public ConfigDescription Description;
        public object DefaultValue;
        public Type SettingType;
        public abstract object BoxedValue { get; set; }
    }
    public class ConfigEntry<T> : ConfigEntryBase {
        T value;
        public event EventHandler SettingChanged;
        public T Value {
            get => value;
            set {
                // Unlike BepInEx, this setter neither clamps the value to the description's
                // acceptable values nor saves the file.
                if (Equals(this.value, value)) return;
                this.value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }
    // A plain text file of "[section]" headers and "key = value" lines.
    public class ConfigFile(string configPath, bool saveOnInit) {
        readonly List<ConfigEntryBase> entries = new();
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) {
            // Binding a key twice makes a second entry here, where BepInEx returns the entry
            // already bound for that type.
            var entry = new ConfigEntry<T> { Definition = new(section, key), Description = new(description), DefaultValue = defaultValue, SettingType = typeof(T), Value = defaultValue };
            entries.Add(entry);
            if (Read().TryGetValue(entry.Definition, out var text)) entry.BoxedValue = StringSerializer.Deserialize(typeof(T), text);
            else Save();
            return entry;
        }
        // Sets each entry whose saved value differs, raising its SettingChanged.
        public void Reload() {
            var saved = Read();
            foreach (var entry in entries) {
                if (saved.TryGetValue(entry.Definition, out var text)) entry.BoxedValue = StringSerializer.Deserialize(entry.SettingType, text);
            }
        }
        Dictionary<ConfigDefinition, string> Read() {
            var values = new Dictionary<ConfigDefinition, string>();
            if (!File.Exists(configPath)) return values;
            string section = "";
            foreach (var line in File.ReadAllLines(configPath)) {
                var pair = line.Split(" = ", 2);
                if (line.StartsWith('[')) section = line.Trim().TrimStart('[').TrimEnd(']');
                else if (pair.Length == 2) values[new(section, pair[0].Trim())] = pair[1].Trim();
            }
            return values;
        }
        void Save() {
            var values = Read();
            foreach (var entry in entries) values[entry.Definition] = StringSerializer.Serialize(entry.SettingType, entry.BoxedValue);
            Directory.CreateDirectory(Path.GetDirectoryName(configPath));
            // No description comments are written, while BepInEx writes them above each key.
            File.WriteAllLines(configPath, values.GroupBy(v => v.Key.Section).SelectMany(s => s.Select(v => v.Key.Key + " = " + v.Value).Prepend("[" + s.Key + "]")));
        }
    }
}
