// Stand-in for BepInEx.Configuration's ConfigFile (BepInEx.dll): a settings file of sections and
// "Key = value" lines with descriptions, read when made and written on every change. Own code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        internal static readonly ManualLogSource Log = Logger.CreateLogSource("BepInEx");

        readonly object _gate = new object();
        readonly BepInPlugin _owner;
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        // Bind order, which is also the order the file is written in.
        readonly List<ConfigEntryBase> _order = new List<ConfigEntryBase>();
        bool _loading;

        public string ConfigFilePath { get; }

        /// <summary>Each change of a value saves the file when true.</summary>
        public bool SaveOnConfigSet { get; set; } = true;

        /// <summary>Lines of the file whose key nothing has bound; written back on Save.</summary>
        public Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        /// <summary>Raised after any entry of this file changed its value.</summary>
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ICollection<ConfigDefinition> Keys { get { lock (_gate) return _order.Select(e => e.Definition).ToList(); } }
        public int Count { get { lock (_gate) return _order.Count; } }
        public ConfigEntryBase this[ConfigDefinition key] { get { lock (_gate) return _entries[key]; } }
        public ConfigEntryBase this[string section, string key] { get { return this[new ConfigDefinition(section, key)]; } }
        public bool ContainsKey(ConfigDefinition key) { lock (_gate) return _entries.ContainsKey(key); }

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            if (File.Exists(ConfigFilePath))
                Reload();
            else if (saveOnInit)
                Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            return Bind(new ConfigDefinition(section, key), defaultValue, configDescription);
        }

        /// <summary>
        /// Binds the setting, or returns it when it is bound already. A value the file holds for
        /// it is taken over (clamped to its acceptable values) without raising SettingChanged.
        /// </summary>
        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T)))
                throw new ArgumentException("Type " + typeof(T) + " is not supported by the config system");
            ConfigEntry<T> entry;
            lock (_gate)
            {
                if (_entries.TryGetValue(configDefinition, out var existing))
                    return existing as ConfigEntry<T> ?? throw new ArgumentException(configDefinition + " is bound already as " + existing.SettingType.Name);
                entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription ?? ConfigDescription.Empty);
                _entries.Add(configDefinition, entry);
                _order.Add(entry);
                if (OrphanedEntries.TryGetValue(configDefinition, out string stored))
                {
                    OrphanedEntries.Remove(configDefinition);
                    entry.Load(stored);
                }
            }
            if (SaveOnConfigSet)
                Save();
            return entry;
        }

        /// <summary>Reads the file again: bound entries take its values (raising SettingChanged
        /// for those that change), every other line is kept as an orphan.</summary>
        public void Reload()
        {
            var values = new List<KeyValuePair<ConfigDefinition, string>>();
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                    continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq <= 0)
                    continue;
                try { values.Add(new KeyValuePair<ConfigDefinition, string>(new ConfigDefinition(section, line.Substring(0, eq).Trim()), line.Substring(eq + 1).Trim())); }
                catch (ArgumentException ex) { Log.LogWarning("Skipped a line of " + ConfigFilePath + ": " + ex.Message); }
            }
            var changed = new List<ConfigEntryBase>();
            lock (_gate)
            {
                OrphanedEntries.Clear();
                foreach (var kv in values)
                {
                    if (!_entries.TryGetValue(kv.Key, out var entry))
                        OrphanedEntries[kv.Key] = kv.Value;
                    else if (entry.Load(kv.Value))
                        changed.Add(entry);
                }
            }
            _loading = true;
            try { foreach (var entry in changed) OnSettingChanged(entry); }
            finally { _loading = false; }
        }

        /// <summary>Writes every bound entry with its description, type and default, then the
        /// orphaned lines, section by section.</summary>
        public void Save()
        {
            lock (_gate)
            {
                var text = new StringBuilder();
                if (_owner != null)
                    text.Append("## Settings file was created by plugin ").Append(_owner.Name).Append(" v").Append(_owner.Version)
                        .Append("\n## Plugin GUID: ").Append(_owner.GUID).Append("\n\n");
                var sections = _order.Select(e => e.Definition.Section).Concat(OrphanedEntries.Keys.Select(d => d.Section)).Distinct();
                foreach (string section in sections)
                {
                    text.Append('[').Append(section).Append("]\n\n");
                    foreach (var entry in _order.Where(e => e.Definition.Section == section))
                        entry.WriteTo(text);
                    foreach (var orphan in OrphanedEntries.Where(o => o.Key.Section == section))
                        text.Append(orphan.Key.Key).Append(" = ").Append(orphan.Value).Append("\n\n");
                }
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
                string temp = ConfigFilePath + ".tmp";
                File.WriteAllText(temp, text.ToString(), new UTF8Encoding(false));
                File.Move(temp, ConfigFilePath, true);
            }
        }

        // Called by an entry whose value changed: the entry's handlers, the file's, then the save.
        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            Raise(entry.SettingChangedHandlers(), entry, EventArgs.Empty);
            Raise(SettingChanged, this, new SettingChangedEventArgs(entry));
            if (SaveOnConfigSet && !_loading)
                Save();
        }

        // A throwing handler is logged and the next one still runs.
        static void Raise<TArgs>(EventHandler<TArgs> handler, object sender, TArgs args)
        {
            if (handler == null)
                return;
            foreach (EventHandler<TArgs> h in handler.GetInvocationList())
            {
                try { h(sender, args); }
                catch (Exception ex) { Log.LogError("A SettingChanged handler failed: " + ex); }
            }
        }

        static void Raise(EventHandler handler, object sender, EventArgs args)
        {
            Raise<EventArgs>(handler == null ? null : new EventHandler<EventArgs>(handler), sender, args);
        }
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public ConfigEntryBase ChangedSetting { get; }

        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }
    }

    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }

        public ConfigDefinition(string section, string key)
        {
            Check(section, "section");
            Check(key, "key");
            if (key.Contains('='))
                throw new ArgumentException("A key cannot contain '=': " + key);
            Section = section;
            Key = key;
        }

        static void Check(string value, string what)
        {
            // This stub refuses fewer names than BepInEx, which also rejects tab, backslash and
            // both quote marks in sections and keys and rejects '=' in a section too; here those
            // pass, and only a key is checked for '='.
            if (value == null || value.Trim() != value || value.IndexOfAny(new[] { '\n', '\r', '[', ']' }) >= 0 || value.StartsWith("#"))
                throw new ArgumentException("Invalid " + what + " name: '" + value + "'");
        }

        public bool Equals(ConfigDefinition other) { return other != null && Section == other.Section && Key == other.Key; }
        public override bool Equals(object obj) { return Equals(obj as ConfigDefinition); }
        public override int GetHashCode() { return HashCode.Combine(Section, Key); }
        public override string ToString() { return Section + "." + Key; }
    }

    public class ConfigDescription
    {
        public static ConfigDescription Empty { get; } = new ConfigDescription("");

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        /// <summary>Objects for the config manager, such as its ordering attributes.</summary>
        public object[] Tags { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }
    }
}
