using System.Linq;
using System.Text.Json;
using ValheimDiscordRelay.Server;
using Xunit;

namespace ValheimDiscordRelay.Tests
{
    /// <summary>
    /// A boss's death in the game that owns it: the chat line, the embed with each player's damage, then the
    /// video, made in this game or (Server - Video Source "Last Attacker") in the last attacker's.
    /// </summary>
    public class BossTests
    {
        /// <summary>The boss webhook and small videos (2 + 2 s of the 480x270, 20 fps death frames).</summary>
        private static string[] Settings(string url) => CaptureChecks.VideoSettings("").Concat(new[]
        {
            "cfg Boss Death/Server - Webhook URL=" + url, "cfg Boss Death/Client - Video Pre Duration=2", "cfg Boss Death/Client - Video Post Duration=2"
        }).ToArray();

        private static readonly string[] Defaults = CaptureChecks.DefaultVideoSettings.Concat(new[]
        {
            "cfg Boss Death/Server - Webhook URL=", "cfg Boss Death/Client - Video Pre Duration=4", "cfg Boss Death/Client - Video Post Duration=4",
            "cfg Boss Death/Client - Game Chat Message=true", "cfg General/Enable Boss Death=true", "cfg Boss Death/Server - Video Source=Boss Owner"
        }).ToArray();

        /// <summary>Bjorn's game joined to the shared hosted world, once it has spawned.</summary>
        internal static HostProcess JoinShared(TestGame game, string cfg = null)
        {
            var bjorn = new HostProcess("client", "Bjorn", "76561190000000001", connect: "127.0.0.1:" + game.Session.Options.Port, cfg: cfg);
            game.RunUntil(() => bjorn.Output.Contains("[Game] Bjorn spawned"), 60, "Bjorn's arrival");
            return bjorn;
        }

        private static JsonElement Embed(DiscordWebhook.DiscordMessage message) => message.Embeds.Single();
        private static string Damage(DiscordWebhook.DiscordMessage message) => Embed(message).GetProperty("fields")[0].GetProperty("value").GetString();

        private static (int Width, int Height, int Frames, int DurationMs) Video(DiscordWebhook.DiscordMessage message)
        {
            Assert.Empty(message.Embeds);
            var file = message.Attachments.Single();
            Assert.Matches(@"^boss-death-\d{6}\.webp$", file.Name);
            return CaptureChecks.WebPInfo(file.Data);
        }

        [Fact]
        public void ABossKillSaysItsLineThenPostsTheEmbedThenTheVideoAndEachSwitchHoldsItsPart()
        {
            var game = TestGame.Shared;
            using var discord = new TestDiscord();
            using var console = new ConsoleCapture();
            string[] lines() => console.Text.Split('\n').Where(l => l.StartsWith("[Chat] Astrid: ") && l.Contains("Eikthyr")).ToArray();
            try
            {
                game.Run(Settings(discord.Url("boss")));
                // Chat lines ahead in the server's queue hold the embed back past the video's encoding.
                game.Run("cfg Chat/Server - Webhook URL=" + discord.Url("chat"), "cfg Chat/Server - Minimum Send Interval Ms=1000", "wait 2.5");
                game.Run("say 1", "say 2", "say 3", "say 4", "say 5", "spawn Eikthyr", "hit Eikthyr 200 SwordIron", "hit Eikthyr 450");
                game.RunUntil(() => discord.To("boss").Count == 2, 30, "the embed and the video");
                var embed = discord.To("boss")[0];
                Assert.Equal("Boss Death Announcement!", embed.Username);
                Assert.Equal("Eikthyr has been defeated!", Embed(embed).GetProperty("title").GetString());
                Assert.Equal("Killed by **Astrid**", Embed(embed).GetProperty("description").GetString());
                // The health the hits took (200, then the 300 left), not the hits' 650.
                Assert.Equal("**Astrid** — 500 (100%)", Damage(embed));
                var video = Video(discord.To("boss")[1]);
                Assert.Equal((480, 270), (video.Width, video.Height));
                Assert.InRange(video.DurationMs, 3400, 4600);
                string line = lines().Single();
                Assert.Contains(BossShoutQuotes.Pool.Quotes, q => line == "[Chat] Astrid: " + q.Replace("{Boss}", "Eikthyr"));

                // A game makes one boss video at a time: the first is done a moment after its upload.
                game.Run("wait 1", "cfg Boss Death/Client - Game Chat Message=false", "spawn Eikthyr", "hit Eikthyr 500");
                game.RunUntil(() => discord.To("boss").Count == 4, 30, "the second embed and video");
                Assert.Single(lines());

                game.Run("cfg Boss Death/Client - Game Chat Message=true", "cfg General/Enable Boss Death=false", "spawn Eikthyr", "hit Eikthyr 500", "wait 3");
                Assert.Equal(4, discord.To("boss").Count);
                Assert.Single(lines());
            }
            finally { game.Run(Defaults); game.Run("cfg Chat/Server - Webhook URL=", "cfg Chat/Server - Minimum Send Interval Ms=250"); }
        }

        [Fact]
        public void TheLastAttackersGameMakesTheVideoAndWhenItCannotTheOwnersGameDoes()
        {
            var game = TestGame.Shared;
            using var discord = new TestDiscord();
            try
            {
                game.Run(Settings(discord.Url("boss")));
                game.Run("cfg Boss Death/Server - Video Source=Last Attacker");
                // Bjorn's own death frames are 640x360, so his video tells itself apart from the host's.
                using var bjorn = JoinShared(game, "[Player Deaths]\nClient - Video Resolution = 640x360\nClient - Video FPS = 20\n"
                    + "[Boss Death]\nClient - Video Pre Duration = 2\nClient - Video Post Duration = 2\n");
                game.Run("wait 2.5", "spawn Eikthyr", "hit Eikthyr 120 SwordIron", "hit Eikthyr 100 by Bjorn", "hit Eikthyr 500 by Bjorn");
                game.RunUntil(() => discord.To("boss").Count == 2, 30, "the embed and Bjorn's video");
                var embed = discord.To("boss")[0];
                Assert.Equal("Killed by **Bjorn**", Embed(embed).GetProperty("description").GetString());
                Assert.Equal("**Bjorn** — 380 (76%)\n**Astrid** — 120 (24%)", Damage(embed));
                Assert.Equal(640, Video(discord.To("boss")[1]).Width);

                // Without his death videos Bjorn's game declines, and the host's own video goes instead.
                bjorn.Do("cfg Player Deaths/Client - Video Enabled=false");
                game.Run("spawn Eikthyr", "hit Eikthyr 500 by Bjorn");
                game.RunUntil(() => discord.To("boss").Count == 4, 30, "the embed and the host's video");
                Assert.Equal("**Bjorn** — 500 (100%)", Damage(discord.To("boss")[2]));
                Assert.Equal(480, Video(discord.To("boss")[3]).Width);
            }
            finally { game.Run(Defaults); }
        }
    }
}
