// Stand-in for the BepInEx plugin loader, which is not served. Only the members the plugin, its
// example and its tests call. The plugin base class gives each plugin a log source and a settings
// file at BepInEx/config/<GUID>.cfg under the working directory; ConfigFile does the real work:
// binding reads the stored value or the default and writes the file, Reload reads it again, and
// setting an entry's Value raises SettingChanged and saves the file.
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
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public readonly string GUID;
        public readonly string Name;

        /// <summary>
        /// The version argument is dropped here, whereas in BepInEx it is kept as the plugin's
        /// Version.
        /// </summary>
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInProcess : Attribute
    {
        /// <summary>
        /// The process name is ignored here. In BepInEx a plugin with this attribute loads only in
        /// a process of that name.
        /// </summary>
        public BepInProcess(string processName)
        {
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; private set; }
        protected ConfigFile Config { get; private set; }

        protected BaseUnityPlugin()
        {
            BepInPlugin info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Path.Combine("BepInEx", "config"), info.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        internal string Section;
        internal string Key;
        internal string Description;

        internal abstract string Serialized();

        /// <summary>Parses and sets the value; text that does not parse leaves it as it is.</summary>
        internal abstract void SetSerialized(string text);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile m_file;
        private T m_value;

        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile file, T value)
        {
            m_file = file;
            m_value = value;
        }

        public T Value
        {
            get { return m_value; }
            set
            {
                if (Set(value)) m_file.Save();
            }
        }

        private bool Set(T value)
        {
            if (EqualityComparer<T>.Default.Equals(m_value, value)) return false;
            m_value = value;
            if (SettingChanged != null) SettingChanged(this, EventArgs.Empty);
            return true;
        }

        internal override string Serialized()
        {
            if (m_value is bool) return m_value.ToString().ToLowerInvariant();
            return Convert.ToString(m_value, CultureInfo.InvariantCulture);
        }

        internal override void SetSerialized(string text)
        {
            try
            {
                Set((T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture));
            }
            catch (FormatException)
            {
            }
        }
    }

    public sealed class ConfigFile
    {
        private readonly List<ConfigEntryBase> m_entries = new List<ConfigEntryBase>();
        private Dictionary<string, string> m_stored;

        public string ConfigFilePath { get; private set; }

        public ConfigFile(string path)
        {
            ConfigFilePath = Path.GetFullPath(path);
            m_stored = Read();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            ConfigEntry<T> entry = new ConfigEntry<T>(this, defaultValue);
            entry.Section = section;
            entry.Key = key;
            entry.Description = description;
            string text;
            if (m_stored.TryGetValue(section + "\n" + key, out text)) entry.SetSerialized(text);
            // Binding the same section and key twice adds a second entry here and writes the key
            // twice, whereas BepInEx gives back the entry that is already bound.
            m_entries.Add(entry);
            Save();
            return entry;
        }

        /// <summary>Reads the file again and updates every bound entry from it.</summary>
        public void Reload()
        {
            m_stored = Read();
            for (int i = 0; i < m_entries.Count; i++)
            {
                string text;
                if (m_stored.TryGetValue(m_entries[i].Section + "\n" + m_entries[i].Key, out text))
                {
                    m_entries[i].SetSerialized(text);
                }
            }
        }

        internal void Save()
        {
            StringBuilder sb = new StringBuilder();
            List<string> sections = new List<string>();
            for (int i = 0; i < m_entries.Count; i++)
            {
                if (!sections.Contains(m_entries[i].Section)) sections.Add(m_entries[i].Section);
            }
            for (int s = 0; s < sections.Count; s++)
            {
                sb.Append("[").Append(sections[s]).Append("]\n\n");
                for (int i = 0; i < m_entries.Count; i++)
                {
                    if (m_entries[i].Section != sections[s]) continue;
                    sb.Append("## ").Append(m_entries[i].Description).Append("\n");
                    sb.Append(m_entries[i].Key).Append(" = ").Append(m_entries[i].Serialized()).Append("\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        private Dictionary<string, string> Read()
        {
            Dictionary<string, string> stored = new Dictionary<string, string>();
            if (!File.Exists(ConfigFilePath)) return stored;
            string section = string.Empty;
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                stored[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
            return stored;
        }
    }
}

namespace BepInEx.Logging
{
    /// <summary>Prints "[Level:Source] text" to standard output.</summary>
    public sealed class ManualLogSource
    {
        private readonly string m_source;

        public ManualLogSource(string sourceName)
        {
            m_source = sourceName;
        }

        public void LogInfo(object data) { Log("Info", data); }
        public void LogMessage(object data) { Log("Message", data); }
        public void LogWarning(object data) { Log("Warning", data); }
        public void LogError(object data) { Log("Error", data); }

        private void Log(string level, object data)
        {
            Console.WriteLine("[" + level + ":" + m_source + "] " + data);
        }
    }
}
