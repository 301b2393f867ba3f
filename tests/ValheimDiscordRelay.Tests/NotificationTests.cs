/*
 * Checks server and player notifications end to end, with real server and client processes posting
 * to a Discord imitation, then starts the server again in the same folder to see which lifecycle
 * notice each start and stop sends. A start counts as a restart only when the last clean shutdown,
 * kept in a lastshutdown file under config, lies within 120 s, so the second test backdates that
 * file to force an Up notice. Cfg turns Section/Key=Value pairs into config text for the first
 * server, and later runs reuse that file, which is edited in place.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using Xunit;

namespace ValheimDiscordRelay.Tests
{
    public class NotificationTests
    {
        /// <summary>
        /// These are the exact texts of the up and shutdown notices for the server named Dedicated,
        /// matched against the server webhook's posts.
        /// </summary>
        private const string Up = "Server \"Dedicated\" is up.", Down = "Server \"Dedicated\" is shutting down.";

        [Fact]
        public void ServerPostsUpDownAndRestartAndPlayersJoinAndLeaveWithThePopulation()
        {
            using var discord = new TestDiscord();
            int port = TestGame.FreePort();
            string connect = "127.0.0.1:" + port;
            using var server = new HostProcess("server", port: port, cfg: Cfg(discord));
            using var bjorn = new HostProcess("client", "Bjorn", "76561190000000001", connect: connect);
            using var astrid = new HostProcess("client", "Astrid", "76561190000000002", connect: connect);
            // The joins are awaited on the webhook first, since the order of the two clients is
            // not fixed; the spawn lines then confirm both are in game.
            server.WaitUntil(() => discord.To("players").Count == 2, 30, "two joins");
            bjorn.WaitFor("[Game] Bjorn spawned");
            astrid.WaitFor("[Game] Astrid spawned");
            bjorn.Do("say marker");
            server.WaitUntil(() => discord.To("chat").Count == 1, 20, "Bjorn's chat");
            // Only Bjorn quits, so his leave is the third players post, showing Population: 1.
            bjorn.Quit();
            server.WaitUntil(() => discord.To("players").Count == 3, 20, "Bjorn's leave");
            // The server quits with Astrid still online, posting Down but, as checked below, no
            // leave line for her.
            server.Quit();

            var players = discord.To("players");
            Assert.All(players, m => Assert.Equal("Player notifications", m.Username));
            Assert.Matches("^(Bjorn|Astrid) has joined the world. Population: 1. Good luck!$", players[0].Content);
            Assert.Matches("^(Bjorn|Astrid) has joined the world. Population: 2. Good luck!$", players[1].Content);
            // The two join lines must name different players, whichever joined first.
            Assert.NotEqual(players[0].Content.Split(' ')[0], players[1].Content.Split(' ')[0]);
            // Astrid, dropped with the world, gets no leave line.
            Assert.Equal(new[] { "Bjorn had to leave us. Hope they had fun. Population: 1." }, players.Skip(2).Select(m => m.Content));
            // The arrival shouts stay out of the chat while player notifications are on.
            Assert.Contains("marker", discord.To("chat").Single().Content);

            RunServer(server.Root, port);
            var notices = discord.To("server");
            Assert.All(notices, m => Assert.Equal("Server notifications", m.Username));
            // The first run posts Up then Down; the rerun starts within the window after that
            // shutdown, so it posts Restart, followed by its own Down.
            Assert.Equal(new[] { Up, Down, "Server \"Dedicated\" has restarted and is back online.", Down }, notices.Select(m => m.Content));
        }

        [Fact]
        public void AStartAfterTheWindowIsUpAndEachSwitchHoldsItsNotices()
        {
            using var discord = new TestDiscord();
            int port = TestGame.FreePort();
            string root;
            // This run starts with player notifications and the Up notice both off.
            using (var server = new HostProcess("server", port: port, cfg: Cfg(discord, "General/Enable Player Notifications=false", "Server Notifications/Server - Up Notification=false")))
            {
                root = server.Root;
                using (var bjorn = new HostProcess("client", "Bjorn", "76561190000000001", connect: "127.0.0.1:" + port))
                {
                    // Player notifications off: no join line, and the arrival shout is relayed as a shout.
                    server.WaitUntil(() => discord.To("chat").Count == 1, 30, "the arrival shout");
                    Assert.Equal("```ansi\n\u001b[2;31mI have arrived!\n```", discord.To("chat")[0].Content);
                }
                server.Quit();
                Assert.Empty(discord.To("players"));
                // Down still posts when only Up is switched off.
                Assert.Equal(new[] { Down }, discord.To("server").Select(m => m.Content));
            }

            // The last clean shutdown lies beyond the 120 s window: Up, not Restart.
            string config = Path.Combine(root, "config");
            string cfgPath = Path.Combine(config, "com.velvemex.ValheimDiscordRelay.cfg");
            // The time is written in round-trip format with the invariant culture, 200 s in the
            // past.
            File.WriteAllText(Path.Combine(config, "com.velvemex.ValheimDiscordRelay.lastshutdown"), DateTime.UtcNow.AddSeconds(-200).ToString("o", CultureInfo.InvariantCulture));
            // This edit relies on the "Key = Value" spacing that Cfg writes into the file.
            File.WriteAllText(cfgPath, File.ReadAllText(cfgPath).Replace("Server - Up Notification = false", "Server - Up Notification = true"));
            RunServer(root, port);
            // The first Down comes from the earlier run; this run adds Up, then Down.
            Assert.Equal(new[] { Down, Up, Down }, discord.To("server").Select(m => m.Content));

            // Enable Server Notifications off: neither the Restart nor the Down.
            File.WriteAllText(cfgPath, File.ReadAllText(cfgPath).Replace("Enable Server Notifications = true", "Enable Server Notifications = false"));
            RunServer(root, port);
            // The count stays at the three notices posted earlier.
            Assert.Equal(3, discord.To("server").Count);
        }

        /// <summary>The webhooks (chat, server, players) on the Discord stand-in, then "Section/Key=Value" settings.</summary>
        private static string Cfg(TestDiscord discord, params string[] settings)
        {
            var all = new[] { "Chat/Server - Webhook URL=" + discord.Url("chat"), "Server Notifications/Server - Webhook URL=" + discord.Url("server"),
                              "Player Notifications/Server - Webhook URL=" + discord.Url("players") }.Concat(settings);
            // Each entry splits at its first slash, so "Chat/Server - Webhook URL=x" becomes
            // "[Chat]\nServer - Webhook URL = x\n". Every = in the rest is spaced, and each entry
            // writes its own section header even when the section repeats.
            return string.Concat(all.Select(s => "[" + s.Substring(0, s.IndexOf('/')) + "]\n" + s.Substring(s.IndexOf('/') + 1).Replace("=", " = ") + "\n"));
        }

        /// <summary>The dedicated server started again in the same BepInEx folder, for a moment; its posts are flushed before it ends.</summary>
        private static void RunServer(string root, int port)
        {
            // Only root is passed, with no cfg, so this run uses the config already in that
            // folder.
            using var server = new HostProcess("server", port: port, root: root);
            server.WaitFor("World started");
            server.Quit();
        }
    }
}
