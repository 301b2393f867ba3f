/*
 * Starts a dedicated server and one client as separate processes against a Discord imitation built
 * with rate 5. It checks that a client's shout and a burst of 30 say lines reach their webhooks,
 * with the id-suffixed name and color codes, and arrive in order despite rate-limit refusals.
 */
using System.Linq;
using Xunit;

namespace ValheimDiscordRelay.Tests
{
    public class ChatNetworkTests
    {
        [Fact]
        public void ClientChatCrossesTheNetworkWithItsNameDisplayAndABurstArrivesInOrderUnderTheRateLimit()
        {
            using var discord = new TestDiscord(rate: 5);
            int port = TestGame.FreePort();
            string cfg = "[Chat]\nServer - Normal Webhook URL = " + discord.Url("normal") + "\nServer - Shout Webhook URL = " + discord.Url("shout")
                + "\nServer - Name Display = NameWithIdSuffix\nServer - Minimum Send Interval Ms = 50\n";
            using var server = new HostProcess("server", port: port, cfg: cfg);
            using var bjorn = new HostProcess("client", "Bjorn", "76561190000000001", connect: "127.0.0.1:" + port);
            bjorn.WaitFor("[Game] Bjorn spawned", 60);

            bjorn.Do("shout Hi all");
            server.WaitUntil(() => discord.To("shout").Count == 1, 20, "the shout");
            var shout = discord.To("shout")[0];
            // NameWithIdSuffix shows the last four digits of the id 76561190000000001, hence
            // [0001].
            Assert.Equal("Bjorn [0001]", shout.Username);
            Assert.Equal("```ansi\n\u001b[2;31mHi all\n```", shout.Content);

            bjorn.Do(Enumerable.Range(1, 30).Select(i => "say line " + i).ToArray());
            server.WaitUntil(() => discord.To("normal").Count == 30, 30, "30 lines");
            Assert.Equal(Enumerable.Range(1, 30).Select(i => "```ansi\n\u001b[2;36mline " + i + "\n```"), discord.To("normal").Select(m => m.Content));
            // At least one post met a 429, yet all 30 lines arrived in order, so the relay waited
            // out refusals rather than losing lines.
            Assert.Contains(discord.Server.Rejections, r => r.Status == 429);
            Assert.Single(discord.To("shout"));
        }
    }
}
