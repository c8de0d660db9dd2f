// Replacement for BepInEx 5's configuration: ConfigFile (.cfg text), ConfigEntry<T> and KeyboardShortcut.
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
        // Every value read from the file, by "section\nkey"; unbound ones are written back so nothing is lost.
        private readonly Dictionary<string, string> m_saved = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> m_entries = new List<ConfigEntryBase>();
        private readonly BepInPlugin m_owner;

        public ConfigFile(string configPath, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = configPath;
            m_owner = ownerMetadata;
            if (File.Exists(configPath))
            {
                string section = "";
                foreach (string raw in File.ReadAllLines(configPath))
                {
                    string line = raw.Trim();
                    int eq = line.IndexOf('=');
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        section = line.Substring(1, line.Length - 2).Trim();
                    }
                    else if (line.Length > 0 && !line.StartsWith("#") && eq > 0)
                    {
                        m_saved[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                    }
                }
            }
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            lock (m_entries)
            {
                var entry = m_entries.FirstOrDefault(e => e.Section == section && e.Key == key);
                if (entry != null)
                {
                    return (ConfigEntry<T>)entry;
                }
                var created = new ConfigEntry<T>(this, section, key, defaultValue, description);
                if (m_saved.TryGetValue(section + "\n" + key, out string text))
                {
                    // A value that doesn't parse as T keeps the default, as a hand-edited file may hold anything.
                    try { created.SetFromText(text); }
                    catch (Exception) { }
                }
                m_entries.Add(created);
                Save();
                return created;
            }
        }

        public void Save()
        {
            lock (m_entries)
            {
                var sb = new StringBuilder();
                if (m_owner != null)
                {
                    sb.AppendLine("## Settings file was created by plugin " + m_owner.Name + " v" + m_owner.Version);
                    sb.AppendLine("## Plugin GUID: " + m_owner.GUID);
                    sb.AppendLine();
                }
                var orphans = m_saved.Keys.Where(k => !m_entries.Any(e => e.Section + "\n" + e.Key == k)).ToList();
                var sections = m_entries.Select(e => e.Section).Concat(orphans.Select(k => k.Split('\n')[0]));
                foreach (string section in sections.Distinct().OrderBy(s => s, StringComparer.Ordinal))
                {
                    sb.AppendLine("[" + section + "]");
                    sb.AppendLine();
                    foreach (var entry in m_entries.Where(e => e.Section == section))
                    {
                        sb.AppendLine("## " + entry.Description);
                        sb.AppendLine("# Setting type: " + entry.SettingType.Name);
                        sb.AppendLine("# Default value: " + ToText(entry.DefaultBoxed));
                        sb.AppendLine(entry.Key + " = " + ToText(entry.BoxedValue));
                        sb.AppendLine();
                    }
                    foreach (string k in orphans.Where(k => k.Split('\n')[0] == section))
                    {
                        sb.AppendLine(k.Split('\n')[1] + " = " + m_saved[k]);
                        sb.AppendLine();
                    }
                }
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
                File.WriteAllText(ConfigFilePath, sb.ToString());
            }
        }

        internal static string ToText(object value)
        {
            if (value is bool b)
            {
                return b ? "true" : "false";
            }
            var formattable = value as IFormattable;
            return formattable != null ? formattable.ToString(null, CultureInfo.InvariantCulture) : (value ?? "").ToString();
        }

        internal static object FromText(string text, Type type)
        {
            if (type == typeof(KeyboardShortcut))
            {
                return KeyboardShortcut.Deserialize(text);
            }
            // Convert.ChangeType can't turn text into an enum and throws, so an enum setting bound
            // here always starts at its default, although Save writes its name. BepInEx's
            // converter reads enums back.
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigEntryBase(ConfigFile file, string section, string key, string description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public string Description { get; }
        public abstract Type SettingType { get; }
        public abstract object BoxedValue { get; }
        internal abstract object DefaultBoxed { get; }
        internal abstract void SetFromText(string text);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T m_value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
            : base(file, section, key, description)
        {
            DefaultValue = defaultValue;
            m_value = defaultValue;
        }

        public T DefaultValue { get; }

        public T Value
        {
            get { return m_value; }
            // Every assignment rewrites the file, even one of an equal value, and no
            // SettingChanged event is raised. BepInEx returns early on an equal value and raises
            // that event when the value changes.
            set
            {
                m_value = value;
                ConfigFile.Save();
            }
        }

        public override Type SettingType { get { return typeof(T); } }
        public override object BoxedValue { get { return m_value; } }
        internal override object DefaultBoxed { get { return DefaultValue; } }

        internal override void SetFromText(string text)
        {
            m_value = (T)ConfigFile.FromText(text, typeof(T));
        }
    }

    public struct KeyboardShortcut
    {
        private readonly KeyCode[] m_modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            m_modifiers = modifiers ?? new KeyCode[0];
        }

        public static readonly KeyboardShortcut Empty = new KeyboardShortcut(KeyCode.None);

        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers { get { return m_modifiers ?? new KeyCode[0]; } }

        // True on the frame the main key goes down while every modifier is held.
        public bool IsDown()
        {
            return MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && Modifiers.All(Input.GetKey);
        }

        // "F10 + LeftControl": the form the .cfg file holds, read back by Deserialize.
        public override string ToString()
        {
            return string.Join(" + ", new[] { MainKey }.Concat(Modifiers));
        }

        public static KeyboardShortcut Deserialize(string text)
        {
            // Enum.Parse throws on an unknown key name, and Bind turns that into the default
            // value. BepInEx's Deserialize catches that error itself and gives Empty.
            var keys = text.Split('+').Select(s => s.Trim()).Where(s => s.Length > 0)
                .Select(s => (KeyCode)Enum.Parse(typeof(KeyCode), s, true)).ToArray();
            return keys.Length == 0 ? Empty : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }
    }
}
