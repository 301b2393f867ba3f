using BepInEx.Configuration;
using KydlCore.Common;
using ValheimDiscordRelay.Server;

namespace ValheimDiscordRelay.Client
{
    /// <summary>
    /// Chat, screenshot and player-death settings of this game; ModSettings binds the fields.
    /// The derived switches need the mod on and every switch of the feature, as ClipConfig.Active
    /// does. An entry that is still null counts as off.
    /// </summary>
    internal static class ClientConfig
    {
        internal static ConfigEntry<bool> ChatEnabled;
        internal static ConfigEntry<int> ChatMaxMessageLength;

        internal static ConfigEntry<bool> ScreenshotServerEnabled;
        internal static ConfigEntry<string> ScreenshotWebhookUrl;
        internal static ConfigEntry<string> ScreenshotHudHiddenWebhookUrl;
        internal static ConfigEntry<string> ScreenshotHudPlayerHiddenWebhookUrl;
        internal static ConfigEntry<bool> ScreenshotNormalEnabled;
        internal static ConfigEntry<bool> ScreenshotHudHiddenEnabled;
        internal static ConfigEntry<bool> ScreenshotHudPlayerHiddenEnabled;
        internal static ConfigEntry<bool> ScreenshotEnabled;
        internal static ConfigEntry<KeyboardShortcut> ScreenshotKey;
        internal static ConfigEntry<KeyboardShortcut> ScreenshotHudHiddenKey;
        internal static ConfigEntry<KeyboardShortcut> ScreenshotHudPlayerHiddenKey;
        internal static KyPadCombo ScreenshotPad;
        internal static KyPadCombo ScreenshotHudPad;
        internal static KyPadCombo ScreenshotBarePad;
        internal static ConfigEntry<bool> IncludeScreenshotPlayerName;

        internal static ConfigEntry<bool> DeathServerEnabled;
        internal static ConfigEntry<string> DeathVideoWebhookUrl;
        internal static ConfigEntry<bool> DeathEnabled;
        internal static ConfigEntry<bool> DeathVideoEnabled;
        internal static ConfigEntry<int> DeathVideoFps;
        internal static ConfigEntry<string> DeathVideoResolution;
        internal static ConfigEntry<int> DeathVideoPreDuration;
        internal static ConfigEntry<int> DeathVideoPostDuration;
        internal static ConfigEntry<bool> DeathCameraEnabled;
        internal static ConfigEntry<float> DeathCameraHeight;
        internal static ConfigEntry<bool> DeathCameraLookAtKiller;

        private static bool Is(ConfigEntry<bool> entry) { return entry != null && entry.Value; }

        /// <summary>This game relays its chat: the synced [General] Enable Chat and [Chat] Client - Enabled.</summary>
        internal static bool ChatOn
        {
            get { return ModSettings.On && Is(ServerConfig.Enabled) && Is(ChatEnabled); }
        }

        /// <summary>The synced [General] Enable Screenshots and [Screenshots] Client - Enabled; the kinds are checked apart.</summary>
        internal static bool ScreenshotsActive
        {
            get { return ModSettings.On && Is(ScreenshotServerEnabled) && Is(ScreenshotEnabled); }
        }

        /// <summary>The synced switch, the client switch, the kind's own switch and a webhook for the kind.</summary>
        internal static bool ScreenshotKindActive(ScreenshotMode mode)
        {
            ConfigEntry<bool> kind = mode == ScreenshotMode.Normal ? ScreenshotNormalEnabled
                : mode == ScreenshotMode.HudHidden ? ScreenshotHudHiddenEnabled
                : mode == ScreenshotMode.HudAndPlayerHidden ? ScreenshotHudPlayerHiddenEnabled : null;
            return ScreenshotsActive && Is(kind) && ScreenshotWebhookFor(mode).Length > 0;
        }

        /// <summary>
        /// The kind's own webhook, else the global [Screenshots] Server - Webhook URL; trimmed,
        /// and empty (never null) when neither is set. Normal screenshots use the global one.
        /// </summary>
        internal static string ScreenshotWebhookFor(ScreenshotMode mode)
        {
            ConfigEntry<string> own = mode == ScreenshotMode.HudHidden ? ScreenshotHudHiddenWebhookUrl
                : mode == ScreenshotMode.HudAndPlayerHidden ? ScreenshotHudPlayerHiddenWebhookUrl : null;
            string url = own != null && !string.IsNullOrWhiteSpace(own.Value) ? own.Value
                : ScreenshotWebhookUrl != null ? ScreenshotWebhookUrl.Value : null;
            return (url ?? string.Empty).Trim();
        }

        /// <summary>Death shouts and messages: the synced [General] Enable Player Deaths and [Player Deaths] Client - Enabled.</summary>
        internal static bool DeathsActive
        {
            get { return ModSettings.On && Is(DeathServerEnabled) && Is(DeathEnabled); }
        }

        /// <summary>Death videos (and the rolling buffer boss videos can reuse): deaths on and Client - Video Enabled.</summary>
        internal static bool DeathVideoActive
        {
            get { return DeathsActive && Is(DeathVideoEnabled); }
        }

        /// <summary>The death video size from Client - Video Resolution; false and 960x540 when it cannot be read.</summary>
        internal static bool TryGetDeathResolution(out int width, out int height)
        {
            return TryParseResolution(DeathVideoResolution != null ? DeathVideoResolution.Value : null, out width, out height);
        }

        /// <summary>"WIDTHxHEIGHT" with both sides positive; otherwise false and 960x540.</summary>
        internal static bool TryParseResolution(string text, out int width, out int height)
        {
            string[] parts = (text ?? string.Empty).Split('x', 'X');
            if (parts.Length == 2 && int.TryParse(parts[0].Trim(), out width) && int.TryParse(parts[1].Trim(), out height)
                && width > 0 && height > 0)
                return true;
            width = 960;
            height = 540;
            return false;
        }
    }
}
