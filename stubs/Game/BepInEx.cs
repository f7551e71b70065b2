// Stand-in for the mod loader (BepInEx, BepInEx.Configuration, BepInEx.Logging): plug-ins carry a
// [BepInPlugin] attribute and get a config file and a log source; ConfigFile.Bind reads and writes
// <config folder>/<GUID>.cfg with sections, keys and descriptions, clamping values to their
// AcceptableValueRange; setting an entry's Value saves the file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.Parse(Version);
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            if (meta == null) throw new InvalidOperationException(GetType().FullName + " has no [BepInPlugin]");
            // This log source has no name, unlike BepInEx's, which names each plug-in's source
            // after the Name in its BepInPlugin.
            Logger = new ManualLogSource();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true, meta);
        }
    }

    public static class Paths
    {
        public static string ConfigPath { get; internal set; } = "";
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        // Where every source's lines go: the host's "log:" lines.
        internal static Action<string> Sink = s => { };
        public void LogInfo(object data) { Sink(data + ""); }
        public void LogWarning(object data) { Sink("warning: " + data); }
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        public AcceptableValueRange(T minValue, T maxValue)
        {
            // Equal bounds pass here and null bounds are not checked, whereas BepInEx requires the
            // minimum to be strictly lower than the maximum and throws on a null bound.
            if (minValue.CompareTo(maxValue) > 0) throw new ArgumentException("minValue is larger than maxValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            T v = (T)value;
            return v.CompareTo(MinValue) < 0 ? MinValue : v.CompareTo(MaxValue) > 0 ? MaxValue : v;
        }

        public override string ToDescriptionString() =>
            "# Acceptable value range: From " + ConfigFile.Write(MinValue) + " to " + ConfigFile.Write(MaxValue);
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            // A null description becomes empty text here, whereas BepInEx's ConfigDescription
            // throws ArgumentNullException.
            Description = description ?? "";
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile file, string section, string key, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription("");
        }

        internal object Clamp(object v) => Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(v) : v;
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T m_value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, defaultValue, description)
        {
            m_value = (T)Clamp(defaultValue);
        }

        // Setting a new value saves the file.
        public T Value
        {
            get => m_value;
            set
            {
                T v = (T)Clamp(value);
                if (Equals(v, m_value)) return;
                m_value = v;
                // Every change saves here and no SettingChanged event is raised, whereas BepInEx
                // raises SettingChanged and saves only while the file's SaveOnConfigSet is on.
                ConfigFile.Save();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        private readonly BepInPlugin m_owner;
        private readonly List<ConfigEntryBase> m_entries = new List<ConfigEntryBase>();
        // Values read from the file that no Bind has claimed yet, kept so saving doesn't lose them.
        private readonly Dictionary<string, string> m_orphans = new Dictionary<string, string>();

        public string ConfigFilePath { get; }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = configPath;
            m_owner = ownerMetadata;
            if (File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }

        public void Reload()
        {
            // Only the unclaimed values are refilled here and bound entries keep their values,
            // whereas BepInEx's Reload also sets each bound entry from the file and raises
            // ConfigReloaded.
            m_orphans.Clear();
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                m_orphans[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            foreach (ConfigEntryBase e in m_entries)
                if (e.Section == section && e.Key == key) return (ConfigEntry<T>)e;
            // Any type is accepted here, whereas BepInEx's Bind throws ArgumentException for a
            // type its TomlTypeConverter cannot convert.
            ConfigEntry<T> entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            string id = section + "\n" + key, text;
            if (m_orphans.TryGetValue(id, out text))
            {
                m_orphans.Remove(id);
                object v;
                if (TryRead(text, typeof(T), out v)) entry.BoxedValue = v;
            }
            m_entries.Add(entry);
            Save();
            return entry;
        }

        public void Save()
        {
            StringBuilder sb = new StringBuilder();
            if (m_owner != null)
            {
                sb.AppendLine("## Settings file was created by plugin " + m_owner.Name + " v" + m_owner.Version);
                sb.AppendLine("## Plugin GUID: " + m_owner.GUID);
                sb.AppendLine();
            }
            SortedSet<string> sections = new SortedSet<string>(StringComparer.Ordinal);
            foreach (ConfigEntryBase e in m_entries) sections.Add(e.Section);
            foreach (string id in m_orphans.Keys) sections.Add(id.Substring(0, id.IndexOf('\n')));
            foreach (string section in sections)
            {
                sb.AppendLine("[" + section + "]");
                sb.AppendLine();
                foreach (ConfigEntryBase e in m_entries)
                {
                    if (e.Section != section) continue;
                    if (e.Description.Description.Length > 0) sb.AppendLine("## " + e.Description.Description.Replace("\n", "\n## "));
                    Type type = e.DefaultValue.GetType();
                    sb.AppendLine("# Setting type: " + type.Name);
                    sb.AppendLine("# Default value: " + Write(e.DefaultValue));
                    if (e.Description.AcceptableValues != null) sb.AppendLine(e.Description.AcceptableValues.ToDescriptionString());
                    else if (type.IsEnum) sb.AppendLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(type)));
                    sb.AppendLine(e.Key + " = " + Write(e.BoxedValue));
                    sb.AppendLine();
                }
                foreach (KeyValuePair<string, string> kv in m_orphans)
                    if (kv.Key.StartsWith(section + "\n")) { sb.AppendLine(kv.Key.Substring(section.Length + 1) + " = " + kv.Value); sb.AppendLine(); }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        // How each setting type reads and writes as text.
        internal static string Write(object v)
        {
            if (v is float f) return f.ToString("R", CultureInfo.InvariantCulture);
            if (v is bool b) return b ? "true" : "false";
            if (v is int i) return i.ToString(CultureInfo.InvariantCulture);
            if (v is Vector2 p) return p.x.ToString("R", CultureInfo.InvariantCulture) + ", " + p.y.ToString("R", CultureInfo.InvariantCulture);
            if (v is Color c) return ColorUtility.ToHtmlStringRGBA(c);
            return v == null ? "" : v.ToString();
        }

        internal static bool TryRead(string s, Type t, out object v)
        {
            v = null;
            CultureInfo inv = CultureInfo.InvariantCulture;
            if (t == typeof(string)) { v = s; return true; }
            if (t == typeof(float)) { float f; if (!float.TryParse(s, NumberStyles.Float, inv, out f)) return false; v = f; return true; }
            if (t == typeof(int)) { int i; if (!int.TryParse(s, NumberStyles.Integer, inv, out i)) return false; v = i; return true; }
            if (t == typeof(bool)) { bool b; if (!bool.TryParse(s, out b)) return false; v = b; return true; }
            if (t.IsEnum) { object e; if (!Enum.TryParse(t, s, true, out e)) return false; v = e; return true; }
            if (t == typeof(Color)) { Color c; if (!ColorUtility.TryParseHtmlString(s, out c)) return false; v = c; return true; }
            if (t == typeof(KeyboardShortcut)) { KeyboardShortcut k; if (!KeyboardShortcut.TryParse(s, out k)) return false; v = k; return true; }
            if (t == typeof(Vector2))
            {
                string[] p = s.Split(',');
                float x, y;
                if (p.Length != 2 || !float.TryParse(p[0].Trim(), NumberStyles.Float, inv, out x) || !float.TryParse(p[1].Trim(), NumberStyles.Float, inv, out y)) return false;
                v = new Vector2(x, y);
                return true;
            }
            // Only the types above are read here, so any other type fails and its entry keeps the
            // default, whereas BepInEx's TomlTypeConverter also reads types such as double and
            // long.
            return false;
        }
    }

    public struct KeyboardShortcut
    {
        private readonly KeyCode[] m_modifiers;
        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers => m_modifiers ?? new KeyCode[0];
        public static KeyboardShortcut Empty => new KeyboardShortcut(KeyCode.None);

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            m_modifiers = modifiers ?? new KeyCode[0];
        }

        // The frame the main key goes down while every modifier is held.
        public bool IsDown()
        {
            // Other keys held at the same moment do not matter here, whereas BepInEx's IsDown also
            // fails while a modifier key outside the shortcut is held.
            if (MainKey == KeyCode.None || !Input.GetKeyDown(MainKey)) return false;
            foreach (KeyCode m in Modifiers)
                if (!Input.GetKey(m)) return false;
            return true;
        }

        public override string ToString()
        {
            if (MainKey == KeyCode.None) return "Not set";
            List<string> parts = new List<string>();
            foreach (KeyCode m in Modifiers) parts.Add(m.ToString());
            parts.Add(MainKey.ToString());
            return string.Join(" + ", parts);
        }

        // "LeftShift + P": modifiers first, the main key last.
        internal static bool TryParse(string s, out KeyboardShortcut k)
        {
            k = Empty;
            if (s.Trim() == "Not set") return true;
            List<KeyCode> keys = new List<KeyCode>();
            foreach (string part in s.Split('+'))
            {
                KeyCode key;
                if (!Enum.TryParse(part.Trim(), true, out key)) return false;
                keys.Add(key);
            }
            KeyCode main = keys[keys.Count - 1];
            keys.RemoveAt(keys.Count - 1);
            k = new KeyboardShortcut(main, keys.ToArray());
            return true;
        }
    }
}
