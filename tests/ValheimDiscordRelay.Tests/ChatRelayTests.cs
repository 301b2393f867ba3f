/*
 * Checks the server-side chat relay, both through the shared in-process game, whose config is
 * changed with cfg commands, and by calling ServerRelay and WebhookWorker directly.
 * TestGame.Shared carries its config into the next test, so any test that changes settings puts
 * them back afterwards, in a finally block or with trailing cfg commands.
 */
using System.Linq;
using System.Net;
using System.Threading;
using ValheimDiscordRelay.Server;
using Xunit;

namespace ValheimDiscordRelay.Tests
{
    public class ChatRelayTests
    {
        [Fact]
        public void HostChatReachesItsWebhookWithNameAndPrefixAndNormalFallsBackToTheChatUrl()
        {
            var game = TestGame.Shared;
            using var discord = new TestDiscord();
            // Normal and shout each get their own URL, and the general Webhook URL is set as well
            // so that the later fallback check has somewhere to post.
            game.Run("cfg Chat/Server - Webhook URL=" + discord.Url("fallback"),
                     "cfg Chat/Server - Normal Webhook URL=" + discord.Url("normal"),
                     "cfg Chat/Server - Shout Webhook URL=" + discord.Url("shout"),
                     "say hello", "shout Hi all");
            game.RunUntil(() => discord.To("normal").Count == 1 && discord.To("shout").Count == 1, what: "both chat lines");
            var normal = discord.To("normal")[0];
            Assert.Equal("Astrid", normal.Username);
            Assert.StartsWith("```ansi\n", normal.Content);
            Assert.Contains("hello", normal.Content);
            // Spaces are stripped so the check holds however the JSON is spaced; an empty parse
            // list tells Discord to ping no one.
            Assert.Contains("\"allowed_mentions\":{\"parse\":[]}", normal.PayloadJson.Replace(" ", ""));
            Assert.Contains("Hi all", discord.To("shout")[0].Content);

            // With the normal URL cleared, say lines must go to the general Webhook URL instead.
            game.Run("cfg Chat/Server - Normal Webhook URL=", "say again");
            game.RunUntil(() => discord.To("fallback").Count == 1, what: "the fallback");
            Assert.Contains("again", discord.To("fallback")[0].Content);

            // With Client - Enabled off, a say sent within half a second must reach no webhook;
            // the rest turns relaying back on and clears the URLs set above.
            game.Run("cfg Chat/Client - Enabled=false", "say not relayed", "wait 0.5", "cfg Chat/Client - Enabled=true", "cfg Chat/Server - Webhook URL=", "cfg Chat/Server - Shout Webhook URL=");
            Assert.DoesNotContain(discord.Server.Messages, m => m.Content.Contains("not relayed"));
        }

        [Fact]
        public void ChatTextIsCutAndMentionsDefusedWithinDiscordsLimit()
        {
            // Given 2500 x's plus a mention and a limit of 1000, the result keeps exactly 1000 x's
            // and stays within Discord's 2000-character cap.
            string text = ServerRelay.FormatChat(new string('x', 2500) + "@everyone", "\u001b[2;33m", 1000);
            Assert.True(text.Length <= 2000);
            Assert.Equal(1000, text.Count(c => c == 'x'));
            // The mention must be altered so it no longer appears verbatim, even when no color
            // prefix is given.
            Assert.False(ServerRelay.FormatChat("hi @everyone", "", 100).Contains("@everyone", System.StringComparison.Ordinal));
        }

        [Fact]
        public void NameDisplayGivesNameNumberOrIdSuffix()
        {
            var game = TestGame.Shared;
            try
            {
                // NameOnly is in force here, and the finally block restores it, so the name comes
                // back bare.
                Assert.Equal("Bjorn", ServerRelay.DisplayName("Bjorn", 5, "76561190000001234"));
                game.Run("cfg Chat/Server - Name Display=NameWithIdSuffix");
                // NameWithIdSuffix appends the id's last four digits: 76561190000001234 gives
                // [1234].
                Assert.Equal("Bjorn [1234]", ServerRelay.DisplayName("Bjorn", 5, "76561190000001234"));
                game.Run("cfg Chat/Server - Name Display=NameWithNumber");
                // Under NameWithNumber the null id is ignored, and the bracket is not the second
                // argument itself: 0 gives [1] and 7 gives [2].
                Assert.Equal("Astrid [1]", ServerRelay.DisplayName("Astrid", 0, null));
                Assert.Equal("Astrid [2]", ServerRelay.DisplayName("Astrid", 7, null));
            }
            finally { game.Run("cfg Chat/Server - Name Display=NameOnly"); }
        }

        [Fact]
        public void WorkerDropsTheOldestCountedItemWhenFullButNeverAnExemptOne()
        {
            var game = TestGame.Shared;
            using var discord = new TestDiscord();
            game.Run("cfg Chat/Server - Queue Limit=10", "cfg Chat/Server - Minimum Send Interval Ms=50");
            try
            {
                // The queue is filled before Start, so nothing is sent while it overflows.
                var worker = new WebhookWorker();
                var results = new bool?[12];
                for (int i = 0; i < 12; i++)
                {
                    int n = i;
                    // Twelve items go into a limit of 10, and item 1 is exempt and not counted;
                    // the eleventh counted item therefore forces out the oldest counted one, item
                    // 0. Enqueue still returns true for it, but its OnComplete gets false at once.
                    Assert.True(worker.Enqueue(new WebhookItem { WebhookUrl = discord.Url("q"), Username = "n", Content = "m" + n, Label = "t", ExemptFromLimit = n == 1, OnComplete = ok => results[n] = ok }));
                }
                Assert.False(results[0]);
                worker.Start();
                worker.Stop(20000);
                // Every remaining item completes with true, and the eleven reach the webhook in
                // enqueue order, with the exempt m1 keeping its place.
                Assert.All(results.Skip(1), r => Assert.True(r));
                Assert.Equal(Enumerable.Range(1, 11).Select(i => "m" + i), discord.To("q").Select(m => m.Content));
            }
            finally { game.Run("cfg Chat/Server - Queue Limit=100", "cfg Chat/Server - Minimum Send Interval Ms=250"); }
        }

        [Fact]
        public void WorkerWaitsOutRateLimitsKeepsOrderAndDropsARefusedName()
        {
            // refuseName makes the Discord imitation reject any post carrying the username
            // Refused.
            using var discord = new TestDiscord(rate: 5, refuseName: "Refused");
            var clock = System.Diagnostics.Stopwatch.StartNew();
            var worker = new WebhookWorker();
            worker.Start();
            // Items arrive after Start, so sending overlaps enqueueing; Stop then waits up to 30 s
            // for the queue to drain.
            for (int i = 0; i < 12; i++) worker.Enqueue(discord.Url("r"), "Bjorn", "line " + i);
            var refused = new WebhookItem { WebhookUrl = discord.Url("n"), Username = "Refused", Content = "named", Label = "t" };
            worker.Enqueue(refused);
            worker.Stop(30000);
            // At least Server - Minimum Send Interval Ms (250) between the 13 requests, retries aside.
            Assert.True(clock.ElapsedMilliseconds >= 12 * 250, clock.ElapsedMilliseconds + " ms");
            Assert.Equal(Enumerable.Range(0, 12).Select(i => "line " + i), discord.To("r").Select(m => m.Content));
            // The refused post is sent again without a username, the worker records this in
            // NameFallbackUsed, and only that nameless post arrives.
            Assert.True(refused.NameFallbackUsed);
            Assert.Null(discord.To("n").Single().Username);
        }
    }
}
