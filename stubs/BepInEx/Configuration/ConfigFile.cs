// Stand-in for BepInEx's ConfigFile: binds settings and keeps them in a .cfg text file ([Section], ## description, Key = value).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting)
        {
            ChangedSetting = changedSetting;
        }

        public ConfigEntryBase ChangedSetting { get; }
    }

    /// <summary>
    /// Nothing here locks; BepInEx guards reading, writing and binding with a lock.
    /// </summary>
    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        private readonly BepInPlugin ownerMetadata;
        private bool reloading;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null)
        {
        }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            if (configPath == null) throw new ArgumentNullException(nameof(configPath));
            ConfigFilePath = Path.GetFullPath(configPath);
            this.ownerMetadata = ownerMetadata;
            if (File.Exists(ConfigFilePath))
            {
                Reload();
            }
            else if (saveOnInit)
            {
                Save();
            }
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        protected Dictionary<ConfigDefinition, ConfigEntryBase> Entries { get; } = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        protected Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public event EventHandler ConfigReloaded;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            // BepInEx first throws for a setting type its converter cannot write; this stub binds
            // any type.
            if (Entries.TryGetValue(configDefinition, out ConfigEntryBase existing))
            {
                if (existing is ConfigEntry<T> typed) return typed;
                throw new ArgumentException("Setting " + configDefinition + " is already bound with type " + existing.SettingType.Name + ".");
            }
            ConfigEntry<T> entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
            Entries[configDefinition] = entry;
            if (OrphanedEntries.TryGetValue(configDefinition, out string text))
            {
                OrphanedEntries.Remove(configDefinition);
                bool wasReloading = reloading;
                reloading = true;
                try
                {
                    entry.SetSerializedValue(text);
                }
                finally
                {
                    reloading = wasReloading;
                }
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            return Bind(new ConfigDefinition(section, key), defaultValue, configDescription);
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));
        }

        public bool Remove(ConfigDefinition key)
        {
            return Entries.Remove(key);
        }

        public void Reload()
        {
            Dictionary<ConfigDefinition, string> read = new Dictionary<ConfigDefinition, string>();
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int split = line.IndexOf('=');
                if (split <= 0 || section.Length == 0) continue;
                read[new ConfigDefinition(section, line.Substring(0, split))] = line.Substring(split + 1).Trim();
            }

            reloading = true;
            try
            {
                OrphanedEntries.Clear();
                foreach (KeyValuePair<ConfigDefinition, string> pair in read)
                {
                    if (Entries.TryGetValue(pair.Key, out ConfigEntryBase entry))
                    {
                        entry.SetSerializedValue(pair.Value);
                    }
                    else
                    {
                        OrphanedEntries[pair.Key] = pair.Value;
                    }
                }
            }
            finally
            {
                reloading = false;
            }
            ConfigReloaded?.Invoke(this, EventArgs.Empty);
        }

        public void Save()
        {
            StringBuilder text = new StringBuilder();
            if (ownerMetadata != null)
            {
                // BepInEx writes this header as two lines, one with the plug-in's name and version
                // and one with its GUID.
                text.AppendLine("## " + ownerMetadata.Name + " " + ownerMetadata.Version + " (" + ownerMetadata.GUID + ")");
                text.AppendLine();
            }
            IEnumerable<string> sections = Entries.Keys.Select(k => k.Section)
                .Concat(OrphanedEntries.Keys.Select(k => k.Section))
                .Distinct()
                .OrderBy(s => s, StringComparer.Ordinal);
            foreach (string section in sections)
            {
                text.AppendLine("[" + section + "]");
                text.AppendLine();
                foreach (ConfigEntryBase entry in Entries.Values.Where(e => e.Definition.Section == section)
                    .OrderBy(e => e.Definition.Key, StringComparer.Ordinal))
                {
                    string description = entry.Description != null ? entry.Description.Description : "";
                    if (!string.IsNullOrEmpty(description))
                    {
                        foreach (string line in description.Replace("\r", "").Split('\n'))
                        {
                            text.AppendLine("## " + line);
                        }
                    }
                    text.AppendLine("# Setting type: " + entry.SettingType.Name);
                    text.AppendLine("# Default value: " + ConfigEntryBase.ToText(entry.DefaultValue, entry.SettingType));
                    // For an enum setting with no accepted-value limit, BepInEx still lists the
                    // enum's names here; this stub writes nothing.
                    if (entry.Description != null && entry.Description.AcceptableValues != null)
                    {
                        text.AppendLine(entry.Description.AcceptableValues.ToDescriptionString());
                    }
                    text.AppendLine(entry.Definition.Key + " = " + entry.GetSerializedValue());
                    text.AppendLine();
                }
                foreach (KeyValuePair<ConfigDefinition, string> orphan in OrphanedEntries.Where(o => o.Key.Section == section)
                    .OrderBy(o => o.Key.Key, StringComparer.Ordinal))
                {
                    text.AppendLine(orphan.Key.Key + " = " + orphan.Value);
                    text.AppendLine();
                }
            }
            string directory = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            File.WriteAllText(ConfigFilePath, text.ToString(), new UTF8Encoding(false));
        }

        internal void OnSettingChanged(object sender, ConfigEntryBase changedEntry)
        {
            SettingChanged?.Invoke(sender, new SettingChangedEventArgs(changedEntry));
            if (SaveOnConfigSet && !reloading) Save();
        }

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator()
        {
            return Entries.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
