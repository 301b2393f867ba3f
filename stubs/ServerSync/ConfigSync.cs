// Stand-in for ServerSync, the config sync library a mod bundles: a ConfigSync per mod, whose
// entries the server sends to every player's game, the lock that keeps non-admins from changing
// them, and the version gate. Members as the project's callers use them; own code. The network
// part is in SyncNetwork.cs.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;

namespace ServerSync
{
    public abstract class OwnConfigEntryBase
    {
        public abstract ConfigEntryBase BaseConfig { get; }

        /// <summary>Sent from the server to the players while true.</summary>
        public bool SynchronizedConfig = true;
    }

    public sealed class SyncedConfigEntry<T> : OwnConfigEntryBase
    {
        public readonly ConfigEntry<T> SourceConfig;

        public SyncedConfigEntry(ConfigEntry<T> sourceConfig) { SourceConfig = sourceConfig; }

        public override ConfigEntryBase BaseConfig { get { return SourceConfig; } }

        public T Value { get { return SourceConfig.Value; } set { SourceConfig.Value = value; } }
    }

    public sealed partial class ConfigSync
    {
        /// <summary>The mod's id (its plug-in GUID); the RPC names are made from it.</summary>
        public readonly string Name;
        public string DisplayName;
        public string CurrentVersion;

        /// <summary>On the server: refuse players who run no copy of the mod or another version of it.</summary>
        public bool RequireExactVersion;

        readonly List<OwnConfigEntryBase> _entries = new List<OwnConfigEntryBase>();
        OwnConfigEntryBase _lock;

        public ConfigSync(string name)
        {
            Name = name;
            DisplayName = name;
            SyncNetwork.Add(this);
        }

        /// <summary>True while the lock entry is on: then only admins may change synced values.</summary>
        public bool IsLocked { get { return _lock != null && Convert.ToBoolean(_lock.BaseConfig.BoxedValue); } }

        /// <summary>This game may change synced values: it is the server or not connected to one,
        /// or the server says this player is on its adminlist.txt.</summary>
        public bool IsAdmin { get { return !SyncNetwork.IsClient || (_connected && _adminOnServer); } }

        public SyncedConfigEntry<T> AddConfigEntry<T>(ConfigEntry<T> configEntry)
        {
            OwnConfigEntryBase existing = _entries.FirstOrDefault(e => e.BaseConfig == configEntry);
            if (existing != null)
                return (SyncedConfigEntry<T>)existing;
            var entry = new SyncedConfigEntry<T>(configEntry);
            _entries.Add(entry);
            Watch(configEntry.ConfigFile);
            return entry;
        }

        /// <summary>Adds the entry (a bool-like setting) that locks the others; only admins may change it.</summary>
        public SyncedConfigEntry<T> AddLockingConfigEntry<T>(ConfigEntry<T> lockingConfig) where T : IConvertible
        {
            SyncedConfigEntry<T> entry = AddConfigEntry(lockingConfig);
            _lock = entry;
            return entry;
        }
    }
}
