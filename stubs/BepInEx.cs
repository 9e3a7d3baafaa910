/*
 * Stand-in for the BepInEx mod loader, which no registry serves: a small working replacement with
 * only the members that the plug-in and the example host call. A plug-in is a MonoBehaviour whose
 * BepInPlugin attribute names it; it gets a log source writing to standard output and a settings
 * file at GAME_FOLDER/BepInEx/config/<guid>.cfg, really written and read back. ThreadingHelper
 * queues actions from any thread for the host to run on its main thread once a frame.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
            Version = version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public static class Paths
    {
        /// <summary>
        /// The game's folder, set by the host before it loads a plug-in; the current folder by
        /// default.
        /// </summary>
        public static string GameRootPath { get; set; } = Environment.CurrentDirectory;
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.GameRootPath, "BepInEx", "config", info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    public sealed class ThreadingHelper
    {
        private readonly ConcurrentQueue<Action> _queue = new ConcurrentQueue<Action>();

        public static ThreadingHelper Instance { get; } = new ThreadingHelper();

        public void StartSyncInvoke(Action action)
        {
            _queue.Enqueue(action);
        }

        /// <summary>
        /// Called by the host on its main thread once a frame: runs every queued action.
        /// </summary>
        public void Update()
        {
            while (_queue.TryDequeue(out Action action))
            {
                action();
            }
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string _sourceName;

        public ManualLogSource(string sourceName)
        {
            _sourceName = sourceName;
        }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        private void Log(string level, object data)
        {
            Console.WriteLine($"[{level,-7}:{_sourceName}] {data}");
        }
    }
}

namespace BepInEx.Configuration
{
    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting)
        {
            ChangedSetting = changedSetting;
        }

        public ConfigEntryBase ChangedSetting { get; }
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigEntryBase(string section, string key, string description)
        {
            Section = section;
            Key = key;
            Description = description;
        }

        internal string Section { get; }
        internal string Key { get; }
        internal string Description { get; }

        /// <summary>
        /// Sets the value from its text in the file; text that can't be read leaves it as it was.
        /// </summary>
        internal abstract void SetSerializedValue(string text);
        internal abstract string GetSerializedValue();

        /// <summary>
        /// Reads a value from its text in the file; text that can't be read gives false.
        /// </summary>
        internal static bool TryDeserialize<T>(string text, out T value)
        {
            try
            {
                value = (T)Deserialize(typeof(T), text);
                return true;
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException)
            {
                value = default;
                return false;
            }
        }

        // Bools are written as true/false, flag enums as "Meadows, Swamp"; in strings, backslashes
        // and line breaks are escaped so that the value stays on its line.
        private protected static string Serialize(object value)
        {
            switch (value)
            {
                case bool b:
                    return b ? "true" : "false";
                case string s:
                    return s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r");
                default:
                    return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }

        private static object Deserialize(Type type, string text)
        {
            if (type == typeof(string))
            {
                return Regex.Unescape(text);
            }
            if (type.IsEnum)
            {
                return Enum.Parse(type, text, true);
            }
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile _file;
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
            : base(section, key, description)
        {
            _file = file;
            _value = defaultValue;
        }

        public T Value
        {
            get => _value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value))
                {
                    return;
                }
                _value = value;
                _file.OnSettingChanged(this);
            }
        }

        internal override void SetSerializedValue(string text)
        {
            if (TryDeserialize(text, out T value))
            {
                Value = value;
            }
        }

        internal override string GetSerializedValue() => Serialize(_value);
    }

    public sealed class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        /// <summary>
        /// The values last read from the file, by section and key, for entries bound later.
        /// </summary>
        private Dictionary<(string, string), string> _fileValues = new Dictionary<(string, string), string>();

        public ConfigFile(string configPath)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            if (File.Exists(ConfigFilePath))
            {
                _fileValues = ReadFile();
            }
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        /// <summary>
        /// Binding a key already bound gives the same entry; a new entry starts from the file's
        /// value when the file has a readable one, without a change being raised, and the file is
        /// saved with it.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            ConfigEntryBase known = _entries.FirstOrDefault(e => e.Section == section && e.Key == key);
            if (known != null)
            {
                return (ConfigEntry<T>)known;
            }
            if (!_fileValues.TryGetValue((section, key), out string text) || !ConfigEntryBase.TryDeserialize(text, out T value))
            {
                value = defaultValue;
            }
            var entry = new ConfigEntry<T>(this, section, key, value, description);
            _entries.Add(entry);
            if (SaveOnConfigSet)
            {
                Save();
            }
            return entry;
        }

        /// <summary>
        /// Reads the file again and sets each bound entry whose value there differs.
        /// </summary>
        public void Reload()
        {
            _fileValues = ReadFile();
            foreach (ConfigEntryBase entry in _entries)
            {
                if (_fileValues.TryGetValue((entry.Section, entry.Key), out string text))
                {
                    entry.SetSerializedValue(text);
                }
            }
        }

        public void Save()
        {
            var text = new StringBuilder();
            foreach (IGrouping<string, ConfigEntryBase> section in _entries.GroupBy(e => e.Section))
            {
                text.Append('[').Append(section.Key).AppendLine("]").AppendLine();
                foreach (ConfigEntryBase entry in section)
                {
                    text.Append("## ").AppendLine(entry.Description);
                    text.Append(entry.Key).Append(" = ").AppendLine(entry.GetSerializedValue()).AppendLine();
                }
            }
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        /// <summary>
        /// Saves first, then raises SettingChanged, so handlers see the file as saved.
        /// </summary>
        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            if (SaveOnConfigSet)
            {
                Save();
            }
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
        }

        private Dictionary<(string, string), string> ReadFile()
        {
            var values = new Dictionary<(string, string), string>();
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int equals = line.IndexOf('=');
                if (line.StartsWith("#", StringComparison.Ordinal) || equals < 0)
                {
                    continue;
                }
                values[(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
            }
            return values;
        }
    }
}
