using System;
using System.Globalization;

namespace ValheimDiscordRelay.Report
{
    /// <summary>When the weekly report is due, and the small helpers ReportScheduler uses.</summary>
    internal static class ReportSchedule
    {
        private static string _warnedTime;

        /// <summary>
        /// The first Report Day at Report Time (the server's local time) after the period start,
        /// in UTC. An unreadable time counts as the default 20:00.
        /// </summary>
        internal static DateTime NextDueUtc(DateTime periodStartUtc)
        {
            TimeSpan time = ParseTime(ReportConfig.ReportTime != null ? ReportConfig.ReportTime.Value : null);
            DayOfWeek day = ReportConfig.ReportDay != null ? ReportConfig.ReportDay.Value : DayOfWeek.Sunday;
            DateTime start = DateTime.SpecifyKind(periodStartUtc, DateTimeKind.Utc).ToLocalTime();
            DateTime due = start.Date.AddDays(((int)day - (int)start.DayOfWeek + 7) % 7) + time;
            if (due <= start) due = due.AddDays(7);
            return DateTime.SpecifyKind(due, DateTimeKind.Local).ToUniversalTime();
        }

        private static TimeSpan ParseTime(string text)
        {
            DateTime parsed;
            string trimmed = (text ?? string.Empty).Trim();
            if (DateTime.TryParseExact(trimmed, new[] { "HH:mm", "H:mm" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed))
                return parsed.TimeOfDay;
            // Warned once per bad value, not on every check.
            if (_warnedTime != trimmed)
            {
                _warnedTime = trimmed;
                RelayDiagnostics.Warning("[Report] [Weekly Report] Server - Report Time '" + trimmed + "' is not a 24-hour HH:mm time; using 20:00.");
            }
            return new TimeSpan(20, 0, 0);
        }

        /// <summary>Turns Send Test Report back off once the test report is on its way.</summary>
        internal static void ClearTestSetting()
        {
            if (ReportConfig.SendTestReport != null && ReportConfig.SendTestReport.Value)
                ReportConfig.SendTestReport.Value = false;
        }

        internal static void LogReportSummary(ReportSnapshot snapshot, bool isTest, int messageCount)
        {
            RelayDiagnostics.Info("[Report] " + (isTest ? "Test report" : "Weekly report") + " for "
                + snapshot.StartUtc.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + " to "
                + snapshot.EndUtc.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + " UTC: "
                + snapshot.JoinedCount + " player(s) joined, " + snapshot.TotalMobKills + " mob kill(s), "
                + snapshot.TotalDeaths + " death(s), " + snapshot.BossKills.Count + " boss kill(s); "
                + messageCount + " message(s).");
        }

        internal static bool AnyTrue(bool[] flags)
        {
            if (flags == null) return false;
            foreach (bool flag in flags)
                if (flag) return true;
            return false;
        }
    }
}
