using System;
using System.Linq;
using KydlCore.Common;
namespace ValheimDiscordRelay.Testing
{

    /// <summary>
    /// Entry points for the test harness, keyed by their TestHook names. Each returns a plain bool,
    /// int or string, with -1 or 0 standing for a missing service, player or entry.
    /// </summary>
    internal static class ModTestHooks
    {
        [TestHook("valheimdiscordrelay.arena")]
        private static string Arena()
        {
            return TestArena.MovePlayer();
        }

        [TestHook("valheimdiscordrelay.featureRunning")]
        private static bool FeatureRunning(string id)
        {
            // Current is checked first, so a query made before the installer exists reads false
            // instead of throwing.
            return Bootstrap.ModInstaller.Current != null && Bootstrap.ModInstaller.Current.Features.IsRunning(id);
        }

        [TestHook("valheimdiscordrelay.tabRegistered")]
        private static bool TabRegistered(string id)
        {
            return KydlCore.Features.Hub.Contracts.KyHub.HasTab("com.velvemex.ValheimDiscordRelay", id);
        }

        /// <summary>This mod's own in-game tests (InGameTests), run by TestLabSupport.</summary>
        [TestHook("valheimdiscordrelay.selftest")]
        private static string SelfTest()
        {
            return TestLabSupport.RunInGameTests(typeof(InGameTests), true);
        }

        /// <summary>Number of config entries on the mod's config file; -1 when the
        /// plugin or its instance is missing.</summary>
        [TestHook("valheimdiscordrelay.configEntries")]
        private static int ConfigEntries()
        {
            // -1 keeps "plugin or instance not loaded" apart from a config file that simply has
            // zero entries.
            if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(
                    "com.velvemex.ValheimDiscordRelay", out var info) || info.Instance == null)
                return -1;
            return info.Instance.Config.Keys.Count();
        }

        /// <summary>Requests a screenshot directly: 0 normal world, 1 HUD removed,
        /// 2 HUD removed and player hidden (ScreenshotMode values). Returns 1 when
        /// the request was accepted.</summary>
        [TestHook("valheimdiscordrelay.screenshot")]
        private static int Screenshot(int mode)
        {
            // The null check comes first so && short-circuits; with no capture service the hook
            // reports 0 rather than throwing.
            return ValheimDiscordRelayPlugin.CaptureService != null && ValheimDiscordRelayPlugin.CaptureService.RequestScreenshot(
                (Client.ScreenshotMode)mode, 0f) ? 1 : 0;
        }

        /// <summary>Presses the Hub page's button for the mode
        /// (ScreenshotHubPage.Press). Returns 1 when pressed, 0 when no service is running.</summary>
        [TestHook("valheimdiscordrelay.hubButton")]
        private static int HubButton(int mode)
        {
            if (ValheimDiscordRelayPlugin.CaptureService == null)
                return 0;
            Client.ScreenshotHubPage.Press(ValheimDiscordRelayPlugin.CaptureService, (Client.ScreenshotMode)mode);
            return 1;
        }

        /// <summary>Visible button count of the screenshot page, -1 when no service is running.</summary>
        [TestHook("valheimdiscordrelay.hubButtons")]
        private static int HubButtons()
        {
            if (ValheimDiscordRelayPlugin.CaptureService == null)
                return -1;
            return Client.ScreenshotHubPage.VisibleButtonCount(ValheimDiscordRelayPlugin.CaptureService);
        }

        // mode: 0 normal, 1 HUD hidden, 2 HUD and player hidden.
        [TestHook("valheimdiscordrelay.setKindEnabled")]
        private static int SetKindEnabled(int mode, int on)
        {
            // Any mode other than 1 or 2, including out-of-range values, selects the
            // normal-screenshot entry.
            var entry = mode == 2 ? Client.ClientConfig.ScreenshotHudPlayerHiddenEnabled
                      : mode == 1 ? Client.ClientConfig.ScreenshotHudHiddenEnabled
                      :             Client.ClientConfig.ScreenshotNormalEnabled;
            entry.Value = on != 0;
            // Value is read back rather than echoing on, so the result shows what the config entry
            // holds after the set.
            return entry.Value ? 1 : 0;
        }

        [TestHook("valheimdiscordrelay.kindActive")]
        private static int KindActive(int mode)
        {
            return Client.ClientConfig.ScreenshotKindActive((Client.ScreenshotMode)mode) ? 1 : 0;
        }

        [TestHook("valheimdiscordrelay.webhookFor")]
        private static string WebhookFor(int mode)
        {
            return Client.ClientConfig.ScreenshotWebhookFor((Client.ScreenshotMode)mode);
        }

        [TestHook("valheimdiscordrelay.screenshotRunning")]
        private static int ScreenshotRunning()
        {
            return ValheimDiscordRelayPlugin.CaptureService != null
                && ValheimDiscordRelayPlugin.CaptureService.ScreenshotRunning ? 1 : 0;
        }

        /// <summary>1/0: Hud.IsUserHidden() at the moment of the call.</summary>
        [TestHook("valheimdiscordrelay.hudHidden")]
        private static int HudHidden()
        {
            return Hud.IsUserHidden() ? 1 : 0;
        }

        /// <summary>Enabled renderer count of the local player's model, or -1 when no
        /// player instance exists.</summary>
        [TestHook("valheimdiscordrelay.playerRenderers")]
        private static int PlayerRenderers()
        {
            if (Player.m_localPlayer == null)
                return -1;
            int count = 0;
            // GetComponentsInChildren(false) skips inactive objects and the loop counts only
            // enabled renderers, so a fully hidden player reads 0 while a missing player reads -1.
            foreach (var renderer in Player.m_localPlayer.GetComponentsInChildren<UnityEngine.Renderer>(false))
                if (renderer.enabled)
                    count++;
            return count;
        }

        /// <summary>1 when the EnableMod checkbox is on, 0 when off, -1 when the
        /// config entry is missing.</summary>
        [TestHook("valheimdiscordrelay.enabled")]
        private static int Enabled()
        {
            if (ModSettings.EnableMod == null)
                return -1;
            return ModSettings.EnableMod.Value ? 1 : 0;
        }

        // Live tests post to the webhook held by VDR_TEST_WEBHOOK; null when unset.
        private static string LiveWebhook()
        {
            string url = Environment.GetEnvironmentVariable("VDR_TEST_WEBHOOK");
            if (string.IsNullOrWhiteSpace(url))
                return null;
            // Trimmed so stray whitespace or a trailing newline in the variable does not become
            // part of the webhook URL.
            return url.Trim();
        }

        /// <summary>Requests a clip recording and upload. Returns 1 when the recording
        /// started, 0 when no service is running.</summary>
        [TestHook("valheimdiscordrelay.clip")]
        private static int Clip()
        {
            return ValheimDiscordRelayPlugin.CaptureService != null
                && ValheimDiscordRelayPlugin.CaptureService.RequestClip() ? 1 : 0;
        }

        /// <summary>1 while a recording or encode is in progress, 0 when idle.</summary>
        [TestHook("valheimdiscordrelay.clipBusy")]
        private static int ClipBusy()
        {
            return ValheimDiscordRelayPlugin.CaptureService != null
                && ValheimDiscordRelayPlugin.CaptureService.ClipBusy ? 1 : 0;
        }

        /// <summary>1 when the last video clip played back in real time,
        /// -1 before any clip was made.</summary>
        [TestHook("valheimdiscordrelay.videoPlaysInRealTime")]
        private static int VideoPlaysInRealTime()
        {
            var report = Client.ClientCaptureService.LastPlaybackReport;
            // No report means no clip has been made yet; -1 keeps that apart from a clip that
            // failed the check.
            if (!report.HasValue)
                return -1;
            return report.Value.PlaysInRealTime(0.1) ? 1 : 0;
        }

        /// <summary>1 when the last clip captured at least 75% of its wall-clock
        /// duration, -1 before any clip was made.</summary>
        [TestHook("valheimdiscordrelay.videoCaptureRateOk")]
        private static int VideoCaptureRateOk()
        {
            var report = Client.ClientCaptureService.LastPlaybackReport;
            if (!report.HasValue)
                return -1;
            // 0.75 is the 75% threshold named in the summary above.
            return report.Value.CapturedAtLeast(0.75) ? 1 : 0;
        }

        /// <summary>Captured-to-wall-clock ratio of the last clip ("none" before any
        /// clip), for a test failure message.</summary>
        [TestHook("valheimdiscordrelay.videoCaptureRate")]
        private static string VideoCaptureRate()
        {
            var report = Client.ClientCaptureService.LastPlaybackReport;
            return report.HasValue ? report.Value.Rate.ToString() : "none";
        }

        /// <summary>Posts a chat-style relay line to VDR_TEST_WEBHOOK through a
        /// WebhookWorker, then shuts the worker down so the line is flushed.
        /// name is the player name the text names.</summary>
        [TestHook("valheimdiscordrelay.liveChat")]
        private static string LiveChat(string name)
        {
            string webhook = LiveWebhook();
            if (webhook == null)
                return "ok skipped (VDR_TEST_WEBHOOK is not set)";
            // This hook owns the worker: it starts and stops it itself.
            var worker = new Server.WebhookWorker();
            worker.Start();
            worker.Enqueue(webhook, name, "[VDR test] chat line from player '" + name + "'");
            // Sleep blocks the calling thread for 1.5 s before Stop is called with 15000.
            System.Threading.Thread.Sleep(1500);
            worker.Stop(15000);
            return "ok sent";
        }

        /// <summary>Uploads a small test WebP through ClientCaptureService.SendClipFile.</summary>
        [TestHook("valheimdiscordrelay.liveClip")]
        private static string LiveClip()
        {
            string webhook = LiveWebhook();
            if (webhook == null)
                return "ok skipped (VDR_TEST_WEBHOOK is not set)";
            try
            {
                // Fixed bytes, so the upload path is tested without recording or encoding anything
                // in the game.
                byte[] bytes = Convert.FromBase64String("UklGRhoAAABXRUJQVlA4TA0AAAAvAAAAEAcQERGIiP4HAA==");
                Client.ClientCaptureService.SendClipFile(
                    webhook, "vdr-test.webp", bytes, "[VDR test] clip upload");
                return "ok";
            }
            catch (Exception e)
            {
                if (Core.RuleLog.IsOn())
                    Core.RuleLog.Verbose("ModTestHooks.194: caught " + e.GetType().FullName + ": " + e.Message);
                // The failure is returned as text, not rethrown, so the harness sees the message.
                return "error: " + e.Message;
            }
        }

        /// <summary>
        /// One accessor that both reads Character's private m_lastHit and assigns it by ref.
        /// </summary>
        private static readonly HarmonyLib.AccessTools.FieldRef<Character, HitData> LastHit =
            HarmonyLib.AccessTools.FieldRefAccess<Character, HitData>("m_lastHit");

        /// <summary>Builds a death message for the given hit kind with the local
        /// player's last hit set aside, and checks that it came from that kind's
        /// quote list.</summary>
        [TestHook("valheimdiscordrelay.deathQuote")]
        private static string DeathQuote(string kind)
        {
            HitData.HitType type;
            switch (kind)
            {
                case "Tree": type = HitData.HitType.Tree; break;
                case "Cart": type = HitData.HitType.Cart; break;
                case "Boat": type = HitData.HitType.Boat; break;
                case "Structure": type = HitData.HitType.Structural; break;
                case "Stalagmite": type = HitData.HitType.Stalagtite; break;
                case "DrawBridge": type = HitData.HitType.DrawBridge; break;
                case "Turret": type = HitData.HitType.Turret; break;
                case "Catapult": type = HitData.HitType.Catapult; break;
                case "Impact": type = HitData.HitType.Impact; break;
                // Four kinds do not share their HitType name: Structure maps to Structural,
                // Stalagmite to Stalagtite, Swimming to Drowning and AshlandsSea to AshlandsOcean.
                case "Swimming": type = HitData.HitType.Drowning; break;
                case "AshlandsSea": type = HitData.HitType.AshlandsOcean; break;
                default: return "FAIL: unknown kind " + kind;
            }
            // Enum.Parse throws for a kind the switch accepts but DeathQuoteKind lacks, so every
            // case label must also be a DeathQuoteKind name.
            var expectedKind = (Client.DeathQuoteKind)Enum.Parse(typeof(Client.DeathQuoteKind), kind);
            var player = Player.m_localPlayer;
            // The player's own last hit is stashed and cleared, so the builder sees only the hit
            // made here.
            var held = player != null ? LastHit(player) : null;
            if (player != null) LastHit(player) = null;
            Client.DeathMessage message;
            try
            {
                message = Client.DeathMessageBuilder.GetDeathMessage(
                    new HitData { m_hitType = type }, "Tester", null);
            }
            finally
            {
                // Restored in finally, so the player's real last hit survives even when the
                // builder throws.
                if (player != null) LastHit(player) = held;
            }
            KydlCore.Common.ModLog.Verbose("[Test] deathQuote " + kind +
                ": the player's own last hit (" + (held == null ? "none" : held.m_hitType.ToString()) +
                ") was set aside while building it");
            if (message == null || string.IsNullOrEmpty(message.Game))
                return "FAIL: no message for " + type;
            // A "{" left in the text means a placeholder was not filled.
            if (message.Game.Contains("{"))
                return "FAIL: unfilled placeholder: " + message.Game;
            var own = Client.DeathQuoteLists.For(expectedKind).Quotes;
            foreach (var quote in own)
                if (quote.Replace("{Player.name}", "Tester") == message.Game)
                {
                    KydlCore.Common.ModLog.Info("[Test] deathQuote " + kind + ": " + message.Game);
                    return "PASS: the " + kind + " message comes from its list";
                }
            return "FAIL: not from the " + kind + " list (live last hit overrides?): " + message.Game;
        }
    }
}
