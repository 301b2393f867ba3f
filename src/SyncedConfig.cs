using BepInEx.Configuration;
using ServerSync;

namespace ValheimDiscordRelay
{
    /// <summary>
    /// Settings whose server value is sent to every player, bound into ModSettings.File. While
    /// the lock entry (BindLock) is on, only admins change them from their game.
    /// </summary>
    internal static class SyncedConfig
    {
        /// <summary>
        /// The plug-in's sync. RequireExactVersion stays off here: VersionEnforcement sets it from
        /// [General] Server - Require Same Version on the host only.
        /// </summary>
        internal static readonly ConfigSync Sync = new ConfigSync(ValheimDiscordRelayPlugin.ModGuid)
        {
            DisplayName = ValheimDiscordRelayPlugin.ModName,
            CurrentVersion = ValheimDiscordRelayPlugin.ModVersion
        };

        internal static ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        internal static ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            ConfigEntry<T> entry = ModSettings.File.Bind(section, key, defaultValue, description);
            Sync.AddConfigEntry(entry).SynchronizedConfig = true;
            return entry;
        }

        /// <summary>Binds the entry that locks every synced setting to admins while it is true.</summary>
        internal static ConfigEntry<bool> BindLock(string section, string key, bool defaultValue, string description)
        {
            ConfigEntry<bool> entry = ModSettings.File.Bind(section, key, defaultValue, description);
            Sync.AddLockingConfigEntry(entry);
            return entry;
        }
    }
}
