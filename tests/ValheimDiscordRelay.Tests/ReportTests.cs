/*
 * Drives the weekly report end to end, both in the shared in-process game and in separate
 * dedicated server processes. The first test feeds hits, kills and a death through a joined client
 * and the host, then waits until the server's snapshot holds them. It then triggers a test report
 * to a local fake Discord, checks every embed field, and saves and reloads the store. The second
 * test pins down the due-time arithmetic in local time. The third runs the server three times over
 * one folder: an overdue period is retried after a refusal and is never posted twice.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using DiscordWebhook;
using ValheimDiscordRelay.Report;
using Xunit;

namespace ValheimDiscordRelay.Tests
{
    /// <summary>The weekly report: the server's statistics from the players' games, when it is due, and its delivery.</summary>
    public class ReportTests
    {
        /// <summary>The embed's fields as "name: value", Discord's time tags made plain.</summary>
        private static string[] Fields(DiscordMessage message) => message.Embeds.Single().GetProperty("fields").EnumerateArray()
            .Select(f => f.GetProperty("name").GetString() + ": " + Regex.Replace(f.GetProperty("value").GetString(), @"<t:\d+:f>", "<t>")).ToArray();

        /// <summary>
        /// Single throws unless the message carries exactly one embed, which fails the assertion
        /// that uses it, as it does in Fields.
        /// </summary>
        private static string Title(DiscordMessage message) => message.Embeds.Single().GetProperty("title").GetString();

        /// <summary>Everything the store keeps of a period, as text.</summary>
        private static string Describe(ReportSnapshot s) => JsonSerializer.Serialize(new { s.StartUtc, Players = s.Players.OrderBy(p => p.Name), s.BossKills },
            new JsonSerializerOptions { IncludeFields = true });

        [Fact]
        public void APeriodsNumbersGoFromThePlayersGamesToTheTestReportAndSurviveASaveAndLoad()
        {
            var game = TestGame.Shared;
            using var discord = new TestDiscord();
            try
            {
                // The report goes to the local fake Discord, and the finally clears the URL so
                // later tests on the shared game post nothing.
                game.Run("cfg Weekly Report/Server - Webhook URL=" + discord.Url("report"));
                using var bjorn = BossTests.JoinShared(game);
                // Starts an empty period so only this test's events are counted, which the exact
                // totals below depend on.
                ReportStats.RestartPeriod(null);
                // Bjorn's game owns what he fights and sends it; Astrid's hits are counted where she hosts.
                bjorn.Do("spawn Troll", "hit Troll 700 Club", "spawn Greyling", "hit Greyling 25", "spawn Eikthyr", "hit Eikthyr 100 SwordIron",
                         "die by Eikthyr", "hit Eikthyr 500 by Astrid");
                // Astrid is the host, so her Greydwarf kill is counted where it happens. With
                // Bjorn's Troll and Greyling that makes three mob kills, while Eikthyr goes to the
                // boss list instead.
                game.Run("spawn Greydwarf", "hit Greydwarf 50 SwordIron");
                // Polls for up to 20 s because Bjorn's numbers reach the server from another
                // process. The Astrid check shows that the hit marked "by Astrid" in Bjorn's game
                // is credited to her.
                game.RunUntil(() =>
                {
                    ReportSnapshot s = ReportStats.Snapshot();
                    return s.TotalMobKills == 3 && s.TotalDeaths == 1 && s.BossKills.Count == 1 && s.Players.Any(p => p.Name == "Astrid" && p.HighestHitDamage == 500);
                }, 20, "Bjorn's numbers at the server");

                // Setting the flag makes the report go out without waiting for the schedule, and
                // the flag is switched back off once sent.
                game.Run("cfg Weekly Report/Server - Send Test Report=true");
                game.RunUntil(() => discord.To("report").Count == 1, 10, "the test report");
                Assert.False(ReportConfig.SendTestReport.Value);
                var report = discord.To("report").Single();
                Assert.Equal("Weekly report", report.Username);
                Assert.StartsWith("[TEST] Weekly report", Title(report));
                // Every field in order. Bjorn's two killer points are the Troll and Greyling and
                // Astrid's one is the Greydwarf. Her Eikthyr hit names no weapon, so it shows as
                // Unarmed. The boss kill is credited to her, and Discord's time tag has been
                // reduced to <t> by Fields.
                Assert.Equal(new[]
                {
                    "Players joined: 2", "Mob kills: 3", "Deaths: 1", "Bosses: **1**\nEikthyr", "Top damage: **Bjorn**\n720 damage",
                    "Top killers: Bjorn — 2\nAstrid — 1", "Most deaths: Bjorn — 1", "Most killed mobs: Greydwarf — 1\nGreyling — 1\nTroll — 1",
                    "Deadliest mobs: Eikthyr — 1", "Death causes: Eikthyr — 1",
                    "Highest hits: 700 — **Bjorn** (Club) on Troll\n500 — **Astrid** (Unarmed) on Eikthyr",
                    "Boss kills: **Eikthyr** by Astrid <t> · highest hit 500 — Astrid (Unarmed) · killed 1"
                }, Fields(report));

                // Saves, describes the snapshot, then Initialize reloads the store from disk.
                // Identical text shows the file keeps everything Describe covers: IncludeFields is
                // needed because System.Text.Json skips public fields by default, and players are
                // sorted so their stored order doesn't count.
                ReportStats.SaveIfDirty();
                string saved = Describe(ReportStats.Snapshot());
                ReportStats.Initialize();
                Assert.Equal(saved, Describe(ReportStats.Snapshot()));
            }
            finally { game.Run("cfg Weekly Report/Server - Webhook URL="); }
        }

        [Fact]
        public void TheReportIsDueOnTheNextReportDayAtReportTimeInTheServersLocalTime()
        {
            var game = TestGame.Shared;
            // The expected instants are server-local wall times converted to UTC, so the
            // assertions hold in any time zone the machine runs in.
            DateTime Utc(int day, int hour, int minute) => new DateTime(2026, 12, day, hour, minute, 0, DateTimeKind.Local).ToUniversalTime();
            try
            {
                game.Run("cfg Weekly Report/Server - Report Day=Wednesday", "cfg Weekly Report/Server - Report Time=18:30");
                // 14 December 2026 is a Monday.
                Assert.Equal(Utc(16, 18, 30), ReportSchedule.NextDueUtc(Utc(14, 9, 0)));
                // One minute before the due time still gives that same evening.
                Assert.Equal(Utc(16, 18, 30), ReportSchedule.NextDueUtc(Utc(16, 18, 29)));
                // At exactly the due time the next week's instant is returned, so the boundary is
                // exclusive.
                Assert.Equal(Utc(23, 18, 30), ReportSchedule.NextDueUtc(Utc(16, 18, 30)));
                game.Run("cfg Weekly Report/Server - Report Time=7pm");
                Assert.Equal(Utc(16, 20, 0), ReportSchedule.NextDueUtc(Utc(14, 9, 0)));
            }
            finally { game.Run("cfg Weekly Report/Server - Report Day=Sunday", "cfg Weekly Report/Server - Report Time=20:00"); }
        }

        [Fact]
        public void ARefusedReportIsPostedAfterTheRestartAndADeliveredOneNeverAgain()
        {
            // A 10-byte limit makes this webhook reject any real report, which it records in
            // Rejections.
            using var refusing = new DiscordWebhookServer(new DiscordWebhookOptions { MaxBytes = 10 });
            refusing.Start();
            using var discord = new TestDiscord();
            int port = TestGame.FreePort();
            // A fresh BepInEx folder whose config sends the weekly report to the refusing webhook.
            string root = TestGame.NewRoot("[Weekly Report]\nServer - Webhook URL = " + refusing.WebhookUrl("report") + "\n");
            string stats = Path.Combine(root, "config", "ValheimDiscordRelay.report.stats.txt");
            // A period that began eight days ago, written as invariant tick text, is already
            // overdue when the server starts.
            string period = DateTime.UtcNow.AddDays(-8).Ticks.ToString(CultureInfo.InvariantCulture);
            // Seeds the tab-separated stats store with that period marked undelivered, one player
            // line and one mob line, the layout the server reads back.
            File.WriteAllText(stats, "v\t1\nperiod\t" + period + "\ndelivered\t0\nP\tBjorn\t1\t3\t1\t250\t90\tClub\tTroll\t0\nK\tTroll\t3\n");

            // The period is overdue: posted at the start, refused (HTTP 413), and kept.
            RunServer(root, port, () => refusing.Rejections.Count > 0);
            // After the refusal the same period is still there and still undelivered, so nothing
            // was lost or rolled over.
            Assert.Contains("period\t" + period + "\ndelivered\t0\nP\tBjorn", File.ReadAllText(stats));

            // The next start, with a webhook that takes it: the same period, marked delivered at once.
            string cfg = Path.Combine(root, "config", "com.velvemex.ValheimDiscordRelay.cfg");
            // Only the webhook URL in the config changes; the stats file stays exactly as the
            // first run left it.
            File.WriteAllText(cfg, File.ReadAllText(cfg).Replace(refusing.WebhookUrl("report"), discord.Url("report")));
            // Waits until the report has arrived and the delivered line carries the same period
            // ticks.
            RunServer(root, port, () => discord.To("report").Count == 1 && File.ReadAllText(stats).Contains("delivered\t" + period));
            var report = discord.To("report").Single();
            Assert.StartsWith("Weekly report", Title(report));
            Assert.Contains("Mob kills: 3", Fields(report));
            Assert.Contains("Top killers: Bjorn — 3", Fields(report));

            // And again: that period is over, a new one starts and nothing is posted.
            Assert.Contains("World started", RunServer(root, port, null, "wait 2"));
            Assert.Single(discord.To("report"));
        }

        /// <summary>The dedicated server in that BepInEx folder until the condition holds (then the commands), then quit.</summary>
        private static string RunServer(string root, int port, Func<bool> until, params string[] commands)
        {
            // Runs Host.dll from the test output folder as a dedicated server on the given folder
            // and port, with input and output redirected.
            var info = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
            foreach (string a in new[] { Path.Combine(AppContext.BaseDirectory, "Host.dll"), "server", "--root", root, "--port", port.ToString(CultureInfo.InvariantCulture) })
                info.ArgumentList.Add(a);
            using Process process = Process.Start(info);
            var output = new StringBuilder();
            // Output events arrive on another thread, so every append and the final read take the
            // same lock.
            process.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
            process.BeginOutputReadLine();
            // The wait fails after 30 s, or as soon as the process exits first; a null condition
            // skips it.
            DateTime end = DateTime.UtcNow.AddSeconds(30);
            while (until != null && !until())
            {
                Assert.True(DateTime.UtcNow < end && !process.HasExited, "timed out\n" + output);
                Thread.Sleep(50);
            }
            // quit is always sent after the caller's commands, so every run ends the process.
            foreach (string c in commands.Append("quit")) process.StandardInput.WriteLine(c);
            Assert.True(process.WaitForExit(30000), output.ToString());
            // The parameterless WaitForExit also waits for the redirected output events to finish,
            // so the returned text is complete.
            process.WaitForExit();
            lock (output) return output.ToString();
        }
    }
}
