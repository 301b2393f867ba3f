/*
 * Builds the text pieces of a Discord report embed: the biggest hit on a boss, a Discord timestamp
 * token, a tally of boss kills, the top-damage line, and a top-five ranking of counts. Each method
 * works only on the kill, snapshot or dictionary passed in and keeps no state between calls. Names
 * taken from the report go through BossCatalog.EscapeDiscordMarkdown before they are joined into
 * the text. When RuleLog.IsOn() is true, most methods also write their inputs or results through
 * ModLog.Every.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using KydlCore.Common;
using ValheimDiscordRelay.Core;

namespace ValheimDiscordRelay.Report
{
    internal static class ReportEmbedText
    {
        /// <summary>
        /// DateTime ticks (100 ns units since 0001-01-01) at 1970-01-01T00:00:00, used to turn a
        /// DateTime into Unix seconds.
        /// </summary>
        private const long UnixEpochTicks = 621355968000000000L;

        internal static string FormatBossHit(ReportBossKill kill)
        {
            if (RuleLog.IsOn())
            {
                ModLog.Every("Column.FormatBossHit", 2d, string.Format("Column.FormatBossHit(kill={0})", kill));
            }
            // A highest hit of zero or less counts as no hit and gives the placeholder "-".
            if (kill.HighestHit <= 0.0)
            {
                if (RuleLog.IsOn())
                {
                    ModLog.Every("Column.FormatBossHit:365", 2d, string.Format("Column.FormatBossHit: returns \"-\" (line 365) - inputs (kill={0})", kill));
                }
                return "-";
            }

            // Math.Round sends midpoints to the even number, so 2.5 becomes 2 and 1234.6 becomes
            // 1235 before ReportEmbedBuilder.Number formats it.
            string baseText = ReportEmbedBuilder.Number(Math.Round(kill.HighestHit));
            bool hasPlayer = !string.IsNullOrEmpty(kill.HighestHitBy);
            bool hasWeapon = !string.IsNullOrEmpty(kill.HighestHitWeapon);

            // Four shapes are possible, for example "1235 — Name (Weapon)", "1235 — Name", "1235
            // (Weapon)" or just "1235".
            if (hasPlayer && hasWeapon)
            {
                string both = baseText + " — " + BossCatalog.EscapeDiscordMarkdown(kill.HighestHitBy) +
                    " (" + BossCatalog.EscapeDiscordMarkdown(kill.HighestHitWeapon) + ")";
                if (RuleLog.IsOn())
                {
                    ModLog.Every("Column.FormatBossHit:372", 2d, "Column.FormatBossHit: returns " + both + " (line 372)");
                }
                return both;
            }
            if (hasPlayer)
            {
                string byPlayer = baseText + " — " + BossCatalog.EscapeDiscordMarkdown(kill.HighestHitBy);
                if (RuleLog.IsOn())
                {
                    ModLog.Every("Column.FormatBossHit:375", 2d, "Column.FormatBossHit: returns " + byPlayer + " (line 375)");
                }
                return byPlayer;
            }
            if (hasWeapon)
            {
                string byWeapon = baseText + " (" + BossCatalog.EscapeDiscordMarkdown(kill.HighestHitWeapon) + ")";
                if (RuleLog.IsOn())
                {
                    ModLog.Every("Column.FormatBossHit:378", 2d, "Column.FormatBossHit: returns " + byWeapon + " (line 378)");
                }
                return byWeapon;
            }
            if (RuleLog.IsOn())
            {
                ModLog.Every("Column.FormatBossHit:380", 2d, "Column.FormatBossHit: returns " + baseText + " (line 380)");
            }
            return baseText;
        }

        internal static string FormatWhen(DateTime timeUtc)
        {
            if (RuleLog.IsOn())
            {
                ModLog.Every("Column.FormatWhen", 2d, string.Format("Column.FormatWhen(timeUtc={0})", timeUtc));
            }
            // Integer division by 10,000,000 ticks per second drops any fraction of a second, so
            // 1970-01-01 00:01:00.9 gives 60 and the token "<t:60:f>". The Kind of timeUtc is not
            // checked, so the caller must pass a UTC value.
            long seconds = (timeUtc.Ticks - UnixEpochTicks) / TimeSpan.TicksPerSecond;
            string result = "<t:" + seconds.ToString("D", CultureInfo.InvariantCulture) + ":f>";
            if (RuleLog.IsOn())
            {
                ModLog.Every("Column.FormatWhen:388", 2d, "Column.FormatWhen: returns " + result + " (line 388)");
            }
            return result;
        }

        internal static string BuildBossesValue(ReportSnapshot snapshot)
        {
            if (RuleLog.IsOn())
            {
                ModLog.Every("Column.BuildBossesValue", 2d, string.Format("Column.BuildBossesValue(snapshot={0})", snapshot));
            }
            int total = snapshot.BossKills.Count;
            if (total == 0)
            {
                if (RuleLog.IsOn())
                {
                    ModLog.Every("Column.BuildBossesValue:411", 2d, string.Format("Column.BuildBossesValue: returns \"0\" (line 411) - inputs (snapshot={0})", snapshot));
                }
                return "0";
            }

            // The dictionary keeps the counts and the list keeps first-seen order, because
            // Dictionary enumeration order is not guaranteed. Keys compare without regard to case,
            // so "Troll" and "troll" merge under the spelling seen first.
            List<string> order = new List<string>();
            Dictionary<string, int> counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (ReportBossKill kill in snapshot.BossKills)
            {
                int current;
                if (counts.TryGetValue(kill.Boss, out current))
                {
                    counts[kill.Boss] = current + 1;
                }
                else
                {
                    counts[kill.Boss] = 1;
                    order.Add(kill.Boss);
                }
            }

            StringBuilder distinct = new StringBuilder();
            foreach (string boss in order)
            {
                if (distinct.Length > 0) { distinct.Append(", "); }
                distinct.Append(BossCatalog.EscapeDiscordMarkdown(boss));
                int n = counts[boss];
                // A count is shown only above one, so two kills of A and one of B give "A ×2, B".
                if (n > 1) { distinct.Append(" ×").Append(n.ToString(CultureInfo.InvariantCulture)); }
            }

            string list = distinct.ToString();
            // Text longer than 700 characters is cut to 699 characters plus "…", which keeps the
            // result at exactly 700.
            if (list.Length > 700) { list = list.Substring(0, 699) + "…"; }

            // The bold number counts every kill, not distinct bosses, giving for example "**3**\nA
            // ×2, B".
            string result = "**" + total.ToString(CultureInfo.InvariantCulture) + "**\n" + list;
            if (RuleLog.IsOn())
            {
                ModLog.Every("Column.BuildBossesValue:448", 2d, "Column.BuildBossesValue: returns " + result + " (line 448)");
            }
            return result;
        }

        internal static string BuildTopDamageValue(ReportSnapshot snapshot)
        {
            if (RuleLog.IsOn())
            {
                ModLog.Every("Column.BuildTopDamageValue", 2d, string.Format("Column.BuildTopDamageValue(snapshot={0})", snapshot));
            }
            // A null result means no player has damage; only that branch writes a log entry before
            // it returns.
            ReportPlayer top = snapshot.TopDamage();
            if (top == null)
            {
                if (RuleLog.IsOn())
                {
                    ModLog.Every("Column.BuildTopDamageValue:456", 2d, string.Format("Column.BuildTopDamageValue: returns \"No damage recorded\" (line 456) - inputs (snapshot={0})", snapshot));
                }
                return "No damage recorded";
            }
            return "**" + BossCatalog.EscapeDiscordMarkdown(top.Name) + "**\n" +
                ReportEmbedBuilder.Number(Math.Round(top.Damage)) + " damage";
        }

        /// <summary>
        /// Copies the pairs into a new list, so the caller's dictionary is not changed.
        /// </summary>
        internal static List<KeyValuePair<string, int>> TopFive(Dictionary<string, int> counts)
        {
            List<KeyValuePair<string, int>> sorted = new List<KeyValuePair<string, int>>(counts);
            sorted.Sort((a, b) =>
            {
                // b is compared to a, so higher counts come first; equal counts fall back to the
                // key without regard to case, so {a:3, B:3, c:5} sorts as c, a, B.
                int byCount = b.Value.CompareTo(a.Value);
                if (byCount != 0) { return byCount; }
                return string.Compare(a.Key, b.Key, StringComparison.OrdinalIgnoreCase);
            });
            // Keeps at most the first five entries; fewer entries are returned whole, and an empty
            // dictionary gives an empty list.
            if (sorted.Count > 5) { sorted.RemoveRange(5, sorted.Count - 5); }
            return sorted;
        }
    }
}
