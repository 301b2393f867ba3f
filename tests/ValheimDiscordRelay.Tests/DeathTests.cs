using System;
using System.IO;
using System.Linq;
using System.Text;
using SkiaSharp;
using ValheimDiscordRelay.Client;
using Xunit;

namespace ValheimDiscordRelay.Tests
{
    /// <summary>
    /// The local player's death: the shout, the Discord message and the video. Only the first test takes a
    /// video in the shared world (a video death starts the 30 s repeat window); the quit needs a fresh game.
    /// </summary>
    public class DeathTests
    {
        [Fact]
        public void DeathIsShoutedAndPostedWithItsQuoteAndAVideoAndARepeatSaysWhyItHasNone()
        {
            var game = TestGame.Shared;
            using var discord = new TestDiscord();
            using var console = new ConsoleCapture();
            try
            {
                CaptureChecks.Respawn(game);
                game.Run(CaptureChecks.VideoSettings(discord.Url("deaths")));
                game.Run("cfg Chat/Server - Webhook URL=" + discord.Url("chat"), "wait 2.5");
                float diedAt = UnityEngine.Time.unscaledTime;
                game.Run("die tree");
                float shoutAt = 0f;
                game.RunUntil(() =>
                {
                    if (shoutAt == 0f && console.Text.Contains("[Chat] Astrid: ")) shoutAt = UnityEngine.Time.unscaledTime;
                    return shoutAt > 0f && discord.To("deaths").Count == 1;
                }, 20, "the death shout and video");
                Assert.InRange(shoutAt - diedAt, 4.9f, 6f);
                var death = discord.To("deaths")[0];
                Assert.Equal("Astrid", death.Username);
                string quote = DeathQuoteLists.For(DeathQuoteKind.Tree).Quotes.Select(q => q.Replace("{Player.name}", "Astrid"))
                    .Single(q => death.Content.Contains(q));
                var video = death.Attachments.Single();
                Assert.Matches(@"^Astrid-death-\d{6}\.webp$", video.Name);
                var info = CaptureChecks.WebPInfo(video.Data);
                Assert.Equal((480, 270), (info.Width, info.Height));
                Assert.True(info.Frames > 10, info.Frames + " frames");
                Assert.InRange(info.DurationMs, 3400, 4600);
                // The scene with the player before the death; the risen death camera looks down at the body at the end.
                using (SKBitmap first = CaptureChecks.Frame(video.Data, 0), last = CaptureChecks.Frame(video.Data, info.Frames - 1))
                {
                    Assert.True(CaptureChecks.IsPlayerBox(first.GetPixel(240, 162)), "no player in the first frame");
                    Assert.True(CaptureChecks.IsSky(first.GetPixel(240, 3)), "no sky in the first frame");
                    Assert.True(CaptureChecks.IsGround(last.GetPixel(240, 3)), "the last frame does not look down");
                }

                Assert.Contains("[Chat] Astrid: " + quote, console.Text);

                CaptureChecks.Respawn(game);
                game.Run("die fall");
                game.RunUntil(() => discord.To("deaths").Count == 2, 10, "the repeat death message");
                var repeat = discord.To("deaths")[1];
                Assert.Empty(repeat.Attachments);
                Assert.Contains("Fall damage", repeat.Content);
                Assert.Contains("Astrid died again in a very short time", repeat.Content);
                Assert.Contains("No video recording of this unfortunate death", repeat.Content);
                Assert.DoesNotContain(discord.To("chat"), m => m.Content.Contains(quote));
            }
            finally
            {
                game.Run(CaptureChecks.DefaultVideoSettings);
                game.Run("cfg Chat/Server - Webhook URL=");
                CaptureChecks.Respawn(game);
            }
        }

        [Fact]
        public void WithoutVideoTheMessageIsTextOnlyAndWithDeathsOffNothingIsSent()
        {
            var game = TestGame.Shared;
            using var discord = new TestDiscord();
            using var console = new ConsoleCapture();
            try
            {
                CaptureChecks.Respawn(game);
                game.Run("cfg Player Deaths/Server - Webhook URL=" + discord.Url("deaths"), "cfg Player Deaths/Client - Enabled=false", "die burning");
                CaptureChecks.Respawn(game);
                game.Run("cfg Player Deaths/Client - Enabled=true", "cfg Player Deaths/Client - Video Enabled=false", "die fall");
                game.RunUntil(() => discord.To("deaths").Count == 1, 10, "the death message");
                var message = discord.To("deaths")[0];
                Assert.Empty(message.Attachments);
                Assert.Equal("Astrid", message.Username);
                Assert.Contains("Fall damage", message.Content);
                // The burning death came first: once the fall's shout is out, its own would have been too.
                game.RunUntil(() => console.Text.Contains("[Chat] Astrid: "), 10, "the death shout");
                Assert.Single(console.Text.Split('\n'), l => l.StartsWith("[Chat] Astrid: "));
                Assert.Single(discord.Server.Messages);

                // A death webhook that never answers does not hold up the game.
                using var silent = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
                silent.Start();
                CaptureChecks.Respawn(game);
                game.Run("cfg Player Deaths/Server - Webhook URL=http://127.0.0.1:" + ((System.Net.IPEndPoint)silent.LocalEndpoint).Port + "/api/webhooks/1/t");
                var watch = System.Diagnostics.Stopwatch.StartNew();
                game.Run("die fall", "wait 0.2");
                Assert.InRange(watch.Elapsed.TotalSeconds, 0, 3);
            }
            finally
            {
                game.Run("cfg Player Deaths/Server - Webhook URL=", "cfg Player Deaths/Client - Enabled=true", "cfg Player Deaths/Client - Video Enabled=true");
                CaptureChecks.Respawn(game);
            }
        }

        [Fact]
        public void QuittingWhileTheVideoIsMadeSendsTheQuitMessageNamingTheCreature()
        {
            using var discord = new TestDiscord();
            using var game = new HostProcess("host", "Astrid", "76561190000000002", TestGame.FreePort());
            game.WaitFor("Astrid spawned");
            game.Do(CaptureChecks.VideoSettings(discord.Url("deaths")));
            game.Do("wait 2.5", "spawn Troll", "die by Troll", "wait 1");
            game.Quit();
            var message = discord.To("deaths").Single();
            Assert.Empty(message.Attachments);
            Assert.Contains("Astrid got killed by Troll.", message.Content);
            Assert.Contains("Astrid quit the game before the death video finished processing", message.Content);
        }
    }

    /// <summary>Settings and checks shared by the death, screenshot and clip tests.</summary>
    internal static class CaptureChecks
    {
        public static string[] VideoSettings(string deathUrl) => new[]
        {
            "cfg Player Deaths/Server - Webhook URL=" + deathUrl, "cfg Player Deaths/Client - Video Resolution=480x270",
            "cfg Player Deaths/Client - Video FPS=20", "cfg Player Deaths/Client - Video Pre Duration=2", "cfg Player Deaths/Client - Video Post Duration=2"
        };

        public static readonly string[] DefaultVideoSettings = VideoSettings("").Select(c => c.Replace("480x270", "960x540")
            .Replace("FPS=20", "FPS=30").Replace("Duration=2", "Duration=4")).ToArray();

        /// <summary>
        /// Waits for the local player to be alive (the game's 10 s respawn delay runs on scaled time), then a few
        /// frames: the plug-in takes up a new player on its next frame, and a hit before that is not its death.
        /// </summary>
        public static void Respawn(TestGame game)
        {
            UnityEngine.Time.timeScale = 40f;
            try { game.RunUntil(() => Player.m_localPlayer != null && !Player.m_localPlayer.IsDead(), 10, "the respawn"); }
            finally { UnityEngine.Time.timeScale = 1f; }
            game.Run("wait 0.2");
        }

        /// <summary>Canvas size, frame count and total duration of an animated WebP, read from its RIFF chunks.</summary>
        public static (int Width, int Height, int Frames, int DurationMs) WebPInfo(byte[] b)
        {
            Assert.Equal("RIFFWEBP", Encoding.ASCII.GetString(b, 0, 4) + Encoding.ASCII.GetString(b, 8, 4));
            int U24(int i) => b[i] | b[i + 1] << 8 | b[i + 2] << 16;
            int width = 0, height = 0, frames = 0, ms = 0;
            for (int p = 12; p + 8 <= b.Length;)
            {
                string id = Encoding.ASCII.GetString(b, p, 4);
                int size = BitConverter.ToInt32(b, p + 4), data = p + 8;
                if (id == "VP8X") { width = 1 + U24(data + 4); height = 1 + U24(data + 7); }
                if (id == "ANMF") { frames++; ms += U24(data + 12); }
                p = data + size + (size & 1);
            }
            return (width, height, frames, ms);
        }

        /// <summary>One frame of an animated WebP as shown (the frames it builds on included).</summary>
        public static SKBitmap Frame(byte[] webp, int index)
        {
            using var codec = SKCodec.Create(new MemoryStream(webp));
            var bitmap = new SKBitmap(codec.Info.Width, codec.Info.Height);
            Assert.Equal(SKCodecResult.Success, codec.GetPixels(bitmap.Info, bitmap.GetPixels(), new SKCodecOptions(index)));
            return bitmap;
        }

        // The stand-in renderer's colours: blue sky, green ground, a blue player box, a dark HUD bar.
        public static bool IsSky(SKColor c) => c.Blue > 200 && c.Blue > c.Green + 20;
        public static bool IsGround(SKColor c) => c.Green > c.Blue && c.Green > c.Red;
        public static bool IsPlayerBox(SKColor c) => c.Blue > 140 && c.Red < 90 && c.Green < 110;
        public static bool IsHudBar(SKColor c) => c.Red < 90 && c.Green < 90 && c.Blue < 90;
    }

    /// <summary>What the game writes to its console (chat lines, HUD messages) while the test runs.</summary>
    internal sealed class ConsoleCapture : IDisposable
    {
        private readonly TextWriter _old = System.Console.Out;
        private readonly StringWriter _text = new StringWriter();
        private readonly TextWriter _sync;

        public ConsoleCapture()
        {
            _sync = TextWriter.Synchronized(_text);
            System.Console.SetOut(_sync);
        }

        public string Text { get { lock (_sync) return _text.ToString(); } }

        public void Dispose() => System.Console.SetOut(_old);
    }
}
