// Stand-in for BepInEx's configuration (ConfigFile, ConfigDefinition, ConfigDescription,
// ConfigEntryBase, ConfigEntry<T>, KeyboardShortcut): a real .cfg file in BepInEx's text form,
// written on save and read back on Bind/Reload; values set raise SettingChanged.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section, Key).GetHashCode();
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public string Description { get; }
        /// <summary>
        /// A null description becomes empty here. BepInEx's ConfigDescription throws
        /// ArgumentNullException instead.
        /// </summary>
        public ConfigDescription(string description) { Description = description ?? ""; }
        public static ConfigDescription Empty { get; } = new ConfigDescription("");
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public ConfigEntryBase ChangedSetting { get; }
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type type, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Definition = definition;
            SettingType = type;
            DefaultValue = defaultValue;
            Description = description ?? ConfigDescription.Empty;
        }

        public string GetSerializedValue() => ToText(BoxedValue, SettingType);
        /// <summary>
        /// Unreadable text throws here, so only callers such as ConfigFile.Load keep the old value.
        /// BepInEx catches the parse failure inside this method, logs a warning and ignores the
        /// value.
        /// </summary>
        public void SetSerializedValue(string value) => BoxedValue = FromText(value, SettingType);

        internal static string ToText(object value, Type type)
        {
            switch (value)
            {
                case null: return "";
                case bool b: return b ? "true" : "false";
                case string s: return s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");
                case IFormattable f when !type.IsEnum: return f.ToString(null, CultureInfo.InvariantCulture);
                default: return value.ToString();
            }
        }

        internal static object FromText(string text, Type type)
        {
            text = text.Trim();
            if (type == typeof(string))
            {
                var sb = new StringBuilder();
                for (int i = 0; i < text.Length; i++)
                {
                    if (text[i] != '\\' || i + 1 == text.Length) { sb.Append(text[i]); continue; }
                    char c = text[++i];
                    sb.Append(c == 'n' ? '\n' : c == 'r' ? '\r' : c == 't' ? '\t' : c);
                }
                return sb.ToString();
            }
            if (type == typeof(bool)) return bool.Parse(text);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(text);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        protected void OnSettingChanged(object sender) => ConfigFile.OnSettingChanged(this);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description)
        {
            _value = defaultValue;
        }

        public T Value
        {
            get => _value;
            set
            {
                if (Equals(_value, value)) return;
                _value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                OnSettingChanged(this);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
        public override string ToString() => $"{Definition} = {GetSerializedValue()}";
    }

    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly List<ConfigDefinition> _order = new List<ConfigDefinition>();
        private Dictionary<ConfigDefinition, string> _fileValues = new Dictionary<ConfigDefinition, string>();
        private readonly BepInPlugin _owner;
        private bool _reloading;

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public int Count => _entries.Count;
        public ICollection<ConfigDefinition> Keys => _order.ToList();
        public ConfigEntryBase this[ConfigDefinition key] => _entries[key];
        public ConfigEntryBase this[string section, string key] => _entries[new ConfigDefinition(section, key)];
        public bool ContainsKey(ConfigDefinition key) => _entries.ContainsKey(key);
        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() =>
            _order.Select(d => new KeyValuePair<ConfigDefinition, ConfigEntryBase>(d, _entries[d])).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            // No check is made that T is a supported setting type, so such a type only fails later
            // when its text is parsed. BepInEx's Bind throws ArgumentException up front for types
            // its converter cannot handle.
            var def = new ConfigDefinition(section, key);
            if (_entries.TryGetValue(def, out var existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, def, defaultValue, configDescription);
            _entries[def] = entry;
            _order.Add(def);
            if (_fileValues.TryGetValue(def, out var text)) Load(entry, text);
            if (SaveOnConfigSet) Save();
            return entry;
        }

        // A value the file holds wins; an unreadable one leaves the default.
        private void Load(ConfigEntryBase entry, string text)
        {
            try { entry.SetSerializedValue(text); }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is InvalidCastException || e is OverflowException)
            {
                StandIn.Log.Write($"[Warning:BepInEx] Config value of {entry.Definition} is invalid ({text}); using the default");
            }
        }

        /// <summary>Re-reads the file; entries it holds take its values (raising SettingChanged if they differ).</summary>
        public void Reload()
        {
            var values = new Dictionary<ConfigDefinition, string>();
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                values[new ConfigDefinition(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
            _fileValues = values;
            _reloading = true;
            try { foreach (var def in _order) if (values.TryGetValue(def, out var text)) Load(_entries[def], text); }
            finally { _reloading = false; }
        }

        /// <summary>Writes every bound entry (and values the file held for keys not bound) in BepInEx's form.</summary>
        public void Save()
        {
            var sb = new StringBuilder();
            if (_owner != null)
            {
                sb.Append("## Settings file was created by plugin ").Append(_owner.Name).Append(" v").Append(_owner.Version).Append('\n');
                sb.Append("## Plugin GUID: ").Append(_owner.GUID).Append("\n\n");
            }
            var orphans = _fileValues.Keys.Where(d => !_entries.ContainsKey(d)).ToList();
            foreach (var section in _order.Concat(orphans).Select(d => d.Section).Distinct().OrderBy(s => s, StringComparer.Ordinal))
            {
                sb.Append('[').Append(section).Append("]\n\n");
                foreach (var def in _order.Where(d => d.Section == section))
                {
                    var e = _entries[def];
                    foreach (var line in e.Description.Description.Replace("\r", "").Split('\n'))
                        if (line.Length > 0) sb.Append("## ").Append(line).Append('\n');
                    sb.Append("# Setting type: ").Append(e.SettingType.Name).Append('\n');
                    sb.Append("# Default value: ").Append(ConfigEntryBase.ToText(e.DefaultValue, e.SettingType)).Append('\n');
                    if (e.SettingType.IsEnum) sb.Append("# Acceptable values: ").Append(string.Join(", ", Enum.GetNames(e.SettingType))).Append('\n');
                    sb.Append(def.Key).Append(" = ").Append(e.GetSerializedValue()).Append("\n\n");
                }
                foreach (var def in orphans.Where(d => d.Section == section))
                    sb.Append(def.Key).Append(" = ").Append(_fileValues[def]).Append("\n\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString(), new UTF8Encoding(false));
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
            if (SaveOnConfigSet && !_reloading) Save();
        }
    }

    public struct KeyboardShortcut : IEquatable<KeyboardShortcut>
    {
        private readonly KeyCode[] _modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            _modifiers = modifiers == null ? Array.Empty<KeyCode>() : modifiers.Where(k => k != KeyCode.None && k != mainKey).Distinct().ToArray();
        }

        public static readonly KeyboardShortcut Empty = new KeyboardShortcut(KeyCode.None);
        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers => _modifiers ?? Array.Empty<KeyCode>();

        /// <summary>"B", "LeftShift + B"; the last key is the main one. "None" or "" is Empty.</summary>
        public static KeyboardShortcut Deserialize(string text)
        {
            // An unknown key name throws from Enum.Parse here. BepInEx's Deserialize catches the
            // failure, logs an error and returns Empty.
            var keys = (text ?? "").Split('+').Select(s => s.Trim()).Where(s => s.Length > 0)
                .Select(s => (KeyCode)Enum.Parse(typeof(KeyCode), s, true)).ToArray();
            return keys.Length == 0 ? Empty : new KeyboardShortcut(keys[keys.Length - 1], keys.Take(keys.Length - 1).ToArray());
        }

        public string Serialize() => ToString();
        public override string ToString() => MainKey == KeyCode.None ? "None" : string.Join(" + ", Modifiers.Select(k => k.ToString()).Append(MainKey.ToString()));

        public bool Equals(KeyboardShortcut other) => MainKey == other.MainKey && Modifiers.OrderBy(k => k).SequenceEqual(other.Modifiers.OrderBy(k => k));
        public override bool Equals(object obj) => obj is KeyboardShortcut k && Equals(k);
        public override int GetHashCode() => (int)MainKey;
        public static bool operator ==(KeyboardShortcut a, KeyboardShortcut b) => a.Equals(b);
        public static bool operator !=(KeyboardShortcut a, KeyboardShortcut b) => !a.Equals(b);
    }
}
