using BepInEx.Configuration;
using KydlCore.Common;
using KydlCore.Features.Hub.Contracts;
namespace ValheimDiscordRelay.Presentation.Hub.Registration
{
    /// <summary>Registers and removes this mod's Hub page: its title, the
    /// screenshot page and the settings tab.</summary>
    internal static class HubTabs
    {
        /// <summary>
        /// The id checked after both registration and removal; changing it changes what both
        /// methods report.
        /// </summary>
        internal const string SettingsId = "settings";

        /// <summary>Sets the mod's Hub title and registers the screenshot page.
        /// Returns whether the settings tab is present.</summary>
        internal static bool RegisterModPage(ConfigFile config, Client.ClientCaptureService service)
        {
            KyHub.SetModTitle("com.velvemex.ValheimDiscordRelay",
                "Valheim Discord Relay", null);
            Client.ScreenshotHubPage.Register("com.velvemex.ValheimDiscordRelay", config, service);
            // The result comes from this presence check, not from the Register call.
            bool registered = KyHub.HasTab("com.velvemex.ValheimDiscordRelay", SettingsId);
            ModLog.Verbose("HubTabs: settings tab " + (registered ? "registered" : "FAILED"));
            return registered;
        }

        /// <summary>Removes the screenshot panel and the settings tab, and reports
        /// whether the settings tab is gone.</summary>
        internal static bool UnregisterModPage()
        {
            // Only the settings tab decides the result, so a screenshot panel left behind is not
            // reported.
            KyHub.RemoveGroupPanel("com.velvemex.ValheimDiscordRelay", "Screenshots");
            KyHub.RemoveTab("com.velvemex.ValheimDiscordRelay", SettingsId);
            bool removed = !KyHub.HasTab("com.velvemex.ValheimDiscordRelay", SettingsId);
            if (Core.RuleLog.IsOn()) ModLog.Verbose($"HubTabs.UnregisterModPage: returns {removed} (line 28)");
            return removed;
        }
    }
}
