/*
 * Checks the in-game report window both in a client process connected to a server process and in
 * the shared hosted game. The window is read from `ui` text dumps: quoted texts are pulled out in
 * order, and a row's cells or a tile's number are found by position next to a known label. The
 * tests cover the numbers shown, tab switching, column sorting, closing, the server turning the
 * window off, and the pad combo. They also cover the Modern style file with its reload, and the
 * size saved after a corner drag.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine.UIElements;
using ValheimDiscordRelay.Report;
using Xunit;

namespace ValheimDiscordRelay.Tests
{
    public class ReportWindowTests
    {
        /// <summary>
        /// Three pad buttons held together; the hosted test shows the combo toggles the window both
        /// ways.
        /// </summary>
        private const string Combo = "pad JoyLTrigger+JoyLBumper+JoyBack";

        /// <summary>The quoted texts of a `ui` dump, in order.</summary>
        private static string[] Texts(string dump) =>
            Regex.Matches(dump, "\"(.*)\"").Select(m => m.Groups[1].Value).ToArray();

        /// <summary>The texts that follow <paramref name="first"/> in the dump (a row's cells, a tile's caption).</summary>
        private static string[] After(string dump, string first, int count)
        {
            // Texts matches within one line, since . excludes newlines, and greedily takes
            // everything from a line's first quote to its last.
            string[] texts = Texts(dump);
            // Needs an exact match; the cells after it are taken in dump order, so a layout that
            // reorders texts breaks these lookups.
            int at = Array.IndexOf(texts, first);
            Assert.True(at >= 0, "no \"" + first + "\" in\n" + dump);
            return texts.Skip(at + 1).Take(count).ToArray();
        }

        private static string Tile(string dump, string caption)
        {
            string[] texts = Texts(dump);
            // A tile's value comes before its caption in the dump, so the text just before the
            // first caption match is returned; at > 0 ensures one exists.
            int at = Array.FindIndex(texts, t => t.StartsWith(caption, StringComparison.Ordinal));
            Assert.True(at > 0, "no tile " + caption + " in\n" + dump);
            return texts[at - 1];
        }

        /// <summary>The last `ui` dump a host process printed.</summary>
        private static string LastDump(HostProcess game)
        {
            string output = game.Output;
            // Everything from the last echoed `ui` command on; Substring throws if the output
            // holds no dump at all.
            return output.Substring(output.LastIndexOf("> ui\n", StringComparison.Ordinal));
        }

        private static string Dump()
        {
            // Dumps the most recently opened document; with none open the dump is empty, so Shown
            // is false.
            UIDocument doc = UIHost.OpenDocuments.LastOrDefault();
            return doc == null ? string.Empty : UIHost.Dump(doc.rootVisualElement);
        }

        private static bool Shown => Dump().Contains("#vdr-report-window");

        [Fact]
        public void OnAClientTheKeyOpensTheWindowWithTheServersNumbersATabAndTheServerCanTurnItOff()
        {
            int port = TestGame.FreePort();
            using var server = new HostProcess("server", port: port);
            using var bjorn = new HostProcess("client", "Bjorn", "76561190000000001", connect: "127.0.0.1:" + port);
            bjorn.WaitFor("[Game] Bjorn spawned", 60);

            // The kills reach the server as events and the 5 s activity batch; the window asks the server.
            bjorn.Do("spawn Greydwarf", "hit Greydwarf 500 Club", "spawn Eikthyr", "hit Eikthyr 5000 AxeBronze", "wait 5.5", "key Home", "wait 0.5", "ui");
            // The batch of activity comes every 5 s, hence the 5.5 s wait before the key asks the
            // server for its numbers.
            string dump = LastDump(bjorn);
            // Bjorn's row: one mob kill, one boss, no deaths and 540 damage, in the order the
            // hosted test maps to MobKills, BossesKilled, Deaths and Damage. The 500 and 5000 hits
            // do not add up to 540, while the Bosses tab lists 5,000 as the highest hit.
            Assert.Equal(new[] { "1", "1", "0", "540" }, After(dump, "Bjorn  (you)", 4));
            Assert.Equal("1", Tile(dump, "Players joined"));
            Assert.Equal("1", Tile(dump, "Bosses defeated"));
            Assert.Equal("540", Tile(dump, "Top damage: Bjorn"));
            Assert.Contains("\"Players (1)\"", dump);

            // Clicking the tab label with its count switches to the boss list, where Bjorn's
            // player row no longer appears.
            bjorn.Do("ui click Bosses (1)", "ui");
            dump = LastDump(bjorn);
            Assert.Equal(new[] { "Bjorn", "5,000 — Bjorn (Bronze axe)", "0" }, After(dump, "Eikthyr", 3));
            Assert.DoesNotContain("Bjorn  (you)", dump);

            // Escape closes the window, so the next dump has no window id.
            bjorn.Do("key Escape", "ui");
            Assert.DoesNotContain("#vdr-report-window", LastDump(bjorn));

            // Server - Window Enabled is synced: once the client has it, the key only brings the notice.
            server.Do("cfg Weekly Report/Server - Window Enabled=false");
            // Each poll prints the client's own copy of the setting, until the server's change has
            // synced or 20 s pass.
            bjorn.WaitUntil(() => { bjorn.Do("cfg Weekly Report/Server - Window Enabled"); return bjorn.Output.Contains("Window Enabled = false"); }, 20, "the synced setting");
            bjorn.Do("key Home", "wait 0.3", "ui");
            // With the window off, Home only shows the HUD notice and opens nothing.
            Assert.Contains("[MessageHud] TopLeft: The in-game weekly report is turned off on this server.", bjorn.Output);
            Assert.DoesNotContain("#vdr-report-window", LastDump(bjorn));
        }

        [Fact]
        public void OnAHostedWorldTheWindowShowsTheHostsNumbersSortsByAColumnAndThePadComboTogglesIt()
        {
            var game = TestGame.Shared;
            game.Run("spawn Greydwarf", "hit Greydwarf 500 Club");
            game.Run("key Home");
            try
            {
                // The host builds its snapshot locally in the frame the window opens.
                ReportPlayer me = ReportSnapshotCodec.BuildCurrent().Players.Single(p => p.Name == "Astrid");
                // The expected row comes from the host's local snapshot rather than fixed numbers,
                // so it doesn't depend on what the shared game counted earlier; values use N0
                // formatting to match the cells.
                game.RunUntil(() => Shown, 5, "the window");
                game.Session.Frame();
                // Damage is rounded before formatting, so a fractional total shows as a whole
                // number.
                Assert.Equal(new[] { me.MobKills.ToString("N0"), me.BossesKilled.ToString("N0"), me.Deaths.ToString("N0"), Math.Round(me.Damage).ToString("N0") },
                    After(Dump(), "Astrid  (you)", 4));

                // The first click sorts descending (v) and the second ascending (^), while other
                // headers, such as Mobs Killed, carry no arrow.
                game.Run("ui click Total Damage");
                Assert.Contains("\"Total Damage  v\"", Dump());
                game.Run("ui click Total Damage");
                Assert.Contains("\"Total Damage  ^\"", Dump());
                Assert.Contains("\"Mobs Killed\"", Dump());

                // The same combo closes the open window and then opens it again.
                game.Run(Combo);
                Assert.False(Shown);
                game.Run(Combo);
                Assert.True(Shown);
            }
            finally
            {
                // Closing in finally keeps a failed assertion from leaving the window open for the
                // next test on the shared game.
                ReportWindow.Close();
            }
        }

        [Fact]
        public void ModernStyleWritesItsFileBesideTheConfigAndAnEditShowsAfterReopening()
        {
            var game = TestGame.Shared;
            // The style file lives beside the config, under the config folder of the game's root.
            string path = Path.Combine(game.Root, "config", "ValheimDiscordRelay.report.modern.uss");
            game.Run("cfg Weekly Report/Client - Window Style=Modern", "key Home");
            try
            {
                Assert.True(Shown);
                // Opening with Modern writes the file; its marker text and the .vdr-diamond class
                // in the dump show the style is in use.
                Assert.Contains("MODERN style", File.ReadAllText(path));
                Assert.Contains(".vdr-diamond", Dump());
                Assert.Contains("\"Green = online    Gold = you\"", Dump());

                // A variable is found under the spelling it was given.
                File.AppendAllText(path, "\n:root { --legendDisplay: none; }\n.vdr-legend { display: var(--legendDisplay); }\n");
                // The appended rule hides the legend through a camelCase variable. The write time
                // is set 5 s ahead so the file reads as changed when the window reopens.
                File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddSeconds(5));
                // Closing and reopening is what picks up the edited file.
                game.Run("key Escape", "key Home");
                Assert.True(Shown);
                Assert.DoesNotContain("Green = online", Dump());
            }
            finally
            {
                ReportWindow.Close();
                game.Run("cfg Weekly Report/Client - Window Style=Classic");
                // Removing the file keeps the edit from reaching later tests.
                File.Delete(path);
            }
        }

        [Fact]
        public void DraggingTheCornerGripSavesTheWindowSizeInTheConfigFile()
        {
            var game = TestGame.Shared;
            game.Run("key Home");
            try
            {
                Assert.True(Shown);
                game.Run("ui drag vdr-grip-mark 40 30");
                // Exact values after a 40 by 30 drag, so any change in how a drag becomes a saved
                // size shows here; the config file holds the same numbers.
                Assert.Equal(762f, ReportConfig.WindowWidth.Value);
                Assert.Equal(568f, ReportConfig.WindowHeight.Value);
                string cfg = File.ReadAllText(game.CfgPath);
                Assert.Contains("Client - Window Width = 762", cfg);
                Assert.Contains("Client - Window Height = 568", cfg);
            }
            finally
            {
                ReportWindow.Close();
                // Setting width and height back to 0 undoes the saved size for the other tests.
                game.Run("cfg Weekly Report/Client - Window Width=0", "cfg Weekly Report/Client - Window Height=0");
            }
        }
    }
}
