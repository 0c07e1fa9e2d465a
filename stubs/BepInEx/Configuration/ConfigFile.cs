// Stand-in for BepInEx's ConfigFile (host loader, not rebuilt): binds settings, reads the existing
// .cfg at construction and writes it back (sections, descriptions, values) on change.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    /// <summary>
    /// This stub raises no SettingChanged or ConfigReloaded events, unlike BepInEx's ConfigFile.
    /// </summary>
    public class ConfigFile
    {
        internal static readonly ManualLogSource Log = Logger.CreateLogSource("BepInEx");

        private readonly object ioLock = new object();
        private readonly BepInPlugin ownerMetadata;
        private int quiet;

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

        protected internal Dictionary<ConfigDefinition, ConfigEntryBase> Entries { get; } = new Dictionary<ConfigDefinition, ConfigEntryBase>();

        public Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public ConfigEntryBase this[ConfigDefinition key]
        {
            get { lock (ioLock) return Entries[key]; }
        }

        public ConfigEntryBase this[string section, string key] => this[new ConfigDefinition(section, key)];

        public ICollection<ConfigDefinition> Keys
        {
            get { lock (ioLock) return Entries.Keys.ToList(); }
        }

        public bool TryGetEntry<T>(ConfigDefinition configDefinition, out ConfigEntry<T> entry)
        {
            lock (ioLock)
            {
                // An entry bound with another type gives false here; BepInEx casts it to
                // ConfigEntry<T> and throws InvalidCastException.
                entry = Entries.TryGetValue(configDefinition, out ConfigEntryBase found) ? found as ConfigEntry<T> : null;
                return entry != null;
            }
        }

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
        {
            return TryGetEntry(new ConfigDefinition(section, key), out entry);
        }

        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T)))
            {
                throw new ArgumentException($"Type {typeof(T)} is not supported by the config system. Supported types: string, bool, numbers and enums.");
            }
            lock (ioLock)
            {
                if (Entries.TryGetValue(configDefinition, out ConfigEntryBase existing))
                {
                    return (ConfigEntry<T>)existing;
                }
                ConfigEntry<T> entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
                Entries[configDefinition] = entry;
                if (OrphanedEntries.TryGetValue(configDefinition, out string stored))
                {
                    quiet++;
                    try { entry.SetSerializedValue(stored); }
                    finally { quiet--; }
                    OrphanedEntries.Remove(configDefinition);
                }
                if (SaveOnConfigSet)
                {
                    Save();
                }
                return entry;
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            return Bind(new ConfigDefinition(section, key), defaultValue, configDescription);
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));
        }

        public void Reload()
        {
            lock (ioLock)
            {
                OrphanedEntries.Clear();
                Dictionary<ConfigDefinition, string> values = new Dictionary<ConfigDefinition, string>();
                string section = "";
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        section = line.Substring(1, line.Length - 2);
                        continue;
                    }
                    int equals = line.IndexOf('=');
                    if (equals < 0) continue;
                    string key = line.Substring(0, equals).Trim();
                    string value = line.Substring(equals + 1).Trim();
                    // A section or key that ConfigDefinition rejects is skipped here; BepInEx
                    // builds the definition with no catch, so the exception leaves Reload.
                    try { values[new ConfigDefinition(section, key)] = value; }
                    catch (ArgumentException) { }
                }
                quiet++;
                try
                {
                    foreach (KeyValuePair<ConfigDefinition, string> pair in values)
                    {
                        if (Entries.TryGetValue(pair.Key, out ConfigEntryBase entry)) entry.SetSerializedValue(pair.Value);
                        else OrphanedEntries[pair.Key] = pair.Value;
                    }
                }
                finally { quiet--; }
            }
        }

        public void Save()
        {
            lock (ioLock)
            {
                string directory = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
                using (StreamWriter writer = new StreamWriter(ConfigFilePath, false, new UTF8Encoding(false)))
                {
                    if (ownerMetadata != null)
                    {
                        writer.WriteLine($"## Settings file was created by plugin {ownerMetadata.Name} v{ownerMetadata.Version}");
                        writer.WriteLine($"## Plugin GUID: {ownerMetadata.GUID}");
                        writer.WriteLine();
                    }
                    var all = Entries.Select(pair => new { pair.Key, entry = pair.Value, value = (string)null })
                        .Concat(OrphanedEntries.Select(pair => new { pair.Key, entry = (ConfigEntryBase)null, value = pair.Value }));
                    foreach (var section in all.GroupBy(item => item.Key.Section).OrderBy(group => group.Key, StringComparer.Ordinal))
                    {
                        writer.WriteLine("[" + section.Key + "]");
                        foreach (var item in section)
                        {
                            writer.WriteLine();
                            item.entry?.WriteDescription(writer);
                            writer.WriteLine(item.Key.Key + " = " + (item.entry != null ? item.entry.GetSerializedValue() : item.value));
                        }
                        writer.WriteLine();
                    }
                }
            }
        }

        internal void OnSettingChanged(object sender, ConfigEntryBase changedEntry)
        {
            if (quiet == 0 && SaveOnConfigSet) Save();
        }
    }
}
