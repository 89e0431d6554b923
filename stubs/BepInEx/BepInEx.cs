// Stands in for the BepInEx mod loader: the plug-in base class and attribute, its folders, config
// files in the loader's .cfg format, log sources and the plug-in loading of the chainloader.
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
    public class BepInPlugin : Attribute
    {
        // The version is taken as the loader takes it; nothing here reads it.
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        // Made before Awake, as the loader does, so Awake can read its config and log.
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
            Logger = new ManualLogSource(info.Name);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }

    public static class Paths
    {
        static Paths() => SetGameRoot(Directory.GetCurrentDirectory());

        public static string GameRootPath { get; private set; }
        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");

        // Stand-in: chooses the game folder that the other paths lie in.
        public static void SetGameRoot(string path) => GameRootPath = Path.GetFullPath(path);
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly Dictionary<(string, string), string> _raw = new();
        private readonly Dictionary<(string, string), ConfigEntryBase> _entries = new();

        public ConfigFile(string path, bool saveOnInit)
        {
            ConfigFilePath = path;
            if (File.Exists(path))
            {
                string section = "";
                foreach (string line in File.ReadAllLines(path).Select(l => l.Trim()))
                {
                    if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                    else if (!line.StartsWith("#") && line.IndexOf('=') > 0)
                        _raw[(section, line.Substring(0, line.IndexOf('=')).Trim())] = line.Substring(line.IndexOf('=') + 1).Trim();
                }
            }
            // The loader writes the file at creation only when there is none yet: a save before any
            // Bind would drop the descriptions of the entries already in it.
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            lock (_entries)
            {
                if (_entries.TryGetValue((section, key), out ConfigEntryBase old)) return (ConfigEntry<T>)old;
                var entry = new ConfigEntry<T>(this, defaultValue, description);
                _entries[(section, key)] = entry;
                if (!_raw.TryGetValue((section, key), out string text))
                {
                    Save();
                    return entry;
                }
                try
                {
                    entry.Parse(text);
                }
                catch (Exception)
                {
                    // An unreadable value keeps the default, as the loader does.
                }
                return entry;
            }
        }

        public void Save()
        {
            lock (_entries)
            {
                var text = new StringBuilder();
                foreach (var section in _entries.Keys.Concat(_raw.Keys).Select(k => k.Item1).Distinct().OrderBy(s => s, StringComparer.Ordinal))
                {
                    text.Append('[').Append(section).Append("]\n\n");
                    foreach (var pair in _entries.Where(p => p.Key.Item1 == section))
                        text.Append(pair.Value.Block(pair.Key.Item2));
                    // Entries of the file that nothing has bound are kept.
                    foreach (var pair in _raw.Where(p => p.Key.Item1 == section && !_entries.ContainsKey(p.Key)))
                        text.Append(pair.Key.Item2).Append(" = ").Append(pair.Value).Append("\n\n");
                }
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
                File.WriteAllText(ConfigFilePath, text.ToString());
            }
        }
    }

    public abstract class ConfigEntryBase
    {
        public string Description { get; protected set; }

        // The entry as the loader writes it: description, type, default, then the value.
        internal abstract string Block(string key);

        internal static string Format(object value) => value switch
        {
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value?.ToString() ?? "",
        };
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile _file;
        private T _value;

        internal ConfigEntry(ConfigFile file, T defaultValue, string description)
        {
            _file = file;
            DefaultValue = _value = defaultValue;
            Description = description ?? "";
        }

        public T DefaultValue { get; }

        public T Value
        {
            get => _value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                _file.Save();
            }
        }

        internal void Parse(string text) =>
            _value = (T)(typeof(T).IsEnum ? Enum.Parse(typeof(T), text, true) : Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture));

        internal override string Block(string key) =>
            "## " + Description.Replace("\n", "\n## ") + "\n# Setting type: " + typeof(T).Name + "\n# Default value: " +
            Format(DefaultValue) + "\n" + key + " = " + Format(_value) + "\n\n";
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { Error, Warning, Info, Debug }

    public class ManualLogSource
    {
        // Stand-in: lets the stand-in game and tests watch the log (level, source, text).
        public static event Action<string, string, string> LogWritten;

        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void Log(LogLevel level, object data)
        {
            string text = data?.ToString() ?? "";
            lock (Console.Out)
            {
                Console.Out.WriteLine("[" + level.ToString().PadRight(7) + ":" + SourceName + "] " + text);
                Console.Out.Flush();
            }
            LogWritten?.Invoke(level.ToString(), SourceName, text);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        // Loads every plug-in found in the plug-in folder the way the loader does: one GameObject
        // per plug-in with the plug-in added, so that its Awake runs.
        public static void LoadPlugins()
        {
            if (!Directory.Exists(Paths.PluginPath)) return;
            foreach (string dll in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories))
            {
                string name = Path.GetFileNameWithoutExtension(dll);
                Type[] types;
                try
                {
                    Assembly assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name)
                        ?? Assembly.LoadFrom(dll);
                    types = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException e)
                {
                    types = e.Types.Where(t => t != null).ToArray();
                }
                catch (BadImageFormatException)
                {
                    continue;
                }
                foreach (Type type in types.Where(t => !t.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(t)))
                {
                    BepInPlugin info = type.GetCustomAttribute<BepInPlugin>();
                    if (info == null) continue;
                    new GameObject(info.Name).AddComponent(type);
                }
            }
        }
    }
}
