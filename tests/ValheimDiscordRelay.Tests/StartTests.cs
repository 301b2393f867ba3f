/*
 * Checks the plugin's start-up and its switches, in the shared hosted game plus one separate host
 * process. It covers the load line, config sections and Harmony patches, and features starting and
 * stopping with their settings. It also covers the derived switches that combine synced, client
 * and webhook settings, and a config carrying only the EnableAll key. `cfg` commands change live
 * settings, and each test puts them back in finally so later tests on the shared game start from
 * the same values.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using ValheimDiscordRelay.Client;
using ValheimDiscordRelay.Report;
using Xunit;

namespace ValheimDiscordRelay.Tests
{
    public class StartTests
    {
        [Fact]
        public void PluginLoadsAsTheHostLoadsItWithSettingsBoundAndPatchesApplied()
        {
            var game = TestGame.Shared;
            // The load line printed to the game's log.
            Assert.Contains("ValheimDiscordRelay 2.1.2 loaded (build kydlcore-1, dll written", game.Log);
            string cfg = File.ReadAllText(game.CfgPath);
            foreach (string section in new[] { "[General]", "[Chat]", "[Screenshots]", "[Clips]", "[Player Deaths]", "[Boss Death]", "[Server Notifications]", "[Player Notifications]", "[Weekly Report]" })
                Assert.Contains(section, cfg);
            // Patched methods named as DeclaringType.Method, so overloads share one entry.
            var patched = Harmony.GetAllPatchedMethods().Select(m => m.DeclaringType.Name + "." + m.Name).ToList();
            foreach (string target in new[] { "Chat.SendText", "Character.Damage", "Character.RPC_Damage", "Player.OnDeath", "ZNet.Awake", "Game.Start", "GameCamera.UpdateCamera" })
                Assert.Contains(target, patched);
        }

        [Fact]
        public void FeaturesStartAndStopWithTheirSettingsAndTheModSwitch()
        {
            var game = TestGame.Shared;
            var features = Bootstrap.ModInstaller.Current.Features;
            Assert.True(features.IsRunning(ScreenshotsFeature.FeatureId));
            // The 0.2 s wait lets the feature set react to the changed setting before it is
            // checked.
            game.Run("cfg General/Enable Screenshots=false", "wait 0.2");
            Assert.False(features.IsRunning(ScreenshotsFeature.FeatureId));
            game.Run("cfg General/Enable Screenshots=true", "wait 0.2");
            Assert.True(features.IsRunning(ScreenshotsFeature.FeatureId));
            // The mod switch stops every feature regardless of its own setting and logs that the
            // mod is inert.
            game.Run("cfg General/Enable Mod=false", "wait 0.2");
            Assert.Contains("Config: EnableMod = False, the mod is inert", game.Log);
            Assert.False(features.IsRunning(ScreenshotsFeature.FeatureId));
            Assert.False(features.IsRunning(WeeklyReportFeature.FeatureId));
            game.Run("cfg General/Enable Mod=true", "wait 0.2");
            Assert.True(features.IsRunning(ScreenshotsFeature.FeatureId));
        }

        [Fact]
        public void DerivedSwitchesNeedTheSyncedSwitchTheClientSwitchAndForScreenshotKindsAWebhook()
        {
            var game = TestGame.Shared;
            try
            {
                // With no webhook set anywhere, no screenshot kind is active.
                Assert.False(ClientConfig.ScreenshotKindActive(ScreenshotMode.HudHidden));
                // Spaces around the URL are trimmed, as the next assertion shows.
                game.Run("cfg Screenshots/Server - Webhook URL= http://global ");
                // A kind without its own hook falls back to the global one.
                Assert.Equal("http://global", ClientConfig.ScreenshotWebhookFor(ScreenshotMode.HudAndPlayerHidden));
                Assert.True(ClientConfig.ScreenshotKindActive(ScreenshotMode.HudHidden));
                game.Run("cfg Screenshots/Server - HUD Hidden Webhook URL=http://hud");
                Assert.Equal("http://hud", ClientConfig.ScreenshotWebhookFor(ScreenshotMode.HudHidden));
                Assert.Equal("http://global", ClientConfig.ScreenshotWebhookFor(ScreenshotMode.Normal));
                // The client's per-kind switch turns off only that kind.
                game.Run("cfg Screenshots/Client - HUD Hidden Enabled=false");
                Assert.False(ClientConfig.ScreenshotKindActive(ScreenshotMode.HudHidden));
                Assert.True(ClientConfig.ScreenshotKindActive(ScreenshotMode.Normal));
                // The client's screenshot switch turns off the remaining kinds too.
                game.Run("cfg Screenshots/Client - Enabled=false");
                Assert.False(ClientConfig.ScreenshotKindActive(ScreenshotMode.Normal));

                // Deaths stay active with only their video switched off.
                game.Run("cfg Player Deaths/Client - Video Enabled=false");
                Assert.True(ClientConfig.DeathsActive);
                Assert.False(ClientConfig.DeathVideoActive);
                // Turning off the window leaves the weekly report itself on.
                game.Run("cfg Chat/Client - Enabled=false", "cfg Weekly Report/Server - Window Enabled=false");
                Assert.False(ClientConfig.ChatOn);
                Assert.True(ReportConfig.On);
                Assert.False(ReportConfig.WindowOn);
                // With the mod off, every derived switch reads false.
                game.Run("cfg General/Enable Mod=false");
                Assert.False(ClientConfig.DeathsActive || ReportConfig.On || ReportConfig.ClientOn || BossConfig.On || PlayerNotificationConfig.On);
            }
            finally
            {
                // Puts back every setting changed above, then waits for the features to follow.
                game.Run("cfg General/Enable Mod=true", "cfg Screenshots/Server - Webhook URL=", "cfg Screenshots/Server - HUD Hidden Webhook URL=",
                    "cfg Screenshots/Client - HUD Hidden Enabled=true", "cfg Screenshots/Client - Enabled=true", "cfg Player Deaths/Client - Video Enabled=true",
                    "cfg Chat/Client - Enabled=true", "cfg Weekly Report/Server - Window Enabled=true", "wait 0.2");
            }
        }

        [Fact]
        public void OldEnableAllKeyStartsWithTheModOff()
        {
            // A separate host started from a config holding only EnableAll = false under [General]
            // starts with EnableMod off.
            using var game = new HostProcess("host", "Astrid", port: TestGame.FreePort(), cfg: "[General]\nEnableAll = false\n");
            game.WaitFor("loaded");
            Assert.Contains("EnableMod=False", game.Output);
            game.Quit();
        }
    }
}
