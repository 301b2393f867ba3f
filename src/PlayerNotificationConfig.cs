using BepInEx.Configuration;

namespace ValheimDiscordRelay
{
    /// <summary>Join/leave notification settings; ModSettings binds them.</summary>
    internal static class PlayerNotificationConfig
    {
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<string> WebhookUrl;
        internal static ConfigEntry<string> ArrivalAvatarUrl;
        internal static ConfigEntry<string> LeaveAvatarUrl;

        /// <summary>
        /// The mod is on and the synced [General] Enable Player Notifications is on (a null entry
        /// counts as off). On, the game's arrival shout is held back for the join/leave posts.
        /// </summary>
        internal static bool On
        {
            get { return ModSettings.On && Enabled != null && Enabled.Value; }
        }
    }
}
