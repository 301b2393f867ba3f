/*
 * Builds the Discord webhook JSON payloads for the weekly report from a ReportSnapshot.
 * BuildMessages first collects every field as a name/value/inline string triple: fixed counters,
 * top-five rankings through AddTopFive, and line lists through AddLines, which spill into further
 * fields at 1024 characters. It then packs the fields in order into embeds and starts a new
 * message when an embed holds 25 fields or the running character count would pass MaxEmbedChars.
 * Message wraps each batch: only the first carries the description, and later ones get a
 * "(continued)" title.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ValheimDiscordRelay.Report
{
    /// <summary>
    /// Turns a snapshot into the webhook payloads of the weekly report: one embed, split over more
    /// messages only where Discord's limits (25 fields, 1024 characters a field, 6000 an embed)
    /// need it.
    /// </summary>
    internal static class ReportEmbedBuilder
    {
        private const int MaxFields = 25;
        private const int MaxFieldChars = 1024;
        private const int MaxEmbedChars = 5800; // below Discord's 6000, leaving room for title and footer
        private const int Color = 0xE0A030;

        internal static List<string> BuildMessages(ReportSnapshot snapshot, string serverName, bool isTest)
        {
            // These five counters are always present, because Field puts "-" in place of an empty
            // value so Discord never receives an empty field value.
            var fields = new List<string[]>
            {
                Field("Players joined", Number(snapshot.JoinedCount), true),
                Field("Mob kills", Number(snapshot.TotalMobKills), true),
                Field("Deaths", Number(snapshot.TotalDeaths), true),
                Field("Bosses", ReportEmbedText.BuildBossesValue(snapshot), true),
                Field("Top damage", ReportEmbedText.BuildTopDamageValue(snapshot), true)
            };
            // Players are copied into case-insensitive maps so the same TopFive ranking used for
            // the snapshot's mob and cause maps can rank them; players with zero are left out, so
            // a ranking with nobody in it adds no field.
            var kills = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var deaths = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (ReportPlayer player in snapshot.Players)
            {
                if (player.MobKills > 0) kills[player.Name] = player.MobKills;
                if (player.Deaths > 0) deaths[player.Name] = player.Deaths;
            }
            AddTopFive(fields, "Top killers", kills);
            AddTopFive(fields, "Most deaths", deaths);
            AddTopFive(fields, "Most killed mobs", snapshot.MobKillsByType);
            AddTopFive(fields, "Deadliest mobs", snapshot.DeathsByMob);
            AddTopFive(fields, "Death causes", snapshot.DeathCauses);

            // A copy is sorted so snapshot.Players keeps its order; players without a recorded hit
            // go first, then the rest are sorted by damage descending and at most five are shown,
            // e.g. hits 900.4, 1200 and 0 give "1,200" then "900".
            var hits = new List<ReportPlayer>(snapshot.Players);
            hits.RemoveAll(p => p.HighestHitDamage <= 0d);
            hits.Sort((a, b) => b.HighestHitDamage.CompareTo(a.HighestHitDamage));
            var lines = new List<string>();
            for (int i = 0; i < hits.Count && i < 5; i++)
            {
                ReportPlayer p = hits[i];
                lines.Add(Number(Math.Round(p.HighestHitDamage)) + " — **" + BossCatalog.EscapeDiscordMarkdown(p.Name) + "**"
                    + (string.IsNullOrEmpty(p.HighestHitWeapon) ? string.Empty : " (" + BossCatalog.EscapeDiscordMarkdown(p.HighestHitWeapon) + ")")
                    + (string.IsNullOrEmpty(p.HighestHitEnemy) ? string.Empty : " on " + BossCatalog.EscapeDiscordMarkdown(p.HighestHitEnemy)));
            }
            AddLines(fields, "Highest hits", lines);

            // Every boss kill gets a line, with no top-five cap; AddLines spreads them over as
            // many non-inline fields as their length needs.
            lines = new List<string>();
            foreach (ReportBossKill kill in snapshot.BossKills)
                lines.Add("**" + BossCatalog.EscapeDiscordMarkdown(kill.Boss) + "** "
                    + (string.IsNullOrEmpty(kill.Killer) ? string.Empty : "by " + BossCatalog.EscapeDiscordMarkdown(kill.Killer) + " ")
                    + ReportEmbedText.FormatWhen(kill.TimeUtc) + " · highest hit " + ReportEmbedText.FormatBossHit(kill)
                    + (kill.PlayerKills > 0 ? " · killed " + Number(kill.PlayerKills) : string.Empty));
            AddLines(fields, "Boss kills", lines);

            string title = (isTest ? "[TEST] " : string.Empty) + "Weekly report" + (string.IsNullOrWhiteSpace(serverName) ? string.Empty : " — " + serverName.Trim());
            // Kept to 240 characters (239 plus the ellipsis), under Discord's 256-character title
            // limit.
            if (title.Length > 240) title = title.Substring(0, 239) + "…";
            string description = ReportEmbedText.FormatWhen(snapshot.StartUtc) + " to " + ReportEmbedText.FormatWhen(snapshot.EndUtc)
                + (isTest ? "\nTest report: the statistics are not reset." : string.Empty);

            // Fields go into embeds in order; a new message starts where one would overflow.
            var messages = new List<string>();
            var embed = new StringBuilder();
            // The first embed's budget starts with title and description; later embeds start with
            // the title only, because their description is dropped.
            int count = 0, chars = title.Length + description.Length;
            foreach (string[] field in fields)
            {
                // Checked before appending, e.g. with 5,700 characters used, a field of 150 name
                // and value characters gives 5,850 > 5,800 and opens a new message.
                if (count == MaxFields || chars + field[0].Length + field[1].Length > MaxEmbedChars)
                {
                    messages.Add(Message(title, description, embed, isTest));
                    embed.Length = 0;
                    count = 0;
                    chars = title.Length;
                    // A null description is what makes Message drop it and mark the title as
                    // continued for every later message.
                    description = null;
                }
                embed.Append(count > 0 ? "," : string.Empty).Append("{\"name\":\"").Append(DiscordFormatting.JsonEscape(field[0]))
                    .Append("\",\"value\":\"").Append(DiscordFormatting.JsonEscape(field[1])).Append("\",\"inline\":").Append(field[2]).Append('}');
                count++;
                chars += field[0].Length + field[1].Length;
            }
            // The last batch is always added, so at least one message is returned.
            messages.Add(Message(title, description, embed, isTest));
            return messages;
        }

        /// <summary>A whole number with thousands separators, the same in every locale: 12,345.</summary>
        internal static string Number(double value)
        {
            // N0 rounds to a whole number, e.g. 1234.6 becomes "1,235".
            return value.ToString("N0", CultureInfo.InvariantCulture);
        }

        private static string[] Field(string name, string value, bool inline)
        {
            // The inline flag is kept as JSON literal text so BuildMessages can append it
            // unquoted.
            return new[] { name, string.IsNullOrEmpty(value) ? "-" : value, inline ? "true" : "false" };
        }

        private static void AddTopFive(List<string[]> fields, string name, Dictionary<string, int> counts)
        {
            var lines = new List<string>();
            foreach (KeyValuePair<string, int> entry in ReportEmbedText.TopFive(counts))
                lines.Add(BossCatalog.EscapeDiscordMarkdown(entry.Key) + " — " + Number(entry.Value));
            // An empty ranking adds no field at all.
            if (lines.Count > 0) fields.Add(Field(name, string.Join("\n", lines), true));
        }

        /// <summary>One field per 1024 characters of lines; the later ones are marked "(cont.)".</summary>
        private static void AddLines(List<string[]> fields, string name, List<string> lines)
        {
            var value = new StringBuilder();
            foreach (string raw in lines)
            {
                // A single line longer than a field is cut to 1023 characters plus an ellipsis, so
                // it always fits in a field on its own.
                string line = raw.Length > MaxFieldChars ? raw.Substring(0, MaxFieldChars - 1) + "…" : raw;
                // A new field starts when the newline plus the line would pass 1024, e.g. 1,000
                // characters used plus a 30-character line gives 1,031, so that line opens a
                // "(cont.)" field.
                if (value.Length > 0 && value.Length + 1 + line.Length > MaxFieldChars)
                {
                    fields.Add(Field(name, value.ToString(), false));
                    // The suffix is added only once, so a third field is not named "(cont.)
                    // (cont.)".
                    name = name.EndsWith(" (cont.)", StringComparison.Ordinal) ? name : name + " (cont.)";
                    value.Length = 0;
                }
                value.Append(value.Length > 0 ? "\n" : string.Empty).Append(line);
            }
            if (value.Length > 0) fields.Add(Field(name, value.ToString(), false));
        }

        private static string Message(string title, string description, StringBuilder fields, bool isTest)
        {
            // An empty parse list in allowed_mentions keeps names and text in the embed from
            // pinging anyone; test reports get their own color, and the timestamp is the moment
            // the message is built.
            return "{\"username\":\"Weekly report\",\"embeds\":[{\"title\":\"" + DiscordFormatting.JsonEscape(description == null ? title + " (continued)" : title) + "\""
                + (description == null ? string.Empty : ",\"description\":\"" + DiscordFormatting.JsonEscape(description) + "\"")
                + ",\"color\":" + (isTest ? 0x808080 : Color).ToString(CultureInfo.InvariantCulture)
                + ",\"fields\":[" + fields + "]"
                + ",\"timestamp\":\"" + DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture) + "\"}]"
                + ",\"allowed_mentions\":{\"parse\":[]}}";
        }
    }
}
