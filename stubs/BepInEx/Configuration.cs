/*
 * Stand-in for BepInEx: config files. A file holds "[Section]" headers and "Key = value" lines
 * ("#" starts a comment); Bind reads a value already there and writes the file when it adds one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    /// <summary>A plugin's settings, kept in one file.</summary>
    public sealed class ConfigFile
    {
        private readonly string path;
        /// <summary>The text of every key, bound or only read from the file, by "Section\nKey".</summary>
        private readonly Dictionary<string, string> values = new Dictionary<string, string>();
        private readonly Dictionary<string, ConfigEntryBase> entries = new Dictionary<string, ConfigEntryBase>();

        public ConfigFile(string configPath)
        {
            path = configPath;
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                }
                else if (!line.StartsWith("#") && equals > 0)
                {
                    values[section + "\n" + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            string id = section + "\n" + key;
            if (entries.TryGetValue(id, out ConfigEntryBase bound)) return (ConfigEntry<T>)bound;
            ConfigEntry<T> entry = new ConfigEntry<T>(this, defaultValue, description);
            entries[id] = entry;
            if (!values.TryGetValue(id, out string text) || !entry.Read(text)) Save();
            return entry;
        }

        internal void Save()
        {
            foreach (KeyValuePair<string, ConfigEntryBase> entry in entries)
            {
                values[entry.Key] = entry.Value.Text;
            }
            StringBuilder file = new StringBuilder();
            foreach (IGrouping<string, string> section in values.Keys.GroupBy(id => id.Substring(0, id.IndexOf('\n'))))
            {
                file.Append('[').Append(section.Key).AppendLine("]").AppendLine();
                foreach (string id in section)
                {
                    if (entries.TryGetValue(id, out ConfigEntryBase entry))
                    {
                        // Only the description and default are written above each bound key.
                        // BepInEx's own files also carry a header naming the plugin and a line
                        // giving each setting's type.
                        file.AppendLine("## " + entry.Description).AppendLine("# Default value: " + entry.DefaultText);
                    }
                    file.AppendLine(id.Substring(section.Key.Length + 1) + " = " + values[id]).AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllText(path, file.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigEntryBase(string description)
        {
            Description = description;
        }

        internal string Description { get; }
        internal abstract string Text { get; }
        internal abstract string DefaultText { get; }

        /// <summary>Enums by name, numbers in the invariant culture.</summary>
        internal static string Write(object value) =>
            value is IFormattable formattable ? formattable.ToString(null, CultureInfo.InvariantCulture) : value.ToString();
    }

    /// <summary>One bound setting; setting Value saves the file.</summary>
    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile file;
        private readonly T defaultValue;
        private T value;

        internal ConfigEntry(ConfigFile file, T defaultValue, string description)
            : base(description)
        {
            this.file = file;
            this.defaultValue = defaultValue;
            value = defaultValue;
        }

        public T Value
        {
            get => value;
            set
            {
                this.value = value;
                // Every set saves the file here. BepInEx saves on set only while the file's
                // SaveOnConfigSet is true, which it is by default.
                file.Save();
            }
        }

        internal override string Text => Write(value);
        internal override string DefaultText => Write(defaultValue);

        /// <summary>Takes the value from the file's text; false (keeping the default) when it does not parse.</summary>
        internal bool Read(string text)
        {
            try
            {
                value = (T)(typeof(T).IsEnum
                    ? Enum.Parse(typeof(T), text, true)
                    : Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture));
                return true;
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is InvalidCastException || e is OverflowException)
            {
                return false;
            }
        }
    }
}
