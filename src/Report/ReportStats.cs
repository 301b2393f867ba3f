/*
 * Holds the server's statistics for one report period in static collections under the Sync lock
 * and saves them as a tab-separated text file. Initialize must run first: it sets the path, loads
 * any saved period, and starts a new one when none exists or it was already delivered. The Record
 * methods update per-player counters or boss kills by normalized name and mark the store dirty,
 * and SaveIfDirty writes it out. Boss hits and player kills can arrive before their boss dies, so
 * they wait in bounded pending maps until RecordBossKill moves them onto the kill.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using ValheimDiscordRelay.Client;
using ValheimDiscordRelay.Server;

namespace ValheimDiscordRelay.Report
{
    /// <summary>
    /// The server's statistics for the current report period, kept in a text file beside the
    /// config. Everything runs on the main thread except MarkReportDelivered, which a webhook
    /// callback calls; one lock guards the store and the file.
    /// </summary>
    internal static class ReportStats
    {
        private const string FileName = "ValheimDiscordRelay.report.stats.txt";
        /// <summary>
        /// When a pending map already holds 64 entries and a new key arrives, the whole map is
        /// cleared.
        /// </summary>
        private const int MaxPending = 64;
        private static readonly object Sync = new object();
        /// <summary>
        /// Keyed by the normalized name, case-insensitively, so "Bob" and "bob" share one entry.
        /// </summary>
        private static readonly Dictionary<string, ReportPlayer> Players = new Dictionary<string, ReportPlayer>(StringComparer.OrdinalIgnoreCase);
        private static readonly List<ReportBossKill> BossKills = new List<ReportBossKill>();
        // Best hit per living boss instance (BossCatalog.InstanceKey), moved onto its kill.
        private static readonly Dictionary<string, ReportBossKill> BossBest = new Dictionary<string, ReportBossKill>(StringComparer.Ordinal);
        // Players killed per living boss (its object key), moved onto its kill.
        private static readonly Dictionary<string, int> BossPlayerKills = new Dictionary<string, int>(StringComparer.Ordinal);
        private static DateTime _periodStart;
        /// <summary>
        /// Start of the latest delivered period; MinValue means nothing has been delivered.
        /// </summary>
        private static DateTime _delivered = DateTime.MinValue;
        /// <summary>
        /// Set by every change that should reach the file, and cleared only by Save.
        /// </summary>
        private static bool _dirty;
        private static string _path;

        internal static DateTime PeriodStartUtc { get { lock (Sync) return _periodStart; } }

        internal static void Initialize()
        {
            lock (Sync)
            {
                // SaveIfDirty does nothing while _path is null, so no file is written before
                // Initialize.
                _path = Path.Combine(BepInEx.Paths.ConfigPath, FileName);
                Clear();
                try { if (File.Exists(_path)) Load(File.ReadAllLines(_path, Encoding.UTF8)); }
                catch (Exception ex)
                {
                    RelayDiagnostics.Warning("[Report] Could not read the saved statistics (" + ex.Message + "); starting a new period.");
                    // A partly read file could leave half a period behind, so everything loaded is
                    // discarded.
                    Clear();
                }
                // A period already delivered, or none at all, starts afresh. It is written on the
                // server's first save (NoteOnlinePlayers), so a player's game never writes a file.
                if (_periodStart == default(DateTime) || _periodStart <= _delivered)
                {
                    Clear();
                    // The new period starts at load time and reaches the file once something marks
                    // the store dirty.
                    _periodStart = DateTime.UtcNow;
                }
            }
        }

        internal static void SaveIfDirty()
        {
            // NoteOnlinePlayers may set _dirty, including when the file does not exist yet, so it
            // runs before the check.
            NoteOnlinePlayers();
            lock (Sync)
            {
                if (!_dirty || _path == null) return;
                try { Save(); }
                catch (Exception ex) { RelayDiagnostics.Warning("[Report] Could not save the statistics: " + ex.Message); }
            }
        }

        /// <summary>A new period; the players online now count as joined, and every client forgets its sent bests.</summary>
        internal static void RestartPeriod(IEnumerable<string> onlineNames)
        {
            lock (Sync)
            {
                // This also clears the pending boss data, so hits on bosses still alive from the
                // old period are forgotten.
                Clear();
                _periodStart = DateTime.UtcNow;
                if (onlineNames != null)
                    foreach (string name in onlineNames)
                    {
                        ReportPlayer player = Get(name);
                        // Names that normalize to nothing are skipped.
                        if (player != null) player.Joined = true;
                    }
                _dirty = true;
            }
            // Saved right away, so a restart after this call keeps the new period.
            SaveIfDirty();
            try
            {
                if (ZNet.instance == null || ZRoutedRpc.instance == null) return;
                foreach (ZNetPeer peer in ZNet.instance.GetPeers())
                {
                    if (peer == null || peer.m_uid == 0) continue;
                    // A fresh package for each peer, holding only the protocol int 3.
                    var package = new ZPackage();
                    package.Write(3);
                    ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, "ValheimDiscordRelay.ReportPeriodReset.v1", package);
                }
            }
            catch (Exception ex) { RelayDiagnostics.Error("[Report] Could not tell the players about the new period.", ex); }
        }

        /// <summary>The current period, with the server-wide rankings added up from the players.</summary>
        internal static ReportSnapshot Snapshot()
        {
            // Joins are noted first, so the players online right now appear in the snapshot.
            NoteOnlinePlayers();
            lock (Sync)
            {
                // EndUtc is the moment of the snapshot, not a planned end of the period.
                var snapshot = new ReportSnapshot { StartUtc = _periodStart, EndUtc = DateTime.UtcNow };
                foreach (ReportPlayer player in Players.Values)
                {
                    // The stored player objects themselves are added, so later records change what
                    // the snapshot shows.
                    snapshot.Players.Add(player);
                    // Per-player maps are summed by name, e.g. 3 kills of one mob by one player
                    // and 2 by another give 5.
                    AddAll(snapshot.MobKillsByType, player.MobKillsByType);
                    AddAll(snapshot.DeathsByMob, player.DeathsByMob);
                    AddAll(snapshot.DeathCauses, player.DeathCauses);
                }
                snapshot.BossKills.AddRange(BossKills);
                return snapshot;
            }
        }

        /// <summary>Saved at once, so a restart never posts a delivered period again.</summary>
        internal static void MarkReportDelivered(DateTime periodStartUtc)
        {
            lock (Sync)
            {
                // The value only moves forward, so a late callback for an older period cannot
                // lower it; Initialize starts fresh when the saved period start is not after it.
                if (periodStartUtc > _delivered) _delivered = periodStartUtc;
                _dirty = true;
                // Save runs inside the lock because this is called from a webhook callback thread;
                // an exception from Save reaches the caller.
                Save();
            }
        }

        /// <summary>The name as the store keys it; null when nothing usable is left.</summary>
        internal static string NormalizeName(string name)
        {
            return BossIdentity.CleanPlayerName(name);
        }

        internal static void RecordActivity(string player, float damage, int mobKills)
        {
            lock (Sync)
            {
                ReportPlayer p = Get(player);
                if (p == null) return;
                // Damage accumulates; zero, negative and infinite values are ignored.
                if (damage > 0f && !float.IsInfinity(damage)) p.Damage += damage;
                // The kill count comes from here only; RecordMobKill adds the kill by type.
                if (mobKills > 0) p.MobKills += mobKills;
                _dirty = true;
            }
        }

        internal static void RecordMobKill(string player, string mobPrefab, string mobName)
        {
            lock (Sync)
            {
                ReportPlayer p = Get(player);
                string mob = MobName(mobPrefab, mobName);
                if (p == null || mob == null) return;
                // Only the by-type map changes here, so the total from RecordActivity is not
                // counted twice; Increment sets _dirty.
                Increment(p.MobKillsByType, mob);
            }
        }

        internal static void RecordMobHit(string attacker, string prefab, string enemy, float damage)
        {
            lock (Sync)
            {
                ReportPlayer p = Get(attacker);
                string mob = MobName(prefab, enemy);
                if (p == null || mob == null || !Positive(damage)) return;
                double best;
                // Keeps the maximum per mob; an equal or lower hit changes nothing.
                if (p.MobBestHits.TryGetValue(mob, out best) && best >= damage) return;
                p.MobBestHits[mob] = damage;
                _dirty = true;
            }
        }

        internal static void RecordHighestHit(string attacker, float damage, string weapon, string enemy)
        {
            lock (Sync)
            {
                ReportPlayer p = Get(attacker);
                // Weapon and enemy are replaced together with the damage, so they always describe
                // the same hit.
                if (p == null || !Positive(damage) || damage <= p.HighestHitDamage) return;
                p.HighestHitDamage = damage;
                p.HighestHitWeapon = weapon ?? string.Empty;
                p.HighestHitEnemy = enemy ?? string.Empty;
                _dirty = true;
            }
        }

        internal static void RecordBossHit(string instanceKey, string attacker, float damage, string weapon)
        {
            lock (Sync)
            {
                string name = NormalizeName(attacker);
                if (string.IsNullOrEmpty(instanceKey) || name == null || !Positive(damage)) return;
                // A hit that arrives after its kill still reaches the kill.
                ReportBossKill best = BossKills.Find(k => k.InstanceKey == instanceKey);
                if (best == null && !BossBest.TryGetValue(instanceKey, out best))
                {
                    if (BossBest.Count >= MaxPending) BossBest.Clear();
                    best = BossBest[instanceKey] = new ReportBossKill { InstanceKey = instanceKey };
                }
                // Whichever entry was found keeps only the highest hit, with its attacker and
                // weapon.
                if (damage <= best.HighestHit) return;
                best.HighestHit = damage;
                best.HighestHitBy = name;
                best.HighestHitWeapon = weapon ?? string.Empty;
                _dirty = true;
            }
        }

        /// <summary>A boss kill, once per boss object; its best hit and the players it killed come along.</summary>
        internal static void RecordBossKill(string key, string bossDisplayName, string attacker)
        {
            lock (Sync)
            {
                // A kill matching an existing one is ignored, so repeated reports of the same
                // death count once; an empty key skips this check, so every such report is added.
                if (!string.IsNullOrEmpty(key) && BossKills.Exists(k => MatchesKey(k.InstanceKey, key))) return;
                string killer = NormalizeName(attacker);
                // A blank boss name becomes "Unknown boss" and a missing killer an empty string,
                // so the embed and the file always get text.
                var kill = new ReportBossKill
                {
                    Boss = string.IsNullOrWhiteSpace(bossDisplayName) ? "Unknown boss" : bossDisplayName.Trim(),
                    Killer = killer ?? string.Empty,
                    TimeUtc = DateTime.UtcNow,
                    InstanceKey = key ?? string.Empty
                };
                if (!string.IsNullOrEmpty(key))
                {
                    // Pending hits are stored under full instance keys such as "Eikthyr@1:2", so
                    // the key "1:2" finds its entry by suffix and the kill then takes the full
                    // instance key.
                    foreach (KeyValuePair<string, ReportBossKill> entry in BossBest)
                    {
                        if (!MatchesKey(entry.Key, key)) continue;
                        kill.InstanceKey = entry.Key;
                        kill.HighestHit = entry.Value.HighestHit;
                        kill.HighestHitBy = entry.Value.HighestHitBy;
                        kill.HighestHitWeapon = entry.Value.HighestHitWeapon;
                        BossBest.Remove(entry.Key);
                        break;
                    }
                    int playerKills;
                    // Players killed while the boss lived are counted under its object key and
                    // move onto the kill.
                    if (BossPlayerKills.TryGetValue(key, out playerKills)) { kill.PlayerKills = playerKills; BossPlayerKills.Remove(key); }
                }
                BossKills.Add(kill);
                ReportPlayer p = Get(killer);
                // Only a named killer gains a boss kill.
                if (p != null) p.BossesKilled++;
                _dirty = true;
            }
        }

        internal static void RecordBossPlayerKill(string killerPrefab, string killerKey)
        {
            lock (Sync)
            {
                if (string.IsNullOrEmpty(killerKey)) return;
                // The key may come as an instance key ("Eikthyr@1:2"); the boss object's key is its end.
                killerKey = killerKey.Substring(killerKey.LastIndexOf('@') + 1);
                ReportBossKill kill = BossKills.Find(k => MatchesKey(k.InstanceKey, killerKey));
                if (kill != null) kill.PlayerKills++;
                else
                {
                    // A new key arriving at a full map clears it first; existing keys keep
                    // counting.
                    if (!BossPlayerKills.ContainsKey(killerKey) && BossPlayerKills.Count >= MaxPending) BossPlayerKills.Clear();
                    int current;
                    BossPlayerKills.TryGetValue(killerKey, out current);
                    BossPlayerKills[killerKey] = current + 1;
                }
                _dirty = true;
            }
        }

        internal static void RecordDeath(string player)
        {
            lock (Sync)
            {
                ReportPlayer p = Get(player);
                if (p == null) return;
                p.Deaths++;
                _dirty = true;
            }
        }

        internal static void RecordMobDeath(string player, string killerPrefab, string killerDisplayName)
        {
            lock (Sync)
            {
                ReportPlayer p = Get(player);
                string mob = MobName(killerPrefab, killerDisplayName);
                if (p != null && mob != null) Increment(p.DeathsByMob, mob);
            }
        }

        internal static void RecordDeathCause(string player, string cause, string killerPrefab)
        {
            lock (Sync)
            {
                ReportPlayer p = Get(player);
                // Causes are trimmed, so " Fall" and "Fall" share one count.
                if (p != null && !string.IsNullOrWhiteSpace(cause)) Increment(p.DeathCauses, cause.Trim());
            }
        }

        internal static void RecordDeathHit(string player, string cause, string killerPrefab, float damage, string damageType)
        {
            lock (Sync)
            {
                ReportPlayer p = Get(player);
                if (p == null || string.IsNullOrWhiteSpace(cause) || !Positive(damage)) return;
                ReportDeathHit hit;
                // Keeps the strongest hit per trimmed cause together with its damage type; equal
                // or weaker hits are ignored.
                if (p.DeathCauseHits.TryGetValue(cause.Trim(), out hit) && hit.Damage >= damage) return;
                p.DeathCauseHits[cause.Trim()] = new ReportDeathHit { Damage = damage, Type = damageType ?? string.Empty };
                _dirty = true;
            }
        }

        // ---------------- helpers (callers hold Sync) ----------------

        private static ReportPlayer Get(string name)
        {
            // Every lookup creates the player on first use, so even a record that changes nothing
            // adds the name to the store.
            string clean = NormalizeName(name);
            if (clean == null) return null;
            ReportPlayer player;
            if (!Players.TryGetValue(clean, out player)) Players[clean] = player = new ReportPlayer { Name = clean };
            return player;
        }

        /// <summary>The players online count as joined this period (server only, while reports are on).</summary>
        private static void NoteOnlinePlayers()
        {
            try
            {
                // Runs only on the server with reports on, so a client never adds entries or
                // creates the file.
                if (!ReportConfig.On || ZNet.instance == null || !ZNet.instance.IsServer()) return;
                IEnumerable<string> names = PlayerNotifications.GetOnlineNames();
                if (names == null) return;
                lock (Sync)
                {
                    // A missing file forces a save, so the period start is written even before
                    // anything is recorded.
                    if (_path != null && !File.Exists(_path)) _dirty = true;
                    foreach (string name in names)
                    {
                        ReportPlayer player = Get(name);
                        // Players already joined are skipped, so the store is not marked dirty on
                        // every call.
                        if (player == null || player.Joined) continue;
                        player.Joined = true;
                        _dirty = true;
                    }
                }
            }
            catch (Exception ex) { RelayDiagnostics.Debug("[Report] Could not read the online players: " + ex.Message); }
        }

        // The same name keys the kills by type and the best hits, so the window can pair them.
        private static string MobName(string prefab, string name)
        {
            // The display name without tags wins, the prefab's English name is the fallback, and
            // null means neither gave any text.
            string text = BossCatalog.StripTags(name).Trim();
            if (text.Length == 0) text = EnglishNames.CreatureToEnglish(prefab, null).Trim();
            return text.Length == 0 ? null : text;
        }

        private static bool MatchesKey(string instanceKey, string key)
        {
            // Matches exactly or on the part after '@', e.g. "Eikthyr@1:2" matches "1:2" and
            // itself but not "2".
            return !string.IsNullOrEmpty(instanceKey) && (instanceKey == key || instanceKey.EndsWith("@" + key, StringComparison.Ordinal));
        }

        private static bool Positive(float damage) { return damage > 0f && !float.IsInfinity(damage); }

        private static void Increment(Dictionary<string, int> counts, string key)
        {
            int current;
            counts.TryGetValue(key, out current);
            counts[key] = current + 1;
            // The dirty flag is set here, so each caller's count change gets saved.
            _dirty = true;
        }

        private static void AddAll(Dictionary<string, int> into, Dictionary<string, int> from)
        {
            foreach (KeyValuePair<string, int> entry in from)
            {
                int current;
                into.TryGetValue(entry.Key, out current);
                into[entry.Key] = current + entry.Value;
            }
        }

        private static void Clear()
        {
            // Only the collections are cleared; _periodStart and _delivered are left to the
            // caller.
            Players.Clear();
            BossKills.Clear();
            BossBest.Clear();
            BossPlayerKills.Clear();
        }

        // ---------------- the file: one record per line, tab-separated ----------------
        // "period"/"delivered" ticks; "P" a player; "K"/"D"/"C" kills by type, deaths by mob and
        // death causes, "H" best mob hits and "X" death hits of the player above; "B" a boss kill.

        private static void Save()
        {
            var sb = new StringBuilder();
            // A version line comes first; Load has no case for it and skips it.
            Line(sb, "v", "1");
            Line(sb, "period", _periodStart.Ticks.ToString(CultureInfo.InvariantCulture));
            Line(sb, "delivered", _delivered.Ticks.ToString(CultureInfo.InvariantCulture));
            foreach (ReportPlayer p in Players.Values)
            {
                // Each player's K, D, C, H and X lines follow its P line, which Load relies on to
                // attach them to that player.
                Line(sb, "P", p.Name, p.Joined ? "1" : "0", Int(p.MobKills), Int(p.Deaths), Num(p.Damage), Num(p.HighestHitDamage), p.HighestHitWeapon, p.HighestHitEnemy, Int(p.BossesKilled));
                foreach (KeyValuePair<string, int> e in p.MobKillsByType) Line(sb, "K", e.Key, Int(e.Value));
                foreach (KeyValuePair<string, int> e in p.DeathsByMob) Line(sb, "D", e.Key, Int(e.Value));
                foreach (KeyValuePair<string, int> e in p.DeathCauses) Line(sb, "C", e.Key, Int(e.Value));
                foreach (KeyValuePair<string, double> e in p.MobBestHits) Line(sb, "H", e.Key, Num(e.Value));
                foreach (KeyValuePair<string, ReportDeathHit> e in p.DeathCauseHits) Line(sb, "X", e.Key, Num(e.Value.Damage), e.Value.Type);
            }
            foreach (ReportBossKill k in BossKills)
                Line(sb, "B", k.Boss, k.Killer, k.TimeUtc.Ticks.ToString(CultureInfo.InvariantCulture), Int(k.PlayerKills), Num(k.HighestHit), k.InstanceKey, k.HighestHitBy, k.HighestHitWeapon);
            // Written to a temporary file and then moved over the old one, so a failed write
            // leaves the previous file in place.
            string temp = _path + ".tmp";
            File.WriteAllText(temp, sb.ToString(), new UTF8Encoding(false));
            File.Move(temp, _path, true);
            _dirty = false;
        }

        private static void Load(string[] lines)
        {
            ReportPlayer p = null;
            foreach (string line in lines)
            {
                if (line.Length == 0) continue;
                string[] f = line.Split('\t');
                // Unescaping after the split is what lets escaped tabs survive inside a field.
                for (int i = 0; i < f.Length; i++) f[i] = Unescape(f[i]);
                switch (f[0])
                {
                    // Ticks are read back as UTC, matching the UtcNow values that were saved.
                    case "period": _periodStart = new DateTime(long.Parse(f[1], CultureInfo.InvariantCulture), DateTimeKind.Utc); break;
                    case "delivered": _delivered = new DateTime(long.Parse(f[1], CultureInfo.InvariantCulture), DateTimeKind.Utc); break;
                    case "P":
                        p = Get(f[1]);
                        // An unusable name leaves p null, so the detail lines after it are dropped
                        // too.
                        if (p == null) break;
                        p.Joined = f[2] == "1"; p.MobKills = ParseInt(f[3]); p.Deaths = ParseInt(f[4]); p.Damage = ParseNum(f[5]);
                        p.HighestHitDamage = ParseNum(f[6]); p.HighestHitWeapon = f[7]; p.HighestHitEnemy = f[8]; p.BossesKilled = ParseInt(f[9]);
                        break;
                    case "K": if (p != null) p.MobKillsByType[f[1]] = ParseInt(f[2]); break;
                    case "D": if (p != null) p.DeathsByMob[f[1]] = ParseInt(f[2]); break;
                    case "C": if (p != null) p.DeathCauses[f[1]] = ParseInt(f[2]); break;
                    case "H": if (p != null) p.MobBestHits[f[1]] = ParseNum(f[2]); break;
                    case "X": if (p != null) p.DeathCauseHits[f[1]] = new ReportDeathHit { Damage = ParseNum(f[2]), Type = f[3] }; break;
                    case "B":
                        BossKills.Add(new ReportBossKill
                        {
                            Boss = f[1], Killer = f[2], TimeUtc = new DateTime(long.Parse(f[3], CultureInfo.InvariantCulture), DateTimeKind.Utc),
                            PlayerKills = ParseInt(f[4]), HighestHit = ParseNum(f[5]), InstanceKey = f[6], HighestHitBy = f[7], HighestHitWeapon = f[8]
                        });
                        break;
                }
            }
        }

        private static void Line(StringBuilder sb, params string[] fields)
        {
            for (int i = 0; i < fields.Length; i++)
            {
                if (i > 0) sb.Append('\t');
                // Backslash is escaped first so the escapes added after it are not doubled, e.g. a
                // tab becomes \t and a backslash becomes \\.
                sb.Append((fields[i] ?? string.Empty).Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\r", "\\r").Replace("\n", "\\n"));
            }
            sb.Append('\n');
        }

        private static string Unescape(string text)
        {
            // Text without a backslash needs no rebuilding.
            if (text.IndexOf('\\') < 0) return text;
            var sb = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                // A lone trailing backslash is kept as is; any other escaped character stands for
                // itself, so \\ gives one backslash.
                if (c != '\\' || i + 1 == text.Length) { sb.Append(c); continue; }
                c = text[++i];
                sb.Append(c == 't' ? '\t' : c == 'r' ? '\r' : c == 'n' ? '\n' : c);
            }
            return sb.ToString();
        }

        private static string Int(int value) { return value.ToString(CultureInfo.InvariantCulture); }
        /// <summary>
        /// The "R" format round-trips the double, so a saved hit reloads to the same value.
        /// </summary>
        private static string Num(double value) { return value.ToString("R", CultureInfo.InvariantCulture); }
        /// <summary>
        /// Negative counts load as 0; text that is not a number throws, and Initialize catches
        /// that.
        /// </summary>
        private static int ParseInt(string text) { return Math.Max(0, int.Parse(text, CultureInfo.InvariantCulture)); }

        private static double ParseNum(string text)
        {
            double value = double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
            // NaN, infinite and negative values load as 0.
            return double.IsNaN(value) || double.IsInfinity(value) || value < 0d ? 0d : value;
        }
    }
}
