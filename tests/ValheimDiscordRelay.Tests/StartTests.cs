using System.IO;
using System.Linq;
using HarmonyLib;
using Xunit;

namespace ValheimDiscordRelay.Tests
{
    public class StartTests
    {
        [Fact]
        public void PluginLoadsAsTheHostLoadsItWithSettingsBoundAndPatchesApplied()
        {
            var game = TestGame.Shared;
            Assert.Contains("ValheimDiscordRelay 2.1.2 loaded (build kydlcore-1, dll written", game.Log);
            string cfg = File.ReadAllText(game.CfgPath);
            foreach (string section in new[] { "[General]", "[Chat]", "[Screenshots]", "[Clips]", "[Player Deaths]", "[Boss Death]", "[Server Notifications]", "[Player Notifications]", "[Weekly Report]" })
                Assert.Contains(section, cfg);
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
            game.Run("cfg General/Enable Screenshots=false", "wait 0.2");
            Assert.False(features.IsRunning(ScreenshotsFeature.FeatureId));
            game.Run("cfg General/Enable Screenshots=true", "wait 0.2");
            Assert.True(features.IsRunning(ScreenshotsFeature.FeatureId));
            game.Run("cfg General/Enable Mod=false", "wait 0.2");
            Assert.Contains("Config: EnableMod = False, the mod is inert", game.Log);
            Assert.False(features.IsRunning(ScreenshotsFeature.FeatureId));
            Assert.False(features.IsRunning(WeeklyReportFeature.FeatureId));
            game.Run("cfg General/Enable Mod=true", "wait 0.2");
            Assert.True(features.IsRunning(ScreenshotsFeature.FeatureId));
        }

        [Fact]
        public void OldEnableAllKeyStartsWithTheModOff()
        {
            using var game = new HostProcess("host", "Astrid", port: TestGame.FreePort(), cfg: "[General]\nEnableAll = false\n");
            game.WaitFor("loaded");
            Assert.Contains("EnableMod=False", game.Output);
            game.Quit();
        }
    }
}
