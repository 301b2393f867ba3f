/*
 * Takes real screenshots and a clip in the shared game and inspects what reaches a local fake
 * Discord. Each screenshot kind goes to its own webhook or, when that one is empty, to the global
 * one. The PNG's file name shows the kind, and two sampled pixels show whether the HUD bar and the
 * player were drawn. Hub buttons are checked against the client's per-kind switches. The clip test
 * checks the WebP's size, length and first frame, the HUD notice, and the sender-name fallback
 * after a refusal.
 */
using System.Linq;
using DiscordWebhook;
using KydlCore.Features.Hub.Contracts;
using SkiaSharp;
using ValheimDiscordRelay.Client;
using Xunit;

namespace ValheimDiscordRelay.Tests
{
    /// <summary>The three screenshot kinds from keys and hub buttons, each to its webhook, and the clip.</summary>
    public class ScreenshotClipTests
    {
        /// <summary>
        /// Command prefixes: a URL appended sets that webhook, and the bare command clears it.
        /// </summary>
        private const string GlobalHook = "cfg Screenshots/Server - Webhook URL=", HudHook = "cfg Screenshots/Server - HUD Hidden Webhook URL=",
            BareHook = "cfg Screenshots/Server - HUD And Player Hidden Webhook URL=";

        /// <summary>The screenshot's PNG: whether it shows the HUD bar and the player's box.</summary>
        private static (bool Hud, bool Player) Shows(DiscordMessage message)
        {
            // Checks the sender and the file name, whose suffix gives the kind, then samples two
            // fixed points through CaptureChecks for the HUD bar and the player.
            Assert.Equal("Astrid", message.Username);
            var png = message.Attachments.Single();
            Assert.Matches(@"^valheim-screenshot-\d{8}-\d{6}(-nohud|-nohud-noplayer)?\.png$", png.Name);
            using SKBitmap shot = SKBitmap.Decode(png.Data);
            return (CaptureChecks.IsHudBar(shot.GetPixel(shot.Width / 10, shot.Height * 55 / 1000)),
                CaptureChecks.IsPlayerBox(shot.GetPixel(shot.Width / 2, shot.Height * 6 / 10)));
        }

        [Fact]
        public void EachScreenshotKeyPostsItsKindToItsWebhookOrTheGlobalOneAndTheHudAndPlayerComeBack()
        {
            var game = TestGame.Shared;
            using var discord = new TestDiscord();
            try
            {
                CaptureChecks.Respawn(game);
                game.Run(GlobalHook + discord.Url("shots"), HudHook + discord.Url("nohud"), BareHook + discord.Url("bare"));
                // Presses a key and waits until that one hook holds the expected running total.
                void Shot(string key, string hook, int count)
                {
                    game.Run("key " + key);
                    game.RunUntil(() => discord.To(hook).Count == count, 10, key + " to " + hook);
                }
                Shot("PageUp", "shots", 1);
                Shot("P", "nohud", 1);
                Shot("LeftAlt+P", "bare", 1);
                // With the bare hook cleared, that kind falls back to the global hook, yet its
                // file keeps the -nohud-noplayer name.
                game.Run(BareHook);
                Shot("LeftAlt+P", "shots", 2);
                // A last normal shot shows the HUD and the player are drawn again after the hidden
                // kinds.
                Shot("PageUp", "shots", 3);
                Assert.Equal((true, true), Shows(discord.To("shots")[0]));
                Assert.Equal((false, true), Shows(discord.To("nohud")[0]));
                Assert.Equal((false, false), Shows(discord.To("bare")[0]));
                Assert.EndsWith("-nohud-noplayer.png", discord.To("shots")[1].Attachments[0].Name);
                Assert.Equal((true, true), Shows(discord.To("shots")[2]));
                // Five in all, three to shots and one each to nohud and bare, so no shot was sent
                // twice or to an extra hook.
                Assert.Equal(5, discord.Server.Messages.Count);
            }
            finally { game.Run(GlobalHook, HudHook, BareHook); }
        }

        [Fact]
        public void HubButtonTakesItsShotAndASwitchedOffKindHasNeitherKeyNorButton()
        {
            var game = TestGame.Shared;
            using var discord = new TestDiscord();
            try
            {
                CaptureChecks.Respawn(game);
                // Only the global hook is set. With HUD Hidden switched off on the client, P posts
                // nothing within the second waited.
                game.Run(GlobalHook + discord.Url("shots"), "cfg Screenshots/Client - HUD Hidden Enabled=false", "key P", "wait 1");
                Assert.Empty(discord.Server.Messages);
                // The hub lists a button only for active kinds, labelled with its key.
                string hub = KyHub.Describe();
                Assert.Contains("button: Screenshot with HUD (PageUp)", hub);
                Assert.DoesNotContain("Screenshot without HUD (P)", hub);
                // The bare kind has no hook of its own, so the hub press posts to the global one,
                // and its image shows neither the HUD nor the player.
                game.Run("hub press Screenshot without HUD and without your character");
                game.RunUntil(() => discord.To("shots").Count == 1, 10, "the hub's screenshot");
                Assert.Equal((false, false), Shows(discord.To("shots")[0]));
            }
            finally { game.Run(GlobalHook, "cfg Screenshots/Client - HUD Hidden Enabled=true"); }
        }

        [Fact]
        public void ClipOfPreAndPostSecondsIsPostedWithItsNoticeAndARefusedSenderNameFallsBack()
        {
            var game = TestGame.Shared;
            using var discord = new TestDiscord();
            // A second fake Discord that rejects messages sent under the configured sender name.
            using var refusing = new TestDiscord(refuseName: ClipConfig.SenderName);
            using var console = new ConsoleCapture();
            try
            {
                CaptureChecks.Respawn(game);
                game.Run(CaptureChecks.VideoSettings(""));
                // Two seconds before and after the key; waiting 2.5 s first lets the part before
                // the key be recorded.
                game.Run("cfg Clips/Server - Webhook URL=" + discord.Url("clips"), "cfg Clips/Client - Pre Duration=2",
                    "cfg Clips/Client - Post Duration=2", "wait 2.5", "key PageDown");
                game.RunUntil(() => discord.To("clips").Count == 1, 20, "the clip");
                var clip = discord.To("clips")[0];
                Assert.Equal("ValheimRelay Clips", clip.Username);
                Assert.Equal("Astrid saved a clip.", clip.Content);
                var webp = clip.Attachments.Single();
                Assert.Matches(@"^clip-\d{6}\.webp$", webp.Name);
                var info = CaptureChecks.WebPInfo(webp.Data);
                Assert.Equal((480, 270), (info.Width, info.Height));
                // About 4 s from the 2 + 2 durations, with 600 ms of tolerance each way.
                Assert.InRange(info.DurationMs, 3400, 4600);
                using (SKBitmap first = CaptureChecks.Frame(webp.Data, 0))
                    Assert.True(CaptureChecks.IsPlayerBox(first.GetPixel(240, 162)), "no player in the clip");
                // The HUD notice is read from captured console output.
                game.RunUntil(() => console.Text.Contains("[MessageHud] TopLeft: Clip sent to Discord."), 5, "the HUD notice");

                // Refused once, the plain name is used from then on.
                ClientCaptureService.SendClipFile(refusing.Url("clips"), webp.Name, webp.Data, null);
                // After the refusal the same file is resent under the plain name.
                Assert.Equal("Valheim Clips", refusing.To("clips").Single().Username);
                // A later send to a different webhook still uses the plain name, so the refusal is
                // remembered across calls.
                ClientCaptureService.SendClipFile(discord.Url("later"), webp.Name, webp.Data, null);
                Assert.Equal("Valheim Clips", discord.To("later").Single().Username);
            }
            finally
            {
                // Restores the video settings and the 4 s durations for the other tests.
                game.Run(CaptureChecks.DefaultVideoSettings);
                game.Run("cfg Clips/Server - Webhook URL=", "cfg Clips/Client - Pre Duration=4", "cfg Clips/Client - Post Duration=4");
            }
        }
    }
}
