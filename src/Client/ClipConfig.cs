/*
 * Holds the clip feature's settings as static config entries plus a gamepad combo, and derives two
 * gates from them: Active needs the global mod switch, both server and client toggles and a bound
 * main key, and Ready also needs a webhook URL.
 */
using BepInEx.Configuration;
using KydlCore.Common;

namespace ValheimDiscordRelay.Client
{
    internal static class ClipConfig
    {
        internal const string Section = "Clips";
        internal const string SenderName = "ValheimRelay Clips";
        internal const string FallbackSenderName = "Valheim Clips";

        internal static ConfigEntry<bool> ServerEnabled;
        internal static ConfigEntry<string> WebhookUrl;
        internal static ConfigEntry<bool> ClientEnabled;
        internal static ConfigEntry<KeyboardShortcut> Key;
        internal static KyPadCombo Pad;
        internal static ConfigEntry<bool> IncludePlayerName;
        internal static ConfigEntry<int> PreDuration;
        internal static ConfigEntry<int> PostDuration;

        internal static bool Active
        {
            // A main key of KeyCode.None counts as unbound, so clearing the key turns the feature
            // off even with both toggles on.
            get { return ModSettings.On && ServerEnabled.Value && ClientEnabled.Value && Key.Value.MainKey != UnityEngine.KeyCode.None; }
        }

        internal static bool Ready
        {
            // Ready implies Active; a URL that is empty or only whitespace counts as missing.
            get { return Active && !string.IsNullOrWhiteSpace(WebhookUrl.Value); }
        }
    }
}
