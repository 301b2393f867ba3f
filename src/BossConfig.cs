using BepInEx.Configuration;

namespace ValheimDiscordRelay
{
    /// <summary>Boss death announcement settings; ModSettings binds them. A null entry counts as off.</summary>
    internal static class BossConfig
    {
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<string> WebhookUrl;
        internal static ConfigEntry<string> WebhookUsername;
        internal static ConfigEntry<string> VideoSource;
        internal static ConfigEntry<bool> ClientEnabled;
        internal static ConfigEntry<bool> GameChatEnabled;
        internal static ConfigEntry<bool> VideoEnabled;
        internal static ConfigEntry<int> VideoFps;
        internal static ConfigEntry<string> VideoResolution;
        internal static ConfigEntry<int> VideoPreDuration;
        internal static ConfigEntry<int> VideoPostDuration;

        /// <summary>The mod is on and the synced [General] Enable Boss Death is on.</summary>
        internal static bool On
        {
            get { return ModSettings.On && Enabled != null && Enabled.Value; }
        }

        /// <summary>This game takes part: the mod is on and [Boss Death] Client - Enabled is on.</summary>
        internal static bool ClientOn
        {
            get { return ModSettings.On && ClientEnabled != null && ClientEnabled.Value; }
        }

        /// <summary>
        /// The size of the boss video's own buffer from Client - Video Resolution (960x540 when it
        /// cannot be read); used only while death videos are off, else the death frames are reused.
        /// </summary>
        internal static void GetVideoResolution(out int width, out int height)
        {
            Client.ClientConfig.TryParseResolution(VideoResolution != null ? VideoResolution.Value : null, out width, out height);
        }
    }
}
