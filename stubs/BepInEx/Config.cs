// Stand-in for BepInEx 5's configuration file and log source. The file keeps BepInEx's layout:
// [Section], "## description", "Key = value". Values the file holds win over defaults; entries
// not bound yet are kept when the file is saved.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        private readonly string m_path;
        private readonly Dictionary<(string, string), string> m_fileValues = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> m_entries = new List<ConfigEntryBase>();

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
                    m_fileValues[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // Binding a section and key that is already bound adds a second entry here, while
            // BepInEx 5 hands back the entry it already has.
            ConfigEntry<T> entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            if (m_fileValues.TryGetValue((section, key), out string text))
            {
                try { entry.SetSilently((T)Parse(text, typeof(T))); }
                catch (FormatException) { }
                catch (OverflowException) { }
                catch (ArgumentException) { }
            }
            m_entries.Add(entry);
            Save();
            return entry;
        }

        internal void Save()
        {
            foreach (ConfigEntryBase e in m_entries) m_fileValues[(e.Section, e.Key)] = e.Text;
            StringBuilder sb = new StringBuilder();
            // The sections are written with no header line naming the plug-in, unlike BepInEx 5,
            // which opens the file with the plug-in's name, version and GUID.
            foreach (IGrouping<string, (string, string)> section in m_fileValues.Keys.GroupBy(k => k.Item1).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.Append('[').Append(section.Key).AppendLine("]").AppendLine();
                foreach ((string, string) k in section.OrderBy(k => k.Item2, StringComparer.Ordinal))
                {
                    ConfigEntryBase e = m_entries.FirstOrDefault(x => x.Section == k.Item1 && x.Key == k.Item2);
                    if (e != null)
                    {
                        sb.Append("## ").AppendLine(e.Description);
                        sb.Append("# Setting type: ").AppendLine(e.SettingType.Name);
                        sb.Append("# Default value: ").AppendLine(e.DefaultText);
                    }
                    sb.Append(k.Item2).Append(" = ").AppendLine(m_fileValues[k]).AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(m_path));
            File.WriteAllText(m_path, sb.ToString());
        }

        internal static string Format(object value)
        {
            return value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        private static object Parse(string text, Type type)
        {
            if (type.IsEnum) return Enum.Parse(type, text, true);
            if (type == typeof(string)) return text;
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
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

        internal abstract Type SettingType { get; }

        internal abstract string Text { get; }

        internal abstract string DefaultText { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile m_file;
        private readonly T m_default;
        private T m_value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description) : base(section, key, description)
        {
            m_file = file;
            m_default = defaultValue;
            m_value = defaultValue;
        }

        /// <summary>Setting the value saves the file.</summary>
        public T Value
        {
            get { return m_value; }
            // Every set saves here, even to an equal value, and no SettingChanged event is raised.
            // BepInEx 5 raises the event and saves only when the value changes.
            set { m_value = value; m_file.Save(); }
        }

        internal override Type SettingType => typeof(T);

        internal override string Text => ConfigFile.Format(m_value);

        internal override string DefaultText => ConfigFile.Format(m_default);

        internal void SetSilently(T value)
        {
            m_value = value;
        }
    }
}

namespace BepInEx.Logging
{
    /// <summary>Writes "[Level:Source] message" to the console and to BepInEx/LogOutput.log.</summary>
    public sealed class ManualLogSource
    {
        private static readonly object s_lock = new object();

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogInfo(object data)
        {
            Log("Info", data);
        }

        public void LogWarning(object data)
        {
            Log("Warning", data);
        }

        public void LogError(object data)
        {
            Log("Error", data);
        }

        private void Log(string level, object data)
        {
            // BepInEx pads the level and the source name in console lines, as "[Info   :
            // Source]", and this stub does not.
            string line = "[" + level + ":" + SourceName + "] " + data;
            lock (s_lock)
            {
                System.Console.WriteLine(line);
                File.AppendAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"), line + Environment.NewLine);
            }
        }
    }
}

namespace HarmonyLib
{
    /// <summary>HarmonyX's Harmony.UnpatchSelf, which Lib.Harmony lacks: removes every patch made
    /// under this instance's id.</summary>
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}
