using BepInEx.Configuration;

namespace ValheimDiscordRelay.Server
{
    /// <summary>
    /// Server-only settings: bound into ModSettings.File and never synced, so players never
    /// receive them; AdminSettingsChannel lets admins edit them from their own game.
    /// </summary>
    internal static class AdminOnly
    {
        internal static ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        internal static ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            ConfigEntry<T> entry = ModSettings.File.Bind(section, key, defaultValue, description);
            AdminSettingsChannel.Track(entry);
            return entry;
        }
    }
}
