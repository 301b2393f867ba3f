/*
 * Puts the mod's screenshot controls into the KY hub. Register adds a Settings tab that lists the
 * config entries, and a page for the Screenshots group that the hub builds through Build. Build
 * reads the current screenshot switches and key bindings on each call. It adds one button per
 * active screenshot kind, or a note when none is active. Each button runs Press, which closes the
 * hub and asks the capture service for that kind after a short delay. VisibleButtonCount builds
 * the same page and counts its buttons against the current config.
 */
using BepInEx.Configuration;
using KydlCore.Common;
using KydlCore.Features.Hub.Contracts;
using ValheimDiscordRelay.Core;

namespace ValheimDiscordRelay.Client
{
    internal static class ScreenshotHubPage
    {
        private const string SettingsTabId = "settings";
        internal const string ScreenshotsGroup = "Screenshots";
        private const float HubCloseDelaySeconds = 0.5f;

        internal static void Register(string modGuid, ConfigFile config, ClientCaptureService service)
        {
            if (RuleLog.IsOn())
            {
                ModLog.Every("ScreenshotHubPage.Register", 2d, string.Format("ScreenshotHubPage.Register(modGuid={0}, config={1}, service={2})", modGuid, config, service));
            }
            // The entries are given as a delegate, so ConfigEntries runs whenever the hub invokes
            // it, not here.
            KyHub.AddTab(
                modGuid, SettingsTabId, "Settings",
                () => KyHub.ConfigEntries(config),
                0);
            // The result only changes the diagnostic message; registration goes on even if the
            // page could not be placed.
            bool placed = KyHub.SetGroupPage(modGuid, ScreenshotsGroup, () => Build(service), true, 2);
            RelayDiagnostics.Debug("[Screenshot] Registered the Settings tab and the screenshot panel at the top of the Screenshots tab in the KY hub (" + (placed ? "ok" : "FAILED") + ").");
        }

        private static KyPage Build(ClientCaptureService service)
        {
            if (RuleLog.IsOn())
            {
                ModLog.Every("ScreenshotHubPage.Build", 2d, string.Format("ScreenshotHubPage.Build(service={0})", service));
            }
            bool hudOn = ClientConfig.ScreenshotKindActive(ScreenshotMode.Normal);
            bool hideHudOn = ClientConfig.ScreenshotKindActive(ScreenshotMode.HudHidden);
            bool hideHudAndPlayerOn = ClientConfig.ScreenshotKindActive(ScreenshotMode.HudAndPlayerHidden);

            string keyHud = KeyText(ClientConfig.ScreenshotKey.Value);
            string keyHideHud = KeyText(ClientConfig.ScreenshotHudHiddenKey.Value);
            string keyHideHudAndPlayer = KeyText(ClientConfig.ScreenshotHudPlayerHiddenKey.Value);

            // State joins all six inputs the page depends on, so any change to a switch or a key
            // gives a new string. Example: with only the HUD kind on, keys F11 and F12 and the
            // third kind unbound, State is "True|False|False|F11|F12|no key".
            KyPage page = new KyPage
            {
                State = hudOn.ToString() + "|" + hideHudOn.ToString() + "|" + hideHudAndPlayerOn.ToString()
                      + "|" + keyHud + "|" + keyHideHud + "|" + keyHideHudAndPlayer
            };

            KySection section = page.Section("Take a screenshot now");
            // With all three kinds off the page holds only this note, so VisibleButtonCount
            // returns 0.
            if (!hudOn && !hideHudOn && !hideHudAndPlayerOn)
            {
                section.Note("No screenshot kind is available: screenshots are switched off (the server's [Screenshots] Enable, or your own [Screenshots] Client - Enabled and the three Client - ... Enabled switches), or no webhook is set.");
                if (RuleLog.IsOn())
                {
                    ModLog.Every("ScreenshotHubPage.Build:52", 2d, string.Format("ScreenshotHubPage.Build: returns {0} (line 52)", page));
                }
                return page;
            }

            section.Note("Each button closes this window and sends the screenshot to Discord, the same as pressing its key. A kind you switched off, or that has no webhook, has no button.");
            if (hudOn)
            {
                // Each lambda captures the service and its mode, so the capture is requested only
                // when the button is clicked.
                section.Button("Screenshot with HUD (" + keyHud + ")",
                    () => Press(service, ScreenshotMode.Normal));
            }
            if (hideHudOn)
            {
                section.Button("Screenshot without HUD (" + keyHideHud + ")",
                    () => Press(service, ScreenshotMode.HudHidden));
            }
            if (hideHudAndPlayerOn)
            {
                section.Button("Screenshot without HUD and without your character (" + keyHideHudAndPlayer + ")",
                    () => Press(service, ScreenshotMode.HudAndPlayerHidden));
            }

            if (RuleLog.IsOn())
            {
                ModLog.Every("ScreenshotHubPage.Build:66", 2d, string.Format("ScreenshotHubPage.Build: returns {0} (line 66)", page));
            }
            return page;
        }

        /// <summary>
        /// The buttons this page shows right now, 0 when nothing can be captured.
        /// </summary>
        internal static int VisibleButtonCount(ClientCaptureService service)
        {
            if (RuleLog.IsOn())
            {
                ModLog.Verbose(string.Format("ScreenshotHubPage.VisibleButtonCount(service={0})", service));
            }
            int count = 0;
            foreach (KySection visibleSection in Build(service).Sections)
            {
                foreach (KyRow row in visibleSection.Rows)
                {
                    if (row is KyButtonRow)
                    {
                        count++;
                    }
                }
            }

            if (RuleLog.IsOn())
            {
                ModLog.Verbose(string.Format("ScreenshotHubPage.VisibleButtonCount: returns {0} (line 83)", count));
            }
            return count;
        }

        /// <summary>
        /// Closes the hub window and requests the given screenshot after a short delay,
        /// so the window is gone before the capture starts.
        /// </summary>
        internal static void Press(ClientCaptureService service, ScreenshotMode mode)
        {
            if (RuleLog.IsOn())
            {
                ModLog.Every("ScreenshotHubPage.Press", 2d, string.Format("ScreenshotHubPage.Press(service={0}, mode={1})", service, mode));
            }
            try
            {
                // The hub is closed first. An exception from either call is reported with the mode
                // name instead of escaping the button handler.
                KyHub.Close();
                service.RequestScreenshot(mode, HubCloseDelaySeconds);
            }
            catch (System.Exception ex)
            {
                if (RuleLog.IsOn())
                {
                    RuleLog.Verbose("ScreenshotHubPage.94: caught " + ex.GetType().FullName + ": " + ex.Message);
                }
                RelayDiagnostics.Error("Screenshot button (" + mode.ToString() + ") failed.", ex);
            }
        }

        private static string KeyText(KeyboardShortcut shortcut)
        {
            if (RuleLog.IsOn())
            {
                ModLog.Every("ScreenshotHubPage.KeyText", 2d, string.Format("ScreenshotHubPage.KeyText(shortcut={0})", shortcut));
            }
            // A shortcut with no main key is shown as "no key", so a label reads "(no key)"
            // instead of the shortcut's own text.
            string result = shortcut.MainKey == UnityEngine.KeyCode.None ? "no key" : shortcut.ToString();
            if (RuleLog.IsOn())
            {
                ModLog.Every("ScreenshotHubPage.KeyText:103", 2d, "ScreenshotHubPage.KeyText: returns " + result + " (line 103)");
            }
            return result;
        }
    }
}
