// Stand-in for BepInEx 5's configuration: a plug-in's settings, kept in <config>/<GUID>.cfg as
// "[Section]" and "Key = value" lines, with their descriptions, limits and text conversion.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }

        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public bool Equals(ConfigDefinition other)
        {
            return other != null && Section == other.Section && Key == other.Key;
        }

        public override bool Equals(object obj) { return Equals(obj as ConfigDefinition); }
        public override int GetHashCode() { return HashCode.Combine(Section, Key); }
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }
    }

    public abstract class AcceptableValueBase
    {
        public abstract bool IsValid(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        /// <summary>
        /// BepInEx refuses a null bound or a minimum that is not below the maximum; this stub takes
        /// any pair.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override bool IsValid(object value)
        {
            return value is T v && v.CompareTo(MinValue) >= 0 && v.CompareTo(MaxValue) <= 0;
        }
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public T[] AcceptableValues { get; }

        public AcceptableValueList(params T[] acceptableValues)
        {
            AcceptableValues = acceptableValues;
        }

        public override bool IsValid(object value)
        {
            return value is T v && AcceptableValues.Contains(v);
        }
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
            Description = description ?? new ConfigDescription("");
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T m_value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description)
        {
            m_value = defaultValue;
        }

        public T Value
        {
            get { return m_value; }
            // Unlike BepInEx, this setter neither clamps to the acceptable values nor skips an
            // unchanged value, and raises no change event. It also writes the whole file on every
            // set, where BepInEx saves only when SaveOnConfigSet is on.
            set
            {
                m_value = value;
                ConfigFile.Save();
            }
        }

        public override object BoxedValue
        {
            get { return m_value; }
            set { Value = (T)value; }
        }
    }

    // Derived from the dictionary, as the real one exposes it, so a reader can list every entry.
    public class ConfigFile : Dictionary<ConfigDefinition, ConfigEntryBase>
    {
        private readonly string m_path;
        // Values saved in the file for settings that have not been bound yet.
        private readonly Dictionary<ConfigDefinition, string> m_saved = new Dictionary<ConfigDefinition, string>();

        public ConfigFile(string path)
        {
            m_path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (line.Length > 0 && !line.StartsWith("#") && line.Contains('='))
                {
                    int eq = line.IndexOf('=');
                    m_saved[new ConfigDefinition(section, line.Substring(0, eq).Trim())] = Unescape(line.Substring(eq + 1).Trim());
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        /// <summary>
        /// BepInEx throws when T has no text converter; this stub binds such a setting and Save
        /// leaves it out of the file.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            ConfigDefinition definition = new ConfigDefinition(section, key);
            if (TryGetValue(definition, out ConfigEntryBase bound)) return (ConfigEntry<T>)bound;
            ConfigEntry<T> entry = new ConfigEntry<T>(this, definition, defaultValue, description);
            // A saved value that no longer reads, or is out of bounds, falls back to the default.
            if (m_saved.TryGetValue(definition, out string text))
            {
                try
                {
                    object value = TomlTypeConverter.ConvertToValue(text, typeof(T));
                    // For a saved value outside the acceptable values, BepInEx clamps it, or takes
                    // the first value of a list, where this stub keeps the default.
                    if (entry.Description.AcceptableValues == null || entry.Description.AcceptableValues.IsValid(value))
                        entry.BoxedValue = value;
                }
                catch (Exception) { }
            }
            this[definition] = entry;
            Save();
            return entry;
        }

        public void Save()
        {
            StringBuilder text = new StringBuilder();
            foreach (IGrouping<string, ConfigEntryBase> section in Values.GroupBy(e => e.Definition.Section))
            {
                text.Append('[').Append(section.Key).Append("]\n");
                // A type with no text form is kept in memory only.
                foreach (ConfigEntryBase entry in section.Where(e => TomlTypeConverter.CanConvert(e.SettingType)))
                {
                    if (entry.Description.Description.Length > 0)
                        text.Append("# ").Append(entry.Description.Description.Replace("\n", " ")).Append('\n');
                    text.Append(entry.Definition.Key).Append(" = ")
                        .Append(Escape(TomlTypeConverter.ConvertToString(entry.BoxedValue, entry.SettingType))).Append('\n');
                }
                text.Append('\n');
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(m_path)));
            File.WriteAllText(m_path, text.ToString());
        }

        // One setting a line, so line breaks inside a value are written as \n.
        private static string Escape(string value)
        {
            return value.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r");
        }

        private static string Unescape(string value)
        {
            StringBuilder text = new StringBuilder();
            for (int i = 0; i < value.Length; i++)
            {
                if (value[i] != '\\' || i + 1 == value.Length) { text.Append(value[i]); continue; }
                char next = value[++i];
                text.Append(next == 'n' ? '\n' : next == 'r' ? '\r' : next);
            }
            return text.ToString();
        }
    }

    public static class TomlTypeConverter
    {
        private static readonly Type[] Numbers =
        {
            typeof(int), typeof(long), typeof(short), typeof(byte), typeof(sbyte),
            typeof(uint), typeof(ulong), typeof(ushort), typeof(float), typeof(double)
        };

        /// <summary>
        /// BepInEx also converts decimal and Unity's Color, vector and quaternion types, which this
        /// stub treats as having no text form.
        /// </summary>
        public static bool CanConvert(Type type)
        {
            return type == typeof(string) || type == typeof(bool) || type.IsEnum
                || type == typeof(KeyboardShortcut) || Numbers.Contains(type);
        }

        public static object ConvertToValue(string value, Type valueType)
        {
            if (!CanConvert(valueType)) throw new InvalidOperationException("Cannot convert to type " + valueType.Name);
            if (valueType == typeof(string)) return value;
            if (valueType == typeof(bool)) return bool.Parse(value);
            if (valueType.IsEnum) return Enum.Parse(valueType, value, true);
            if (valueType == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(value);
            return Convert.ChangeType(value, valueType, CultureInfo.InvariantCulture);
        }

        public static string ConvertToString(object value, Type valueType)
        {
            if (!CanConvert(valueType)) throw new InvalidOperationException("Cannot convert from type " + valueType.Name);
            if (value is bool b) return b ? "true" : "false";
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }

    public class KeyboardShortcut
    {
        public KeyCode MainKey { get; }
        public KeyCode[] Modifiers { get; }

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            Modifiers = modifiers ?? new KeyCode[0];
        }

        // The main key went down this frame while every modifier is held.
        public bool IsDown()
        {
            return Input.GetKeyDown(MainKey) && Modifiers.All(Input.GetKey);
        }

        // "F8", or "LeftControl + F8" with a modifier.
        public override string ToString()
        {
            return string.Join(" + ", Modifiers.Append(MainKey));
        }

        /// <summary>
        /// A key name that does not parse throws here, where BepInEx logs the error and returns an
        /// empty shortcut.
        /// </summary>
        public static KeyboardShortcut Deserialize(string text)
        {
            KeyCode[] keys = text.Split('+').Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k.Trim(), true)).ToArray();
            return new KeyboardShortcut(keys[keys.Length - 1], keys.Take(keys.Length - 1).ToArray());
        }
    }
}
