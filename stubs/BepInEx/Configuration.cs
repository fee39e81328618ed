// Stand-in for BepInEx's settings file: bound entries, their ranges and descriptions, and hotkeys.
// BepInEx cannot run here; the file is plain text, a [Section] then each entry's description,
// default, range and "Key = value".
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        // Values read from the file, by "Section.Key".
        private readonly Dictionary<string, string> saved = new Dictionary<string, string>();
        private readonly bool saveOnInit;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            this.saveOnInit = saveOnInit;
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (line.Length > 0 && !line.StartsWith("#") && line.Contains("="))
                {
                    int eq = line.IndexOf('=');
                    saved[section + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        // The same section and key give the same entry; a value saved in the file wins over the
        // default.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            ConfigEntryBase found = entries.FirstOrDefault(e => e.Section == section && e.Key == key);
            if (found != null) return (ConfigEntry<T>)found;
            ConfigEntry<T> entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            if (saved.TryGetValue(section + "." + key, out string text))
            {
                try { entry.SetValue((T)ConfigEntryBase.Read(text, typeof(T)), false); }
                catch (Exception) { }
            }
            entries.Add(entry);
            if (saveOnInit) Save();
            return entry;
        }

        public void Save()
        {
            StringBuilder sb = new StringBuilder();
            foreach (var group in entries.GroupBy(e => e.Section))
            {
                sb.Append('[').Append(group.Key).Append("]\n");
                foreach (ConfigEntryBase e in group)
                {
                    sb.Append("\n## ").Append(e.Description.Description).Append('\n');
                    sb.Append("# Default value: ").Append(ConfigEntryBase.Write(e.DefaultValue)).Append('\n');
                    if (e.Description.AcceptableValues != null)
                        sb.Append("# ").Append(e.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                    sb.Append(e.Key).Append(" = ").Append(ConfigEntryBase.Write(e.BoxedValue)).Append('\n');
                }
                sb.Append('\n');
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, string section, string key, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Section = section;
            Key = key;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription("");
        }

        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public object DefaultValue { get; }
        public ConfigDescription Description { get; }
        /// <summary>
        /// BepInEx's BoxedValue can also be set; here it is read-only, so a value changes only
        /// through Value or the saved file.
        /// </summary>
        public abstract object BoxedValue { get; }

        internal static string Write(object value) =>
            value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);

        internal static object Read(string text, Type type) =>
            type == typeof(KeyboardShortcut) ? KeyboardShortcut.Deserialize(text)
            : type.IsEnum ? Enum.Parse(type, text, true)
            : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile configFile, string section, string key, T defaultValue, ConfigDescription description)
            : base(configFile, section, key, defaultValue, description)
        {
            SetValue(defaultValue, false);
        }

        public event EventHandler SettingChanged;

        // Clamped to the entry's range; a change is saved and raises SettingChanged.
        public T Value
        {
            get => value;
            set => SetValue(value, true);
        }

        public override object BoxedValue => value;

        internal void SetValue(T newValue, bool save)
        {
            if (Description.AcceptableValues != null) newValue = (T)Description.AcceptableValues.Clamp(newValue);
            if (EqualityComparer<T>.Default.Equals(value, newValue)) return;
            value = newValue;
            if (!save) return;
            ConfigFile.Save();
            SettingChanged?.Invoke(this, EventArgs.Empty);
        }
    }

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

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// BepInEx throws when the minimum is not below the maximum; this stub accepts any pair,
        /// and Clamp then tests the minimum first.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;

        public override string ToDescriptionString() =>
            "Acceptable value range: From " + ConfigEntryBase.Write(MinValue) + " to " + ConfigEntryBase.Write(MaxValue);
    }

    // Written as its keys joined by " + ", modifiers first.
    public struct KeyboardShortcut
    {
        private readonly KeyCode[] modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            this.modifiers = modifiers;
        }

        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers => modifiers ?? new KeyCode[0];

        // The main key went down this frame while every modifier is held.
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && Modifiers.All(Input.GetKey);

        /// <summary>
        /// BepInEx writes the main key first; this stub writes it last, and Deserialize takes the
        /// last key as the main one, so their files differ.
        /// </summary>
        public override string ToString() => string.Join(" + ", Modifiers.Append(MainKey));

        public static KeyboardShortcut Deserialize(string text)
        {
            // Text that is not a key name throws here, where BepInEx logs the error and returns an
            // empty shortcut; Bind's catch then keeps the default.
            KeyCode[] keys = text.Split('+').Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k.Trim(), true)).ToArray();
            return new KeyboardShortcut(keys.Last(), keys.Take(keys.Length - 1).ToArray());
        }
    }
}
