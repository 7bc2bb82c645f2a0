// Stand-in for the plugin loader (BepInEx and its Configuration, Logging and Bootstrap namespaces):
// plugin attributes, a plugin's logger and settings file, the list of loaded plugins and the
// keyboard that the start presses. Only what the plugin and the start use.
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
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        /// <summary>
        /// Version is taken but not kept, unlike BepInEx's BepInPlugin, which exposes it as a
        /// Version property.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        /// <summary>
        /// Both arguments are dropped and nothing here reads this attribute, so plugin order and
        /// missing dependencies are not checked as BepInEx's chainloader does.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags) { }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }
    }

    /// <summary>What the loader knows of a plugin that it loaded.</summary>
    public class PluginInfo
    {
        public BaseUnityPlugin Instance { get; set; }
    }

    public interface IInputSystem
    {
        bool GetKey(KeyCode key);
        bool GetKeyDown(KeyCode key);
    }

    public static class UnityInput
    {
        /// <summary>
        /// Key state comes only from this Keyboard's held and down sets, which the program fills;
        /// BepInEx's UnityInput reads Unity's input system instead.
        /// </summary>
        public static IInputSystem Current { get; } = new Keyboard();
    }

    /// <summary>The keyboard: keys held, and the keys that went down this frame.</summary>
    public class Keyboard : IInputSystem
    {
        public readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        public readonly HashSet<KeyCode> down = new HashSet<KeyCode>();
        public bool GetKey(KeyCode key) => held.Contains(key) || down.Contains(key);
        public bool GetKeyDown(KeyCode key) => down.Contains(key);
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        readonly string name;
        public ManualLogSource(string name) { this.name = name; }
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        /// <summary>
        /// Printed straight to standard output; BepInEx's log sources hand messages to its
        /// registered listeners, such as its console and log file, instead.
        /// </summary>
        void Log(string level, object data) => System.Console.WriteLine($"[{level}:{name}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public struct KeyboardShortcut
    {
        readonly KeyCode[] modifiers;
        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers => modifiers ?? Array.Empty<KeyCode>();

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers) { MainKey = mainKey; this.modifiers = modifiers; }

        // Written and read as "G" or "G + LeftShift".
        public override string ToString() => string.Join(" + ", Modifiers.Prepend(MainKey));
        public static KeyboardShortcut Parse(string text)
        {
            KeyCode[] keys = text.Split('+').Select(k => Enum.Parse<KeyCode>(k.Trim(), true)).ToArray();
            return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public string Description { get; }
        /// <summary>The value as the settings file holds it.</summary>
        public abstract string ValueText { get; set; }

        protected ConfigEntryBase(ConfigFile file, string section, string key, string description)
        {
            ConfigFile = file; Section = section; Key = key; Description = description;
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;

        internal ConfigEntry(ConfigFile file, string section, string key, T value, string description)
            : base(file, section, key, description) { this.value = value; }

        public T Value
        {
            get => value;
            set { this.value = value; ConfigFile.Changed(); }
        }

        public override string ValueText
        {
            get => value switch
            {
                bool b => b ? "true" : "false",
                float f => f.ToString(CultureInfo.InvariantCulture),
                _ => value?.ToString() ?? string.Empty,
            };
            set => Value = Read(value);
        }

        internal static T Read(string text)
        {
            object v = typeof(T) == typeof(bool) ? bool.Parse(text)
                : typeof(T) == typeof(float) ? float.Parse(text, CultureInfo.InvariantCulture)
                : typeof(T) == typeof(KeyboardShortcut) ? KeyboardShortcut.Parse(text)
                : (object)text;
            return (T)v;
        }
    }

    public class ConfigFile
    {
        readonly string path;
        readonly Dictionary<(string, string), string> inFile = new Dictionary<(string, string), string>();
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public event EventHandler SettingChanged;

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            string section = string.Empty;
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && eq > 0) inFile[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntryBase this[string section, string key] => entries.First(e => e.Section == section && e.Key == key);

        // The file's value when it has a readable one, else the default.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            T value = defaultValue;
            if (inFile.TryGetValue((section, key), out string text))
            {
                try { value = ConfigEntry<T>.Read(text); }
                catch (FormatException) { }
                catch (ArgumentException) { }
            }
            var entry = new ConfigEntry<T>(this, section, key, value, description);
            entries.Add(entry);
            Save();
            return entry;
        }

        internal void Changed()
        {
            Save();
            SettingChanged?.Invoke(this, EventArgs.Empty);
        }

        void Save()
        {
            var text = new StringBuilder();
            foreach (IGrouping<string, ConfigEntryBase> section in entries.GroupBy(e => e.Section))
            {
                text.Append('[').Append(section.Key).AppendLine("]").AppendLine();
                foreach (ConfigEntryBase e in section)
                    text.AppendLine("# " + e.Description).AppendLine($"{e.Key} = {e.ValueText}").AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text.ToString());
        }
    }
}
