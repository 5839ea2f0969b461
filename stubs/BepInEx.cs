/*
 * Small working replacement for the BepInEx mod loader, which is not on these machines: the plugin
 * attribute, the plugin base class with its logger, and the configuration file that the plug-in
 * binds its settings to. The file lives at BepInEx/config/<GUID>.cfg under the working directory,
 * holds each setting under its [section] with its description, and is read once when the plugin is
 * created and written whenever a setting is bound or changed.
 */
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
    /// Names a plugin class: its unique id, display name and version.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }
    }

    /// <summary>
    /// Base of a plugin: a script with a logger named after the plugin and its own config file.
    /// </summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", info.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// Writes a plugin's log lines to the console.
    /// </summary>
    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public void LogInfo(object data) => Console.WriteLine($"[Info   :{SourceName}] {data}");

        public void LogDebug(object data) => Console.WriteLine($"[Debug  :{SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// A settings file of [section] headers and "key = value" lines, with "#" comment lines.
    /// </summary>
    public class ConfigFile
    {
        private readonly Dictionary<(string, string), string> _fileValues = new();
        private readonly List<ConfigEntryBase> _entries = new();

        public string ConfigFilePath { get; }

        /// <summary>
        /// Raised after a bound setting's value changes.
        /// </summary>
        public event EventHandler SettingChanged;

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            if (!File.Exists(configPath)) return;

            string section = "";
            foreach (string raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                int split = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                    section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && split > 0)
                    _fileValues[(section, line.Substring(0, split).Trim())] = line.Substring(split + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        /// <summary>
        /// Binds a setting: the value already in the file if it reads as a T, else the default.
        /// Binding the same section and key again returns the same entry.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            ConfigEntry<T> entry = _entries.OfType<ConfigEntry<T>>().FirstOrDefault(e => e.Section == section && e.Key == key);
            if (entry != null) return entry;

            entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            if (_fileValues.TryGetValue((section, key), out string text))
                entry.SetSerializedValue(text);
            _entries.Add(entry);
            Save();
            return entry;
        }

        /// <summary>
        /// Writes every bound setting, grouped by section in the order they were bound.
        /// </summary>
        public void Save()
        {
            StringBuilder sb = new();
            foreach (IGrouping<string, ConfigEntryBase> group in _entries.GroupBy(e => e.Section))
            {
                sb.AppendLine($"[{group.Key}]").AppendLine();
                foreach (ConfigEntryBase e in group)
                {
                    sb.AppendLine($"## {e.Description.Description}");
                    sb.AppendLine($"# Setting type: {e.SettingType.Name}");
                    sb.AppendLine($"# Default value: {e.DefaultText}");
                    if (e.Description.AcceptableValues != null)
                        sb.AppendLine($"# {e.Description.AcceptableValues.ToDescriptionString()}");
                    sb.AppendLine($"{e.Key} = {e.GetSerializedValue()}").AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        internal void OnSettingChanged()
        {
            Save();
            SettingChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// A setting's description and, optionally, the values it accepts.
    /// </summary>
    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
    }

    /// <summary>
    /// A rule that brings a value into the accepted set.
    /// </summary>
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);

        public abstract string ToDescriptionString();
    }

    /// <summary>
    /// Accepts values from MinValue to MaxValue; others are clamped to the nearer end.
    /// </summary>
    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override string ToDescriptionString() => $"Acceptable value range: From {MinValue} to {MaxValue}";
    }

    /// <summary>
    /// The untyped part of a bound setting, and the text form of the setting types.
    /// </summary>
    public abstract class ConfigEntryBase
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }
        public abstract Type SettingType { get; }
        internal string DefaultText { get; set; }

        protected ConfigEntryBase(string section, string key, ConfigDescription description)
        {
            Section = section;
            Key = key;
            Description = description;
        }

        public abstract string GetSerializedValue();

        public abstract void SetSerializedValue(string value);

        protected static string ToText(object value)
        {
            return value switch
            {
                bool b => b ? "true" : "false",
                IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
                _ => value?.ToString() ?? ""
            };
        }

        protected static object FromText(string text, Type type)
        {
            if (type == typeof(string)) return text;
            if (type.IsEnum) return Enum.Parse(type, text, true);
            if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(text);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// A bound setting of type T.
    /// </summary>
    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile _file;
        private T _value;

        public T DefaultValue { get; }
        public override Type SettingType => typeof(T);

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(section, key, description)
        {
            _file = file;
            DefaultValue = defaultValue;
            DefaultText = ToText(defaultValue);
            _value = Accept(defaultValue);
        }

        /// <summary>
        /// Setting a different value clamps it, saves the file and raises SettingChanged.
        /// </summary>
        public T Value
        {
            get => _value;
            set
            {
                T accepted = Accept(value);
                if (ToText(accepted) == ToText(_value)) return;
                _value = accepted;
                _file.OnSettingChanged();
            }
        }

        public override string GetSerializedValue() => ToText(_value);

        /// <summary>
        /// Sets the value from its text form; text that does not read as a T keeps the current value.
        /// </summary>
        public override void SetSerializedValue(string value)
        {
            try
            {
                Value = (T)FromText(value, typeof(T));
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException || e is InvalidCastException)
            {
                Console.WriteLine($"[Warning:BepInEx] {Section}.{Key}: '{value}' is not a {typeof(T).Name}; kept {ToText(_value)}");
            }
        }

        private T Accept(T value)
        {
            return Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
        }
    }

    /// <summary>
    /// A main key with the modifier keys that must be held with it, written as "Key + Modifier".
    /// </summary>
    public struct KeyboardShortcut
    {
        public KeyCode MainKey { get; }
        public KeyCode[] Modifiers { get; }

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            Modifiers = modifiers;
        }

        /// <summary>
        /// True in a frame where the main key is pressed while every modifier is held.
        /// </summary>
        public bool IsDown()
        {
            return MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && Modifiers.All(Input.GetKey);
        }

        public override string ToString()
        {
            return MainKey == KeyCode.None ? "None" : string.Join(" + ", new[] { MainKey }.Concat(Modifiers ?? Array.Empty<KeyCode>()));
        }

        public static KeyboardShortcut Deserialize(string text)
        {
            KeyCode[] keys = text.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(k => Enum.Parse<KeyCode>(k, true)).ToArray();
            return keys.Length == 0 ? new KeyboardShortcut(KeyCode.None) : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }
    }
}
