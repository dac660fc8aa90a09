/*
 * Stand-in for the loader, holding only what the plug-in calls.
 * A plug-in's configuration file in a plain INI-like form: "[Section]" headers, "# " comment
 * lines with the description, default and limits, and "Key = Value" lines. The values a user set
 * are read once when the file is opened; the whole file is written again whenever a new setting
 * is bound that the file lacks and whenever a setting's value is set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    /// <summary>
    /// The settings of one plug-in, kept in one file.
    /// </summary>
    public class ConfigFile
    {
        private readonly string? _path;
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        // Values read from the file, by section and key; those no setting binds are kept as they are.
        private readonly Dictionary<(string Section, string Key), string> _stored = new Dictionary<(string Section, string Key), string>();

        /// <summary>Opens the file at path; a null path keeps the settings in memory only.</summary>
        internal ConfigFile(string? path)
        {
            _path = path;
            if (path == null || !File.Exists(path)) return;
            string section = string.Empty;
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }

                int equals = line.IndexOf('=');
                if (equals <= 0) continue;
                _stored[(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
            }
        }

        /// <summary>Binds a setting with a plain description.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        /// <summary>
        /// Binds a setting: the value the file holds for it when there is one, otherwise the
        /// default, which is then written to the file. Binding the same key again returns the
        /// same entry.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription? configDescription = null)
        {
            ConfigEntryBase? bound = _entries.FirstOrDefault(e => e.Section == section && e.Key == key);
            if (bound != null)
            {
                return (ConfigEntry<T>)bound;
            }

            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription ?? new ConfigDescription(string.Empty));
            _entries.Add(entry);
            if (_stored.TryGetValue((section, key), out string text))
            {
                entry.Load(text);
            }
            else
            {
                Save();
            }

            return entry;
        }

        /// <summary>
        /// Writes every bound setting, and the unbound values read from the file, section by
        /// section.
        /// </summary>
        internal void Save()
        {
            if (_path == null) return;
            foreach (ConfigEntryBase entry in _entries)
            {
                _stored[(entry.Section, entry.Key)] = entry.CurrentText;
            }

            var text = new StringBuilder();
            var sections = _stored.Keys.GroupBy(k => k.Section).OrderBy(g => g.Key, StringComparer.Ordinal);
            foreach (IGrouping<string, (string Section, string Key)> section in sections)
            {
                text.Append('[').Append(section.Key).AppendLine("]");
                foreach ((string Section, string Key) id in section)
                {
                    text.AppendLine();
                    ConfigEntryBase? entry = _entries.FirstOrDefault(e => e.Section == id.Section && e.Key == id.Key);
                    if (entry != null)
                    {
                        string description = entry.Description.Description;
                        if (description.Length > 0)
                        {
                            foreach (string line in description.Split('\n'))
                            {
                                text.Append("# ").AppendLine(line.TrimEnd('\r'));
                            }
                        }

                        text.Append("# Default value: ").AppendLine(entry.DefaultText);
                        if (entry.Description.AcceptableValues != null)
                        {
                            text.Append("# ").AppendLine(entry.Description.AcceptableValues.Describe());
                        }
                    }

                    text.Append(id.Key).Append(" = ").AppendLine(_stored[id]);
                }

                text.AppendLine();
            }

            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
            File.WriteAllText(_path, text.ToString());
        }
    }
}
