// Stand-in for BepInEx.Configuration: settings bound into a ConfigFile, kept in a .cfg text file in
// BepInEx's layout (read back on Bind, written on every bind and change), SettingChanged raised when a
// value changes, ranges clamped, and the keyboard shortcut type with its text form.
using System;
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
        /// <summary>
        /// No check is made on the names here. BepInEx's ConfigDefinition throws an
        /// ArgumentException when a section or key holds a character such as '=', '[', ']', a quote
        /// or a newline, or when it starts or ends with whitespace.
        /// </summary>
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public bool Equals(ConfigDefinition o) => o != null && o.Section == Section && o.Key == Key;
        public override bool Equals(object o) => Equals(o as ConfigDefinition);
        public override int GetHashCode() => (Section, Key).GetHashCode();
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description; AcceptableValues = acceptableValues; Tags = tags ?? new object[0];
        }
    }

    public abstract class AcceptableValueBase
    {
        public Type ValueType { get; }
        protected AcceptableValueBase(Type valueType) { ValueType = valueType; }
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        /// <summary>
        /// Any pair of bounds is accepted here, unlike BepInEx, which throws an ArgumentException
        /// unless the minimum is lower than the maximum.
        /// </summary>
        public AcceptableValueRange(T min, T max) : base(typeof(T)) { MinValue = min; MaxValue = max; }
        public override object Clamp(object value)
        {
            T v = (T)value;
            return v.CompareTo(MinValue) < 0 ? MinValue : v.CompareTo(MaxValue) > 0 ? MaxValue : v;
        }
        public override string ToDescriptionString() => "# Acceptable value range: From " + TomlTypeConverter.ToText(MinValue) + " to " + TomlTypeConverter.ToText(MaxValue);
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public T[] AcceptableValues { get; }
        /// <summary>
        /// An empty or null list is accepted here. BepInEx throws when no acceptable value is
        /// given, so it never reaches Clamp with nothing to fall back to.
        /// </summary>
        public AcceptableValueList(params T[] values) : base(typeof(T)) { AcceptableValues = values; }
        public override object Clamp(object value) => AcceptableValues.Contains((T)value) ? value : AcceptableValues[0];
        public override string ToDescriptionString() => "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(v => TomlTypeConverter.ToText(v)));
    }

    public class SettingChangedEventArgs : EventArgs
    {
        public ConfigEntryBase ChangedSetting { get; }
        public SettingChangedEventArgs(ConfigEntryBase changed) { ChangedSetting = changed; }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile file, ConfigDefinition def, Type type, object defaultValue, ConfigDescription desc)
        {
            ConfigFile = file; Definition = def; SettingType = type; DefaultValue = defaultValue; Description = desc ?? new ConfigDescription("");
        }

        public string GetSerializedValue() => TomlTypeConverter.ToText(BoxedValue);
        public void SetSerializedValue(string text)
        {
            // A value that can't be parsed is dropped silently here, and the setting keeps its
            // current value. BepInEx also drops it, but it logs a warning that names the setting
            // and the text it could not read.
            try { BoxedValue = TomlTypeConverter.FromText(text, SettingType); }
            catch (Exception) { }
        }

        protected object ClampValue(object value) => Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T m_value;
        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile file, ConfigDefinition def, T defaultValue, ConfigDescription desc)
            : base(file, def, typeof(T), defaultValue, desc)
        {
            m_value = (T)ClampValue(defaultValue);
        }

        public T Value
        {
            get => m_value;
            set
            {
                value = (T)ClampValue(value);
                if (Equals(m_value, value)) return;
                m_value = value;
                SettingChanged?.Invoke(this, new SettingChangedEventArgs(this));
                ConfigFile.Changed(this);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> m_entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> m_orphans = new Dictionary<ConfigDefinition, string>();
        private readonly BepInPlugin m_owner;
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; }
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigFile(string path, bool saveOnInit, BepInPlugin owner = null)
        {
            ConfigFilePath = path;
            m_owner = owner;
            SaveOnConfigSet = true;
            Reload();
            if (saveOnInit) Save();
        }

        public ICollection<ConfigDefinition> Keys => m_entries.Keys.ToList();
        public int Count => m_entries.Count;
        public ConfigEntryBase this[ConfigDefinition key] => m_entries[key];
        public ConfigEntryBase this[string section, string key] => m_entries[new ConfigDefinition(section, key)];
        public bool ContainsKey(ConfigDefinition key) => m_entries.ContainsKey(key);

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description = null)
            => Bind(new ConfigDefinition(section, key), defaultValue, description);
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));
        /// <summary>
        /// Every T is bound here. BepInEx's Bind throws an ArgumentException for a type its
        /// TomlTypeConverter has no converter for.
        /// </summary>
        public ConfigEntry<T> Bind<T>(ConfigDefinition def, T defaultValue, ConfigDescription description = null)
        {
            if (m_entries.TryGetValue(def, out ConfigEntryBase had)) return (ConfigEntry<T>)had;
            ConfigEntry<T> entry = new ConfigEntry<T>(this, def, defaultValue, description);
            m_entries[def] = entry;
            if (m_orphans.TryGetValue(def, out string text)) { entry.SetSerializedValue(text); m_orphans.Remove(def); }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
        {
            entry = m_entries.TryGetValue(new ConfigDefinition(section, key), out ConfigEntryBase e) ? e as ConfigEntry<T> : null;
            return entry != null;
        }

        internal void Changed(ConfigEntryBase entry)
        {
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
            if (SaveOnConfigSet) Save();
        }

        public void Reload()
        {
            if (!File.Exists(ConfigFilePath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                ConfigDefinition def = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                string value = line.Substring(eq + 1).Trim();
                if (m_entries.TryGetValue(def, out ConfigEntryBase e)) e.SetSerializedValue(value);
                else m_orphans[def] = value;
            }
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            StringBuilder sb = new StringBuilder();
            if (m_owner != null)
                sb.AppendLine("## Settings file was created by plugin " + m_owner.Name + " v" + m_owner.Version).AppendLine("## Plugin GUID: " + m_owner.GUID).AppendLine();
            var all = m_entries.Select(kv => (kv.Key, entry: kv.Value, text: kv.Value.GetSerializedValue()))
                .Concat(m_orphans.Select(kv => (kv.Key, entry: (ConfigEntryBase)null, text: kv.Value)));
            foreach (var group in all.GroupBy(e => e.Key.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.AppendLine("[" + group.Key + "]").AppendLine();
                foreach (var (def, entry, text) in group)
                {
                    if (entry != null)
                    {
                        if (!string.IsNullOrEmpty(entry.Description.Description))
                            sb.AppendLine("## " + entry.Description.Description.Replace("\n", "\n## "));
                        sb.AppendLine("# Setting type: " + entry.SettingType.Name);
                        sb.AppendLine("# Default value: " + TomlTypeConverter.ToText(entry.DefaultValue));
                        if (entry.Description.AcceptableValues != null) sb.AppendLine(entry.Description.AcceptableValues.ToDescriptionString());
                        else if (entry.SettingType.IsEnum) sb.AppendLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(entry.SettingType)));
                    }
                    sb.AppendLine(def.Key + " = " + text).AppendLine();
                }
            }
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }

    /// <summary>How settings are written as text and read back.</summary>
    public static class TomlTypeConverter
    {
        public static string ToText(object v) => v switch
        {
            null => "",
            bool b => b ? "true" : "false",
            float f => f.ToString("R", CultureInfo.InvariantCulture),
            double d => d.ToString("R", CultureInfo.InvariantCulture),
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            Vector3 p => "{\"x\":" + ToText(p.x) + ",\"y\":" + ToText(p.y) + ",\"z\":" + ToText(p.z) + "}",
            _ => v.ToString(),
        };

        public static object FromText(string text, Type type)
        {
            // Strings are stored and read back exactly as written in this stub. BepInEx escapes
            // backslashes, quotes and control characters on save and unescapes them on load.
            if (type == typeof(string)) return text;
            if (type == typeof(bool)) return bool.Parse(text);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(text);
            // A Vector3 is written by ToText but can't be read back here, because
            // Convert.ChangeType throws and SetSerializedValue swallows the error. The setting
            // therefore keeps its default after a reload. BepInEx reads such values back through
            // Unity's JsonUtility.
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }

    public struct KeyboardShortcut
    {
        private readonly KeyCode[] m_keys;
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut(KeyCode.None);
        /// <summary>
        /// The modifiers are kept as given, including repeats and the main key itself. BepInEx's
        /// KeyboardShortcut sanitises them, dropping repeats and the main key from the modifier
        /// list.
        /// </summary>
        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers) { m_keys = new[] { mainKey }.Concat(modifiers).ToArray(); }
        public KeyCode MainKey => m_keys != null && m_keys.Length > 0 ? m_keys[0] : KeyCode.None;
        public IEnumerable<KeyCode> Modifiers => m_keys?.Skip(1) ?? Enumerable.Empty<KeyCode>();
        /// <summary>The main key is down and every modifier held.</summary>
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && Modifiers.All(Input.GetKey);
        public override string ToString() => MainKey == KeyCode.None ? "None" : string.Join(" + ", m_keys);
        public static KeyboardShortcut Deserialize(string text)
        {
            try
            {
                KeyCode[] keys = text.Split(new[] { ' ', '+', ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k, true)).ToArray();
                return keys.Length == 0 ? Empty : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
            }
            catch (ArgumentException) { return Empty; }
        }
        public override bool Equals(object o) => o is KeyboardShortcut k && k.m_keys.SequenceEqual(m_keys ?? new KeyCode[0]) ;
        public override int GetHashCode() => MainKey.GetHashCode();
    }
}
