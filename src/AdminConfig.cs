using BepInEx.Configuration;

namespace ValheimDiscordRelay
{
    /// <summary>[General] settings of the server admin; ModSettings binds them.</summary>
    internal static class AdminConfig
    {
        /// <summary>The ServerSync lock: on, only adminlist.txt players change synced settings.</summary>
        internal static ConfigEntry<bool> LockConfiguration;
        /// <summary>AdminOnly; VersionEnforcement turns the version gate on from it.</summary>
        internal static ConfigEntry<bool> RequireSameVersion;
        internal static ConfigEntry<bool> LogSuccessfulSends;
    }
}
