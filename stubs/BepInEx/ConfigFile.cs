// Stand-in for BepInEx's ConfigFile: the settings of one plugin, read from and written to its .cfg file.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public partial class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        // Values read from the file whose settings are not bound (yet).
        private readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();
        private readonly BepInPlugin _owner;
        private bool _binding;

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description, null));
        }

        // The saved value if the file holds one, else the default; a new setting is written out at once.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            // Any T is bound here. BepInEx throws ArgumentException when TomlTypeConverter has no
            // converter for T; this stub fails only later, when the value is written or read.
            ConfigDefinition def = new ConfigDefinition(section, key);
            if (_entries.TryGetValue(def, out ConfigEntryBase had))
            {
                if (had is ConfigEntry<T> same) return same;
                throw new ArgumentException("Setting " + def + " is already bound as " + had.SettingType.Name + ".");
            }
            _binding = true;
            ConfigEntry<T> entry;
            try
            {
                entry = new ConfigEntry<T>(this, def, defaultValue, configDescription);
                _entries[def] = entry;
                if (_orphans.TryGetValue(def, out string saved))
                {
                    entry.SetSerializedValue(saved);
                    _orphans.Remove(def);
                }
            }
            finally { _binding = false; }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        // Reads the file: "[Section]" lines, "Key = Value" lines, "#" comments.
        public void Reload()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                ConfigDefinition def = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                string value = line.Substring(eq + 1).Trim();
                if (_entries.TryGetValue(def, out ConfigEntryBase entry)) entry.SetSerializedValue(value);
                else _orphans[def] = value;
            }
        }

        // Writes every setting, bound or only read, section by section.
        public void Save()
        {
            StringBuilder sb = new StringBuilder();
            if (_owner != null)
            {
                sb.AppendLine("## Settings file was created by plugin " + _owner.Name + " v" + _owner.Version);
                sb.AppendLine("## Plugin GUID: " + _owner.GUID);
                sb.AppendLine();
            }
            IEnumerable<ConfigDefinition> all = _entries.Keys.Concat(_orphans.Keys);
            foreach (IGrouping<string, ConfigDefinition> section in all.GroupBy(d => d.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.AppendLine("[" + section.Key + "]");
                foreach (ConfigDefinition def in section.OrderBy(d => d.Key, StringComparer.Ordinal))
                {
                    sb.AppendLine();
                    if (_entries.TryGetValue(def, out ConfigEntryBase entry))
                    {
                        entry.WriteDescription(sb);
                        sb.AppendLine(def.Key + " = " + entry.GetSerializedValue());
                    }
                    else sb.AppendLine(def.Key + " = " + _orphans[def]);
                }
                sb.AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            if (_binding) return;
            SettingChangedEventArgs args = new SettingChangedEventArgs(entry);
            entry.RaiseSettingChanged(this, args);
            if (SaveOnConfigSet) Save();
        }

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator()
        {
            return _entries.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public sealed partial class SettingChangedEventArgs : EventArgs
    {
        public ConfigEntryBase ChangedSetting { get; }

        public SettingChangedEventArgs(ConfigEntryBase changedSetting)
        {
            ChangedSetting = changedSetting;
        }
    }
}
