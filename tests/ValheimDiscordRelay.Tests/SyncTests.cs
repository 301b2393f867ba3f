using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace ValheimDiscordRelay.Tests
{
    /// <summary>A dedicated server whose adminlist.txt holds Bjorn, and its players: synced settings, the
    /// lock, the server-only settings admins edit, and the version gate.</summary>
    public class SyncTests
    {
        const string Clips = "Clips/Server - Webhook URL", Chat = "Chat/Server - Webhook URL", Lock = "General/Server - Lock Configuration";

        static HostProcess Server(int port)
        {
            string root = TestGame.NewRoot("[Clips]\nServer - Webhook URL = http://srv/clips\n\n[Chat]\nServer - Webhook URL = http://srv/chat\n");
            File.WriteAllText(Path.Combine(root, "adminlist.txt"), "76561190000000001\n");
            return new HostProcess("server", port: port, root: root);
        }

        /// <summary>The setting's value in that game (after setting it, when a value is given).</summary>
        static string Cfg(HostProcess game, string path, string set = null)
        {
            game.Do("cfg " + path + (set == null ? "" : "=" + set));
            return game.Output.Split('\n').Last(l => l.StartsWith(path + " = ", StringComparison.Ordinal)).Substring(path.Length + 3);
        }

        static void WaitCfg(HostProcess game, string path, string value)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(20);
            string now;
            while ((now = Cfg(game, path)) != value)
                Assert.True(DateTime.UtcNow < end, path + " is " + now + ", not " + value + "\n" + game.Output);
        }

        static string ServerFile(HostProcess server) => File.ReadAllText(Path.Combine(server.Root, "config", "com.velvemex.ValheimDiscordRelay.cfg"));

        [Fact]
        public void ServerValuesReachPlayersTheLockKeepsNonAdminsOutAndAdminsEditServerOnlySettings()
        {
            int port = TestGame.FreePort();
            using var server = Server(port);
            using var bjorn = new HostProcess("client", "Bjorn", "76561190000000001", connect: "127.0.0.1:" + port);
            using var erik = new HostProcess("client", "Erik", "76561190000000003", connect: "127.0.0.1:" + port);
            bjorn.WaitFor("this player is an admin", 60);
            erik.WaitFor("this player is not an admin", 60);

            // The synced URL is the server's in both games; the server-only one reaches the admin only.
            Assert.Equal("http://srv/clips", Cfg(erik, Clips));
            Assert.Equal("http://srv/clips", Cfg(bjorn, Clips));
            WaitCfg(bjorn, Chat, "http://srv/chat");
            Assert.Equal("", Cfg(erik, Chat));

            // Locked (the default): Erik's change is undone, Bjorn's is saved by the server and reaches Erik.
            Assert.Equal("http://srv/clips", Cfg(erik, Clips, "http://erik/1"));
            bjorn.Do("cfg " + Clips + "=http://bjorn/1");
            WaitCfg(erik, Clips, "http://bjorn/1");
            Assert.Contains("Server - Webhook URL = http://bjorn/1", ServerFile(server));

            // Server-only: Bjorn's change is applied and saved on the server; Erik neither sees nor changes it.
            bjorn.Do("cfg " + Chat + "=http://bjorn/chat");
            WaitCfg(server, Chat, "http://bjorn/chat");
            Assert.Contains("Server - Webhook URL = http://bjorn/chat", ServerFile(server));
            erik.Do("cfg " + Chat + "=http://erik/chat", "wait 0.5");
            Assert.Equal("http://bjorn/chat", Cfg(server, Chat));
            Assert.Equal("http://bjorn/chat", Cfg(bjorn, Chat));

            // Unlocked by the admin: Erik's change goes through to the server and on to Bjorn.
            bjorn.Do("cfg " + Lock + "=false");
            WaitCfg(erik, Lock, "false");
            erik.Do("cfg " + Clips + "=http://erik/2");
            WaitCfg(bjorn, Clips, "http://erik/2");
            Assert.Contains("Server - Webhook URL = http://erik/2", ServerFile(server));
        }

        [Fact]
        public void RequireSameVersionRefusesAPlayerWithoutTheModUntilItIsTurnedOff()
        {
            int port = TestGame.FreePort();
            using var server = Server(port);
            using (var sven = new HostProcess("client", "Sven", "76561190000000004", connect: "127.0.0.1:" + port, noMod: true))
            {
                sven.WaitFor("[Net] Connection failed: Incompatible version", 60);
                sven.WaitFor("[Net] Disconnected from the server");
            }
            Assert.Contains("Refused 'Sven' (id 76561190000000004): it runs no copy of ValheimDiscordRelay, and this server requires ValheimDiscordRelay 2.1.2", server.Output);
            Assert.DoesNotContain("Sven connected", server.Output);
            Assert.Single(Regex.Matches(server.Output, "Version check is ON: only players with ValheimDiscordRelay 2.1.2 can join"));

            server.Do("cfg General/Server - Require Same Version=false");
            using var again = new HostProcess("client", "Sven", "76561190000000004", connect: "127.0.0.1:" + port, noMod: true);
            server.WaitFor("[Net] Sven connected", 60);
        }
    }
}
