/*
 * Turns the server's report statistics into a compact answer, writes it into a ZPackage and reads
 * it back on the receiving side. BuildCurrent checks the report switches and takes a ReportStats
 * snapshot, which FromSnapshot trims: active players are sorted and capped at 100, every ranking
 * map is cut to its top five, and only the last 50 boss kills are kept. Write emits a leading 3,
 * the status and a base block, then four extension blocks tagged 1 to 4 in that order. Read
 * mirrors the base block with range checks and clamping, then reads the extensions in the same
 * order and stops at the first one that is absent or fails. The layout is purely positional, so
 * Read and Write must change together.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using ValheimDiscordRelay.Core;
using ValheimDiscordRelay.Server;

namespace ValheimDiscordRelay.Report
{
    // Wire layout for the report answer.
    internal static class ReportSnapshotCodec
    {
        /// <summary>
        /// Upper bound on any count read for a ranking or hit map. A count outside 0 to 200 makes
        /// ReadCounts throw, and makes the extension readers give up on their block.
        /// </summary>
        private const int MaxReadRankEntries = 200;

        /// <summary>
        /// Status 1 means reports are off and 2 means the window is off. Such results carry only
        /// the status, and Write stops right after writing it.
        /// </summary>
        internal static ReportWindowData BuildCurrent()
        {
            var unavailable = new ReportWindowData();
            if (!ReportConfig.On) { unavailable.Status = 1; return unavailable; }
            if (!ReportConfig.WindowOn) { unavailable.Status = 2; return unavailable; }
            // The next due time is derived from the snapshot's start, so it follows the window
            // being reported.
            ReportSnapshot snapshot = ReportStats.Snapshot();
            return FromSnapshot(snapshot, ServerIdentity.GetServerDisplayName(),
                ReportSchedule.NextDueUtc(snapshot.StartUtc));
        }

        /// <summary>
        /// Builds a detached copy of the snapshot: players and their maps are copied into new
        /// objects, so trimming never changes the live statistics.
        /// </summary>
        internal static ReportWindowData FromSnapshot(ReportSnapshot snapshot, string serverName, DateTime nextDueUtc)
        {
            var data = new ReportWindowData();
            data.Status = 0;
            data.ServerName = serverName ?? string.Empty;
            data.StartUtc = snapshot.StartUtc;
            data.EndUtc = snapshot.EndUtc;
            data.NextDueUtc = nextDueUtc;
            // Locally built data carries every detail, so the flags are set here. Read sets them
            // only after the matching extension block parses.
            data.HasBossDetails = true;
            data.HasMobHitDetails = true;
            data.JoinedTotal = snapshot.JoinedCount;
            data.KillsTotal = snapshot.TotalMobKills;
            data.DeathsTotal = snapshot.TotalDeaths;
            data.BossTotal = snapshot.BossKills.Count;
            // When TopDamage returns null, the top-damage name and value keep their defaults.
            ReportPlayer topPlayer = snapshot.TopDamage();
            if (topPlayer != null) { data.TopDamageName = topPlayer.Name ?? string.Empty; data.TopDamage = topPlayer.Damage; }

            // A player counts as active if they joined in the window or have any nonzero
            // statistic. A player with only 0.5 damage is kept, while one with all zeros who never
            // joined is dropped.
            var activePlayers = new List<ReportPlayer>();
            foreach (ReportPlayer player in snapshot.Players)
                if (player.Joined || player.MobKills > 0 || player.Deaths > 0 || player.BossesKilled > 0 || player.Damage > 0d)
                    activePlayers.Add(player);
            // Order is most mob kills first, then most deaths, then name ignoring case. For A (10
            // kills, 2 deaths), B (10 kills, 5 deaths) and C (12 kills), the result is C, B, A.
            activePlayers.Sort(delegate (ReportPlayer a, ReportPlayer b)
            {
                int comparison = b.MobKills.CompareTo(a.MobKills);
                if (comparison != 0) return comparison;
                comparison = b.Deaths.CompareTo(a.Deaths);
                if (comparison != 0) return comparison;
                return string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
            });
            // Matches the reader's limit of 100 players. With 130 active, HiddenPlayers is 30, and
            // the 30 lowest in the sort order are removed.
            if (activePlayers.Count > 100)
            {
                data.HiddenPlayers = activePlayers.Count - 100;
                activePlayers.RemoveRange(100, data.HiddenPlayers);
            }
            foreach (ReportPlayer source in activePlayers)
            {
                var copy = new ReportPlayer
                {
                    Name = source.Name, Joined = source.Joined,
                    MobKills = source.MobKills, Deaths = source.Deaths, Damage = source.Damage,
                    BossesKilled = source.BossesKilled,
                    HighestHitDamage = source.HighestHitDamage, HighestHitWeapon = source.HighestHitWeapon,
                    HighestHitEnemy = source.HighestHitEnemy
                };
                // Each per-player map is reduced to its five highest entries.
                CopyTop(source.MobKillsByType, copy.MobKillsByType);
                CopyTop(source.DeathsByMob, copy.DeathsByMob);
                CopyTop(source.DeathCauses, copy.DeathCauses);
                // A best hit is kept for the mobs the player has top rows for.
                foreach (string name in copy.MobKillsByType.Keys)
                {
                    double damage;
                    // Best hits are kept only for mobs that survived the top-five cut, and only
                    // when positive. This keeps the per-player hit map no larger than the kill
                    // ranking it annotates.
                    if (source.MobBestHits.TryGetValue(name, out damage) && damage > 0d) copy.MobBestHits[name] = damage;
                }
                foreach (string name in copy.DeathCauses.Keys)
                {
                    ReportDeathHit hit;
                    // Same filter for finishing hits: only causes still in the trimmed top five,
                    // with positive damage. A null type becomes empty so Write never has to handle
                    // it.
                    if (source.DeathCauseHits.TryGetValue(name, out hit) && hit.Damage > 0d)
                        copy.DeathCauseHits[name] = new ReportDeathHit { Damage = hit.Damage, Type = hit.Type ?? string.Empty };
                }
                data.Players.Add(copy);
            }

            // Server-wide totals are summed over every snapshot player, including hidden and
            // inactive ones. The case-insensitive keys merge "Troll" and "troll" into one row.
            var allMobKills = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var allDeaths = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var allCauses = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (ReportPlayer player in snapshot.Players)
            {
                AddAll(allMobKills, player.MobKillsByType);
                AddAll(allDeaths, player.DeathsByMob);
                AddAll(allCauses, player.DeathCauses);
            }
            // The server-wide maps are also cut to their top five before any best hits or names
            // are looked up for them.
            CopyTop(allMobKills, data.MobKillsByType);
            CopyTop(allDeaths, data.DeathsByMob);
            CopyTop(allCauses, data.DeathCauses);
            // For each top mob, scans every player's best hit. Because the comparison is strict, a
            // tie keeps the first player met in snapshot order.
            foreach (string name in data.MobKillsByType.Keys)
            {
                ReportMobHit best = null;
                foreach (ReportPlayer player in snapshot.Players)
                {
                    double damage;
                    if (!player.MobBestHits.TryGetValue(name, out damage) || damage <= 0d) continue;
                    if (best == null || damage > best.Damage) best = new ReportMobHit { Damage = damage, By = player.Name ?? string.Empty };
                }
                if (best != null) data.MobBestHits[name] = best;
            }
            data.HasDeathCauseDetails = true;
            foreach (string name in data.DeathCauses.Keys)
            {
                // Same scan for finishing hits per top death cause: the largest positive damage
                // wins, and a tie keeps the earlier player.
                ReportDeathHit best = null;
                foreach (ReportPlayer player in snapshot.Players)
                {
                    ReportDeathHit hit;
                    if (!player.DeathCauseHits.TryGetValue(name, out hit) || hit.Damage <= 0d) continue;
                    if (best == null || hit.Damage > best.Damage) best = new ReportDeathHit { Damage = hit.Damage, Type = hit.Type ?? string.Empty };
                }
                if (best != null) data.DeathCauseHits[name] = best;
                // Names the player or players with the most deaths from this cause. An empty
                // result means no named player has a positive count, so no entry is stored.
                string mostDeadBy = MostDeathsBy(snapshot.Players, name, DeathCausesOf);
                if (mostDeadBy.Length > 0) data.DeathCauseMostBy[name] = mostDeadBy;
            }
            data.HasKillerMobDetails = true;
            foreach (string mob in data.DeathsByMob.Keys)
            {
                // Same lookup, keyed by the mob that did the killing instead of the cause.
                string mostDeadTo = MostDeathsBy(snapshot.Players, mob, DeathsByMobOf);
                if (mostDeadTo.Length > 0) data.MobMostDeaths[mob] = mostDeadTo;
            }

            // Keeps only the newest 50 boss kills, matching the reader's limit. With 70 kills the
            // loop starts at index 20.
            for (int index = Math.Max(0, snapshot.BossKills.Count - 50); index < snapshot.BossKills.Count; index++)
                data.BossKills.Add(snapshot.BossKills[index]);
            return data;
        }

        /// <summary>
        /// Finds the highest positive count for the key across named players, keeping everyone tied
        /// at that count. Names are sorted ignoring case, at most three are shown with a "+N more"
        /// suffix, and the text is cut to 256 characters, the reader's limit. Ann 3, bob 3, Cid 3,
        /// Dee 3 and Eve 1 give "Ann, bob, Cid +1 more".
        /// </summary>
        internal static string MostDeathsBy(List<ReportPlayer> players, string key, Func<ReportPlayer, Dictionary<string, int>> counts)
        {
            int bestValue = 0;
            var bestNames = new List<string>();
            foreach (ReportPlayer player in players)
            {
                if (string.IsNullOrEmpty(player.Name)) continue;
                int value;
                if (!counts(player).TryGetValue(key, out value) || value <= 0) continue;
                // A new maximum clears the earlier names, so the next line then adds this player
                // as the first of the new group.
                if (value > bestValue) { bestValue = value; bestNames.Clear(); }
                if (value == bestValue) bestNames.Add(player.Name);
            }
            if (bestNames.Count == 0) return string.Empty;
            bestNames.Sort(StringComparer.OrdinalIgnoreCase);
            int shown = Math.Min(bestNames.Count, 3);
            string text = string.Join(", ", bestNames.GetRange(0, shown).ToArray());
            if (bestNames.Count > shown) text += " +" + (bestNames.Count - shown).ToString(CultureInfo.InvariantCulture) + " more";
            return text.Length > 256 ? text.Substring(0, 256) : text;
        }

        /// <summary>
        /// Selector passed to MostDeathsBy for deaths grouped by the mob that killed the player.
        /// </summary>
        internal static Dictionary<string, int> DeathsByMobOf(ReportPlayer player) { return player.DeathsByMob; }

        /// <summary>
        /// Selector passed to MostDeathsBy for deaths grouped by cause.
        /// </summary>
        internal static Dictionary<string, int> DeathCausesOf(ReportPlayer player) { return player.DeathCauses; }

        /// <summary>
        /// Adds each count into the target. A missing key reads as 0 through TryGetValue's default,
        /// so the first value is stored as is, and later ones are summed under the target's
        /// comparer.
        /// </summary>
        private static void AddAll(Dictionary<string, int> into, Dictionary<string, int> from)
        {
            foreach (KeyValuePair<string, int> entry in from)
            {
                int current;
                into.TryGetValue(entry.Key, out current);
                into[entry.Key] = current + entry.Value;
            }
        }

        /// <summary>
        /// Copies the five highest values, breaking ties by key ignoring case, so the choice is
        /// stable. With Boar 9, Neck 9 and Greyling 4, Boar comes before Neck. Entries are written
        /// into the existing target and never clear it, and an empty source leaves the target
        /// unchanged.
        /// </summary>
        private static void CopyTop(Dictionary<string, int> from, Dictionary<string, int> into)
        {
            if (from.Count == 0) return;
            var entries = new List<KeyValuePair<string, int>>(from);
            entries.Sort(delegate (KeyValuePair<string, int> a, KeyValuePair<string, int> b)
            {
                int comparison = b.Value.CompareTo(a.Value);
                return comparison != 0 ? comparison : string.Compare(a.Key, b.Key, StringComparison.OrdinalIgnoreCase);
            });
            int count = Math.Min(5, entries.Count);
            for (int index = 0; index < count; index++) into[entries[index].Key] = entries[index].Value;
        }

        /// <summary>
        /// Writes the count, then each name and value pair. ReadCounts expects exactly this order.
        /// </summary>
        private static void WriteCounts(ZPackage package, Dictionary<string, int> counts)
        {
            package.Write(counts.Count);
            foreach (KeyValuePair<string, int> entry in counts) { package.Write(entry.Key ?? string.Empty); package.Write(entry.Value); }
        }

        /// <summary>
        /// The count must lie in 0 to 200, or this throws. In the base block that exception leaves
        /// Read. Names are read with a 64-character limit, negative values are clamped to 0, and
        /// blank names or zero values are dropped, so the result can hold fewer entries than the
        /// count.
        /// </summary>
        private static void ReadCounts(ZPackage package, Dictionary<string, int> counts)
        {
            int count = package.ReadInt();
            if (count < 0 || count > MaxReadRankEntries) throw new InvalidOperationException("Invalid mob ranking count.");
            for (int index = 0; index < count; index++)
            {
                string name = RelayProtocol.ReadSafeString(package, 64);
                int value = ClampCount(package.ReadInt());
                if (!string.IsNullOrWhiteSpace(name) && value > 0) counts[name] = value;
            }
        }

        /// <summary>
        /// Ticks outside the valid DateTime range are replaced by the current UTC time instead of
        /// throwing.
        /// </summary>
        private static DateTime TicksToUtc(long ticks)
        {
            if (ticks < DateTime.MinValue.Ticks || ticks > DateTime.MaxValue.Ticks) return DateTime.UtcNow;
            return new DateTime(ticks, DateTimeKind.Utc);
        }

        private static int ClampCount(int value) { return Math.Max(0, value); }

        /// <summary>
        /// NaN, infinities and negative values all become 0, so later comparisons such as damage
        /// &gt; 0 behave predictably.
        /// </summary>
        private static double ClampDamage(double value)
        {
            if (double.IsNaN(value) || double.IsInfinity(value) || value < 0d) return 0d;
            return value;
        }

        /// <summary>
        /// Returns null when the leading number is not 3, or when the player or boss count is out
        /// of range. A nonzero status returns an object holding only that status. Every field below
        /// is read in exactly the order Write emits it.
        /// </summary>
        internal static ReportWindowData Read(ZPackage package)
        {
            if (package.ReadInt() != 3) return null;
            var data = new ReportWindowData();
            data.Status = package.ReadInt();
            if (data.Status != 0) return data;
            data.ServerName = RelayProtocol.ReadSafeString(package, 128);
            data.StartUtc = TicksToUtc(package.ReadLong());
            data.EndUtc = TicksToUtc(package.ReadLong());
            data.NextDueUtc = TicksToUtc(package.ReadLong());
            data.JoinedTotal = ClampCount(package.ReadInt());
            data.KillsTotal = ClampCount(package.ReadInt());
            data.DeathsTotal = ClampCount(package.ReadInt());
            data.BossTotal = ClampCount(package.ReadInt());
            data.HiddenPlayers = ClampCount(package.ReadInt());
            data.TopDamageName = RelayProtocol.ReadSafeString(package, 64);
            data.TopDamage = ClampDamage(package.ReadDouble());
            int playerCount = package.ReadInt();
            // Same cap as FromSnapshot, so any count above 100 rejects the whole answer.
            if (playerCount < 0 || playerCount > 100) return null;
            for (int index = 0; index < playerCount; index++)
            {
                var player = new ReportPlayer();
                player.Name = RelayProtocol.ReadSafeString(package, 64);
                player.Joined = package.ReadBool();
                player.MobKills = ClampCount(package.ReadInt());
                player.Deaths = ClampCount(package.ReadInt());
                player.Damage = ClampDamage(package.ReadDouble());
                player.HighestHitDamage = ClampDamage(package.ReadDouble());
                player.HighestHitWeapon = RelayProtocol.ReadSafeString(package, 64);
                player.HighestHitEnemy = RelayProtocol.ReadSafeString(package, 64);
                ReadCounts(package, player.MobKillsByType);
                ReadCounts(package, player.DeathsByMob);
                ReadCounts(package, player.DeathCauses);
                data.Players.Add(player);
            }
            ReadCounts(package, data.MobKillsByType);
            ReadCounts(package, data.DeathsByMob);
            ReadCounts(package, data.DeathCauses);
            int bossCount = package.ReadInt();
            // Matches the writer's limit of the last 50 boss kills.
            if (bossCount < 0 || bossCount > 50) return null;
            for (int index = 0; index < bossCount; index++)
            {
                var bossKill = new ReportBossKill();
                bossKill.Boss = RelayProtocol.ReadSafeString(package, 64);
                bossKill.Killer = RelayProtocol.ReadSafeString(package, 64);
                bossKill.TimeUtc = TicksToUtc(package.ReadLong());
                data.BossKills.Add(bossKill);
            }
            // Older builds put nothing after the boss list; the extension blocks are then left out.
            if (ReadExtension(package, data) && ReadMobHitExtension(package, data) && ReadKillerMobExtension(package, data))
                ReadDeathCauseExtension(package, data);
            // Whatever the extensions managed to add, the base data is returned.
            return data;
        }

        /// <summary>
        /// Block 1 holds per-player boss counts in base-block player order, then per-boss details
        /// in boss-list order. Everything is read into temporaries first, so a read that fails
        /// midway leaves data unchanged, and false stops the later blocks.
        /// </summary>
        private static bool ReadExtension(ZPackage package, ReportWindowData data)
        {
            try
            {
                // The tag has already been consumed at this point. A different value ends the
                // extension chain without the debug message below.
                if (package.ReadInt() != 1) return false;
                var bossesKilled = new int[data.Players.Count];
                for (int index = 0; index < bossesKilled.Length; index++) bossesKilled[index] = ClampCount(package.ReadInt());
                int bosses = data.BossKills.Count;
                var playerKills = new int[bosses];
                var highestHit = new double[bosses];
                var highestHitBy = new string[bosses];
                var highestHitWeapon = new string[bosses];
                for (int index = 0; index < bosses; index++)
                {
                    playerKills[index] = ClampCount(package.ReadInt());
                    highestHit[index] = ClampDamage(package.ReadDouble());
                    highestHitBy[index] = RelayProtocol.ReadSafeString(package, 64);
                    highestHitWeapon[index] = RelayProtocol.ReadSafeString(package, 64);
                }
                for (int index = 0; index < bossesKilled.Length; index++) data.Players[index].BossesKilled = bossesKilled[index];
                for (int index = 0; index < bosses; index++)
                {
                    ReportBossKill bossKill = data.BossKills[index];
                    bossKill.PlayerKills = playerKills[index];
                    bossKill.HighestHit = highestHit[index];
                    bossKill.HighestHitBy = highestHitBy[index];
                    bossKill.HighestHitWeapon = highestHitWeapon[index];
                }
                data.HasBossDetails = true;
                return true;
            }
            catch (Exception ex)
            {
                // Any read failure lands here, and the method then reports the block as missing.
                RuleLog.Verbose("caught " + ex.GetType().FullName + ": " + ex.Message);
            }
            RelayDiagnostics.Debug("[Report] The report reply has no per-boss numbers (the server is an older build).");
            return false;
        }

        /// <summary>
        /// Block 2 holds one best-hit map per player, then the server-wide map with the holder's
        /// name. Out-of-range counts return false without logging, and nothing is applied until
        /// both parts have been read.
        /// </summary>
        private static bool ReadMobHitExtension(ZPackage package, ReportWindowData data)
        {
            try
            {
                if (package.ReadInt() != 2) return false;
                var playerBestHits = new Dictionary<string, double>[data.Players.Count];
                for (int index = 0; index < playerBestHits.Length; index++)
                {
                    playerBestHits[index] = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
                    int count = package.ReadInt();
                    if (count < 0 || count > MaxReadRankEntries) return false;
                    for (int rank = 0; rank < count; rank++)
                    {
                        string name = RelayProtocol.ReadSafeString(package, 64);
                        double damage = ClampDamage(package.ReadDouble());
                        if (!string.IsNullOrWhiteSpace(name) && damage > 0d) playerBestHits[index][name] = damage;
                    }
                }
                var serverBestHits = new Dictionary<string, ReportMobHit>(StringComparer.OrdinalIgnoreCase);
                int serverCount = package.ReadInt();
                if (serverCount < 0 || serverCount > MaxReadRankEntries) return false;
                for (int rank = 0; rank < serverCount; rank++)
                {
                    string name = RelayProtocol.ReadSafeString(package, 64);
                    double damage = ClampDamage(package.ReadDouble());
                    string by = RelayProtocol.ReadSafeString(package, 64);
                    // A null holder name is stored as empty, so the display code can rely on a
                    // string.
                    if (!string.IsNullOrWhiteSpace(name) && damage > 0d) serverBestHits[name] = new ReportMobHit { Damage = damage, By = by ?? string.Empty };
                }
                for (int index = 0; index < playerBestHits.Length; index++)
                    foreach (KeyValuePair<string, double> entry in playerBestHits[index]) data.Players[index].MobBestHits[entry.Key] = entry.Value;
                foreach (KeyValuePair<string, ReportMobHit> entry in serverBestHits) data.MobBestHits[entry.Key] = entry.Value;
                data.HasMobHitDetails = true;
                return true;
            }
            catch (Exception ex)
            {
                RuleLog.Verbose("caught " + ex.GetType().FullName + ": " + ex.Message);
            }
            RelayDiagnostics.Debug("[Report] The report reply has no per-mob hits (the server is an older build).");
            return false;
        }

        /// <summary>
        /// Block 3 maps each killer mob to the names with the most deaths from it. The names are
        /// read with the 256-character limit that MostDeathsBy enforces on the writing side.
        /// </summary>
        private static bool ReadKillerMobExtension(ZPackage package, ReportWindowData data)
        {
            try
            {
                if (package.ReadInt() != 3) return false;
                int count = package.ReadInt();
                if (count < 0 || count > MaxReadRankEntries) return false;
                var mostDeaths = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                for (int index = 0; index < count; index++)
                {
                    string name = RelayProtocol.ReadSafeString(package, 64);
                    string who = RelayProtocol.ReadSafeString(package, 256);
                    // An entry is kept only when both the mob and the names are non-blank.
                    if (!string.IsNullOrWhiteSpace(name) && !string.IsNullOrWhiteSpace(who)) mostDeaths[name] = who;
                }
                foreach (KeyValuePair<string, string> entry in mostDeaths) data.MobMostDeaths[entry.Key] = entry.Value;
                data.HasKillerMobDetails = true;
                return true;
            }
            catch (Exception ex)
            {
                RuleLog.Verbose("caught " + ex.GetType().FullName + ": " + ex.Message);
            }
            RelayDiagnostics.Debug("[Report] The report reply has no \"most deaths by whom\" (the server is an older build).");
            return false;
        }

        /// <summary>
        /// Block 4 is the last in the chain, so it returns nothing. It reads per-player finishing
        /// hits, then server-wide hits, then the most-deaths names per cause. Any early return or
        /// exception leaves data as it was.
        /// </summary>
        private static void ReadDeathCauseExtension(ZPackage package, ReportWindowData data)
        {
            try
            {
                if (package.ReadInt() != 4) return;
                var playerHits = new Dictionary<string, ReportDeathHit>[data.Players.Count];
                for (int index = 0; index < playerHits.Length; index++)
                {
                    playerHits[index] = ReadDeathHits(package);
                    if (playerHits[index] == null) return;
                }
                var serverHits = ReadDeathHits(package);
                if (serverHits == null) return;
                int mostByCount = package.ReadInt();
                if (mostByCount < 0 || mostByCount > MaxReadRankEntries) return;
                var mostBy = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                for (int index = 0; index < mostByCount; index++)
                {
                    string cause = RelayProtocol.ReadSafeString(package, 64);
                    string who = RelayProtocol.ReadSafeString(package, 256);
                    if (!string.IsNullOrWhiteSpace(cause) && !string.IsNullOrWhiteSpace(who)) mostBy[cause] = who;
                }
                // Results are applied only after every part has parsed, so a partial block never
                // reaches data.
                for (int index = 0; index < playerHits.Length; index++)
                    foreach (KeyValuePair<string, ReportDeathHit> entry in playerHits[index]) data.Players[index].DeathCauseHits[entry.Key] = entry.Value;
                foreach (KeyValuePair<string, ReportDeathHit> entry in serverHits) data.DeathCauseHits[entry.Key] = entry.Value;
                foreach (KeyValuePair<string, string> entry in mostBy) data.DeathCauseMostBy[entry.Key] = entry.Value;
                data.HasDeathCauseDetails = true;
            }
            catch (Exception ex)
            {
                RuleLog.Verbose("caught " + ex.GetType().FullName + ": " + ex.Message);
                RelayDiagnostics.Debug("[Report] The report reply has no finishing hits (the server is an older build).");
            }
        }

        /// <summary>
        /// Returns null for a count outside 0 to 200, which the caller treats as a failed block.
        /// Entries with a blank name or non-positive damage are dropped.
        /// </summary>
        private static Dictionary<string, ReportDeathHit> ReadDeathHits(ZPackage package)
        {
            int count = package.ReadInt();
            if (count < 0 || count > MaxReadRankEntries) return null;
            var hits = new Dictionary<string, ReportDeathHit>(StringComparer.OrdinalIgnoreCase);
            for (int index = 0; index < count; index++)
            {
                string name = RelayProtocol.ReadSafeString(package, 64);
                double damage = ClampDamage(package.ReadDouble());
                string type = RelayProtocol.ReadSafeString(package, 64);
                if (!string.IsNullOrWhiteSpace(name) && damage > 0d) hits[name] = new ReportDeathHit { Damage = damage, Type = type ?? string.Empty };
            }
            return hits;
        }

        /// <summary>
        /// Must stay in lockstep with Read: same fields, same order, same types. A nonzero status
        /// ends the message right after the status field.
        /// </summary>
        internal static void Write(ZPackage package, ReportWindowData data)
        {
            package.Write(3);
            package.Write(data.Status);
            if (data.Status != 0) return;
            package.Write(data.ServerName ?? string.Empty);
            package.Write(data.StartUtc.Ticks);
            package.Write(data.EndUtc.Ticks);
            package.Write(data.NextDueUtc.Ticks);
            package.Write(data.JoinedTotal);
            package.Write(data.KillsTotal);
            package.Write(data.DeathsTotal);
            package.Write(data.BossTotal);
            package.Write(data.HiddenPlayers);
            package.Write(data.TopDamageName ?? string.Empty);
            package.Write(data.TopDamage);
            package.Write(data.Players.Count);
            // Each player's fields are followed by their three count maps, which ReadCounts reads
            // back in the same order.
            foreach (ReportPlayer player in data.Players)
            {
                package.Write(player.Name ?? string.Empty);
                package.Write(player.Joined);
                package.Write(player.MobKills);
                package.Write(player.Deaths);
                package.Write(player.Damage);
                package.Write(player.HighestHitDamage);
                package.Write(player.HighestHitWeapon ?? string.Empty);
                package.Write(player.HighestHitEnemy ?? string.Empty);
                WriteCounts(package, player.MobKillsByType);
                WriteCounts(package, player.DeathsByMob);
                WriteCounts(package, player.DeathCauses);
            }
            WriteCounts(package, data.MobKillsByType);
            WriteCounts(package, data.DeathsByMob);
            WriteCounts(package, data.DeathCauses);
            package.Write(data.BossKills.Count);
            foreach (ReportBossKill bossKill in data.BossKills)
            {
                package.Write(bossKill.Boss ?? string.Empty);
                package.Write(bossKill.Killer ?? string.Empty);
                package.Write(bossKill.TimeUtc.Ticks);
            }
            package.Write(1);
            // Block 1 writes per-player boss counts in the same player order as above, then the
            // boss details in boss-list order.
            foreach (ReportPlayer player in data.Players) package.Write(player.BossesKilled);
            foreach (ReportBossKill bossKill in data.BossKills)
            {
                package.Write(bossKill.PlayerKills);
                package.Write(bossKill.HighestHit);
                package.Write(bossKill.HighestHitBy ?? string.Empty);
                package.Write(bossKill.HighestHitWeapon ?? string.Empty);
            }
            package.Write(2);
            // Block 2 writes one best-hit map per player in player order, then the server-wide map
            // with holder names.
            foreach (ReportPlayer player in data.Players)
            {
                package.Write(player.MobBestHits.Count);
                foreach (KeyValuePair<string, double> entry in player.MobBestHits)
                {
                    package.Write(entry.Key ?? string.Empty);
                    package.Write(entry.Value);
                }
            }
            package.Write(data.MobBestHits.Count);
            foreach (KeyValuePair<string, ReportMobHit> entry in data.MobBestHits)
            {
                package.Write(entry.Key ?? string.Empty);
                package.Write(entry.Value.Damage);
                package.Write(entry.Value.By ?? string.Empty);
            }
            package.Write(3);
            package.Write(data.MobMostDeaths.Count);
            // Block 3 writes the killer-mob to names map.
            foreach (KeyValuePair<string, string> entry in data.MobMostDeaths)
            {
                package.Write(entry.Key ?? string.Empty);
                package.Write(entry.Value ?? string.Empty);
            }
            package.Write(4);
            // Block 4 writes per-player finishing hits in player order, then the server-wide hits,
            // then the most-deaths names per cause.
            foreach (ReportPlayer player in data.Players) WriteDeathHits(package, player.DeathCauseHits);
            WriteDeathHits(package, data.DeathCauseHits);
            package.Write(data.DeathCauseMostBy.Count);
            foreach (KeyValuePair<string, string> entry in data.DeathCauseMostBy)
            {
                package.Write(entry.Key ?? string.Empty);
                package.Write(entry.Value ?? string.Empty);
            }
        }

        /// <summary>
        /// Writes the count, then the name, damage and type of each entry, the layout ReadDeathHits
        /// expects.
        /// </summary>
        private static void WriteDeathHits(ZPackage package, Dictionary<string, ReportDeathHit> hits)
        {
            package.Write(hits.Count);
            foreach (KeyValuePair<string, ReportDeathHit> entry in hits)
            {
                package.Write(entry.Key ?? string.Empty);
                package.Write(entry.Value.Damage);
                package.Write(entry.Value.Type ?? string.Empty);
            }
        }
    }
}
