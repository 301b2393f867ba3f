/*
 * Checks, from inside the running game, that the mod's setup matches its settings: the config
 * sections that are bound, the hub page, which features run, and how webhooks are routed. Each
 * check reads live state such as ModSettings, ModInstaller and ClientConfig, and returns its
 * verdict as text instead of throwing. The death quote check calls another test hook through
 * reflection.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using KydlCore.Core;
using KydlCore.Features.Hub.Contracts;
using UnityEngine;
using ValheimDiscordRelay.Bootstrap;
using ValheimDiscordRelay.Client;
using ValheimDiscordRelay.Presentation.Hub.Registration;

namespace ValheimDiscordRelay.Testing
{
    /// <summary>
    /// This mod's own in-game checks, run by TestLabSupport through the selftest hook. Every
    /// method without parameters is a test and answers "PASS: ..." or "FAIL: ...".
    /// </summary>
    internal static class InGameTests
    {
        private static string SettingsBound()
        {
            ConfigFile file = ModSettings.File;
            if (file == null) return "FAIL: ModSettings.Bind has not run";
            // Each listed section must have at least one bound key, so a section renamed where the
            // settings are bound must be renamed here too.
            string[] sections = { "General", "DebugLog", "Chat", "Screenshots", "Clips", "Player Deaths", "Boss Death",
                "Server Notifications", "Player Notifications", "Weekly Report" };
            string missing = sections.FirstOrDefault(s => !file.Keys.Any(k => k.Section == s));
            return missing != null ? "FAIL: nothing bound in [" + missing + "]"
                : "PASS: " + file.Keys.Count + " settings in " + sections.Length + " sections";
        }

        private static string HubSettingsTab()
        {
            // Batch mode has no window, so no hub tab is expected and the check passes.
            if (Application.isBatchMode) return "PASS: no game window, so no hub page";
            return KyHub.HasTab(ValheimDiscordRelayPlugin.ModGuid, HubTabs.SettingsId)
                ? "PASS: the settings tab is in the KY hub" : "FAIL: no settings tab in the KY hub";
        }

        /// <summary>Read right after a setting change, this can lag by the one frame Refresh waits.</summary>
        private static string FeaturesFollowTheirSwitches()
        {
            ModInstaller installer = ModInstaller.Current;
            if (installer == null) return "FAIL: no ModInstaller";
            // Fresh feature objects serve only to read Id and IsEnabled from the current settings;
            // the installer's own running instances are looked up by Id.
            foreach (IFeature feature in new IFeature[] { new ScreenshotsFeature(), new ServerNotificationsFeature(), new WeeklyReportFeature() })
            {
                if (installer.Features.IsRunning(feature.Id) != feature.IsEnabled())
                    return "FAIL: " + feature.Id + " running=" + installer.Features.IsRunning(feature.Id) + ", enabled=" + feature.IsEnabled();
            }
            return "PASS: each feature runs exactly while it is enabled";
        }

        private static string ScreenshotWebhooksFallBack()
        {
            string global = Url(ClientConfig.ScreenshotWebhookUrl);
            // Normal has no webhook of its own, so it must always get the global URL.
            var kinds = new[] { Tuple.Create(ScreenshotMode.Normal, (ConfigEntry<string>)null),
                Tuple.Create(ScreenshotMode.HudHidden, ClientConfig.ScreenshotHudHiddenWebhookUrl),
                Tuple.Create(ScreenshotMode.HudAndPlayerHidden, ClientConfig.ScreenshotHudPlayerHiddenWebhookUrl) };
            foreach (var kind in kinds)
            {
                string own = Url(kind.Item2);
                // Example: with an empty HUD hidden URL and a global URL G,
                // ScreenshotWebhookFor(HudHidden) must return G.
                string expected = own.Length > 0 ? own : global;
                string got = ClientConfig.ScreenshotWebhookFor(kind.Item1);
                if (got != expected) return "FAIL: " + kind.Item1 + " goes to '" + got + "', expected '" + expected + "'";
            }
            return "PASS: each kind uses its own webhook, else the global one";
        }

        /// <summary>Runs the deathQuote hook for every DeathQuoteKind.</summary>
        private static string DeathQuotesComeFromTheirLists()
        {
            // DeathQuote is a private static hook on ModTestHooks, reached by reflection, so the
            // name must match exactly.
            MethodInfo hook = typeof(ModTestHooks).GetMethod("DeathQuote", BindingFlags.Static | BindingFlags.NonPublic);
            foreach (string kind in Enum.GetNames(typeof(DeathQuoteKind)))
            {
                // Each enum name is passed as text; a null or non-PASS answer from the hook is
                // reported with the kind in front.
                string result = (string)hook.Invoke(null, new object[] { kind });
                if (result == null || !result.StartsWith("PASS", StringComparison.Ordinal)) return "FAIL: " + kind + ": " + result;
            }
            return "PASS: every death quote kind comes from its own list";
        }

        private static string Url(ConfigEntry<string> entry)
        {
            // Null entries and null values both become empty, and surrounding spaces are trimmed
            // before comparing.
            return entry == null || entry.Value == null ? string.Empty : entry.Value.Trim();
        }
    }
}
