using BepInEx.Configuration;

namespace ValheimDiscordRelay.Server
{
    /// <summary>
    /// The server's chat relay and server notification settings; ModSettings binds them. The
    /// webhook URLs and the notification switches are AdminOnly and never reach players.
    /// </summary>
    internal static class ServerConfig
    {
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<string> WebhookUrl;
        internal static ConfigEntry<string> NormalWebhookUrl;
        internal static ConfigEntry<string> ShoutWebhookUrl;
        internal static ConfigEntry<int> MaxMessageLength;
        internal static ConfigEntry<NameDisplayMode> NameDisplay;
        internal static ConfigEntry<string> ShoutAnsi;
        internal static ConfigEntry<string> NormalAnsi;
        internal static ConfigEntry<int> QueueLimit;
        internal static ConfigEntry<int> SendIntervalMs;

        internal static ConfigEntry<bool> ServerNotificationsEnabled;
        internal static ConfigEntry<string> ServerNotificationsWebhookUrl;
        internal static ConfigEntry<bool> UseDiscordWebhookName;
        internal static ConfigEntry<bool> ServerUpNotification;
        internal static ConfigEntry<bool> ServerDownNotification;
        internal static ConfigEntry<bool> ServerRestartNotification;
        internal static ConfigEntry<int> ServerRestartWindowSeconds;
    }
}
