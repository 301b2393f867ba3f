/*
 * Collects combat and death statistics for hits that a player lands on non-player characters, and
 * for the local player's own deaths. BeginDamage snapshots the target's health into the single
 * shared _current slot before damage runs. EndDamage, or OnNativeDeath in the same frame, then
 * finalizes that snapshot, and Process turns the health difference into boss or mob hits, kills, a
 * highest hit and activity totals. On the server every result goes straight to ReportStats. On a
 * client, results are merged into capped pending dictionaries that Tick flushes every five seconds
 * over routed RPCs, and the Sent* dictionaries remember what already went so that weaker hits are
 * dropped early.
 */
using System;
using System.Collections.Generic;
using ValheimDiscordRelay.Client;
using ValheimDiscordRelay.Core;

namespace ValheimDiscordRelay.Report
{
    /// <summary>
    /// Tracks the stats in <see cref="ReportStats"/>: damage dealt by players,
    /// kills, the highest hits on bosses and other creatures, and player deaths.
    ///
    /// On the server everything is recorded directly. On a client it is
    /// collected into batches that are sent to the server now and then.
    /// </summary>
    internal static class ReportTracker
    {
        /// <summary>
        /// Compared against UnityEngine.Time.unscaledTime in Tick, so the interval counts real
        /// seconds whatever the game's time scale is.
        /// </summary>
        private const float FlushIntervalSeconds = 5f;
        /// <summary>
        /// Caps Pending, PendingHits and PendingBossHits. When a dictionary is full, an unseen key
        /// is dropped, while keys already present keep being updated.
        /// </summary>
        private const int MaxPendingPlayers = 32; // hard cap on the dictionary size
        /// <summary>
        /// Caps SentBestHit and SentBossBest. When either is full and a new key must be stored, the
        /// whole dictionary is cleared rather than a single entry evicted.
        /// </summary>
        private const int MaxRememberedBestHits = 64; // hard cap on the dictionary size
        /// <summary>
        /// Caps PendingMobHits, whose keys come from MobHitKey, so one player fighting several
        /// creature types uses one entry per type.
        /// </summary>
        private const int MaxPendingMobHits = 64;
        /// <summary>
        /// Caps SentMobBest, with the same clear-everything rule as MaxRememberedBestHits when a
        /// new key arrives at the limit.
        /// </summary>
        private const int MaxRememberedMobHits = 512;
        /// <summary>
        /// Passed to EnglishNames.FromGame by ResolveWeaponFromZdo when the attacker's ZDO shows
        /// both hands empty.
        /// </summary>
        private const string UnarmedKey = "$item_unarmed";
        /// <summary>
        /// Replaces the derived cause whenever the death report says a player was the killer, so no
        /// creature name or death text is used then.
        /// </summary>
        private const string PlayerKillCause = "Killed by a player";

        /// <summary>
        /// Per-player damage and kill sums that a client is still holding for FlushActivity. Keys
        /// compare case-sensitively here, unlike PendingHits and SentBestHit, so "playerA" and
        /// "PlayerA" are separate activity entries but share one highest-hit entry.
        /// </summary>
        private static readonly Dictionary<string, PendingActivity> Pending =
            new Dictionary<string, PendingActivity>(StringComparer.Ordinal);

        // Highest hit: collected on the player's side and sent only when it
        // beats what has been sent already.
        private static readonly Dictionary<string, PendingHit>
            PendingHits = new Dictionary<string, PendingHit>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// For each player, the highest damage that SendToServer accepted. QueueHighestHit drops
        /// any hit that is not strictly above it, and only the flush loops write to it, after a
        /// send succeeds.
        /// </summary>
        private static readonly Dictionary<string, float> SentBestHit =
            new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);

        // Boss highest hit, keyed by boss key (several players can be in the fight).
        private static readonly Dictionary<string, PendingBossHit>
            PendingBossHits = new Dictionary<string, PendingBossHit>(StringComparer.Ordinal);

        /// <summary>
        /// Keyed by the same HitState.InstanceKey as PendingBossHits. Holds the best damage per
        /// boss instance that actually reached SendToServer, whichever player dealt it.
        /// </summary>
        private static readonly Dictionary<string, float> SentBossBest =
            new Dictionary<string, float>(StringComparer.Ordinal);

        /// <summary>
        /// Keyed by MobHitKey(player, prefab), compared case-insensitively. Each value is the best
        /// not-yet-sent hit by that player on that creature type.
        /// </summary>
        private static readonly Dictionary<string, PendingMobHit>
            PendingMobHits = new Dictionary<string, PendingMobHit>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Uses the same keys as PendingMobHits. ReportMobHit drops a hit that does not beat the
        /// value stored here.
        /// </summary>
        private static readonly Dictionary<string, float> SentMobBest =
            new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);

        // The damage currently being taken: the health is read before and
        // after the damage runs.
        private sealed class HitState
        {
            /// <summary>
            /// Compared by reference with the character passed to EndDamage and OnNativeDeath, so a
            /// finalize call for a different character leaves this state alone.
            /// </summary>
            public Character Target;
            public string Attacker;
            public float HealthBefore;
            /// <summary>
            /// OnNativeDeath accepts the state only when this matches the current frame, which ties
            /// a death to a hit that began in that same frame.
            /// </summary>
            public int Frame;
            /// <summary>
            /// Set by whichever of EndDamage or OnNativeDeath runs first, so Process runs at most
            /// once per state.
            /// </summary>
            public bool Finalized;

            public bool IsBoss;
            public string Prefab;   // the cleaned prefab name
            /// <summary>
            /// The verified boss key from BossIdentity. It is null for non-bosses and for bosses
            /// without a verified identity, and InstanceKey follows it, which makes ReportBossHit
            /// skip the hit.
            /// </summary>
            public string Key;
            public string InstanceKey;
            public string Enemy;    // the name shown
            public string Weapon;   // the attacker's weapon, for this hit
            /// <summary>
            /// Kept so that FullHitDamage can read the hit's total damage later, when a kill is
            /// credited.
            /// </summary>
            public HitData Hit;     // the full hit, for its total damage
        }

        /// <summary>
        /// One player's best unsent hit. Damage, Weapon and Enemy are overwritten together only
        /// when a higher damage arrives, so all three always describe the same hit.
        /// </summary>
        private sealed class PendingHit
        {
            public float Damage;
            public string Weapon;
            public string Enemy;    // of the hit whose damage is being kept
        }

        /// <summary>
        /// The best unsent hit on one boss instance across every attacker. Player records who dealt
        /// it, and it is replaced only by a strictly higher damage.
        /// </summary>
        private sealed class PendingBossHit
        {
            public float Damage;
            public string Player;
            public string Weapon;
        }

        /// <summary>
        /// Player and Prefab are set once when the entry is created. Enemy and Damage are
        /// overwritten together on each higher hit.
        /// </summary>
        private sealed class PendingMobHit
        {
            public string Player;
            public string Prefab;
            public string Enemy;
            public float Damage;
        }

        /// <summary>
        /// Unlike the hit records, these values are summed: each processed hit adds its damage, and
        /// each mob kill adds one.
        /// </summary>
        private sealed class PendingActivity
        {
            public float Damage;
            public int Kills;
        }

        /// <summary>
        /// Starts at zero, so the first Tick that finds pending data flushes at once instead of
        /// waiting a full interval.
        /// </summary>
        private static float _nextFlushTime;

        // The current hit, for EndDamage() or OnNativeDeath() to pick up.
        private static HitState _current;

        #region Hooked by Harmony

        /// <summary>
        /// Runs before a character takes damage and records the pre-damage snapshot for EndDamage
        /// or OnNativeDeath. It tracks only non-player targets while collection is on, and only on
        /// the machine that owns the target, which must be neither dead nor tamed. The hit must
        /// also resolve to a player attacker; otherwise _current stays null and the follow-up calls
        /// do nothing.
        /// </summary>
        internal static void BeginDamage(Character character, HitData hit)
        {
            RuleLog.Trace("ReportTracker.BeginDamage(character={0}, hit={1})", character, hit);

            // Cleared before any early return, so a snapshot left over from an earlier hit can
            // never be finalized by the EndDamage call that belongs to this skipped hit.
            _current = null;
            if (character == null || character is Player || !Collecting())
            {
                RuleLog.Trace("ReportTracker.BeginDamage: returns (line 86) - inputs (character={0}, hit={1})", character, hit);
                return;
            }

            // If any of the owner, dead or tamed checks throws, the hit is simply not tracked.
            try
            {
                // Only the owner of the Character does the real job.
                if (!character.IsOwner() || character.IsDead() || character.IsTamed())
                {
                    RuleLog.Trace("ReportTracker.BeginDamage: returns (line 91) - inputs (character={0}, hit={1})", character, hit);
                    return;
                }
            }
            catch (Exception e)
            {
                RuleLog.Verbose("ReportTracker.93: caught " + e.GetType().FullName
                    + ": " + e.Message);
                RuleLog.Trace("ReportTracker.BeginDamage: returns (line 95) - inputs (character={0}, hit={1})", character, hit);
                return;
            }

            // A null result means no player attacker could be resolved for this hit, so it is not
            // tracked.
            string attacker = BossIdentity.ResolvePlayerAttacker(hit);
            if (attacker == null)
            {
                RuleLog.Trace("ReportTracker.BeginDamage: returns (line 100) - inputs (character={0}, hit={1})", character, hit);
                return;
            }

            // HealthBefore is read now, before damage applies. Process later subtracts the health
            // it reads afterwards to get the damage actually dealt.
            var state = new HitState
            {
                Target = character,
                Attacker = attacker,
                HealthBefore = character.GetHealth(),
                Frame = UnityEngine.Time.frameCount,
                // Looked up now, while the attacker still holds the weapon.
                Weapon = ResolveHitWeapon(hit),
                Hit = hit
            };
            // If the boss check throws, the hit is treated as a non-boss, so it goes to mob
            // tracking and can count as a mob kill.
            try { state.IsBoss = character.IsBoss(); }
            catch (Exception e)
            {
                RuleLog.Verbose("ReportTracker.114: caught " + e.GetType().FullName + ": " + e.Message);
                state.IsBoss = false;
            }

            // The cleaned GameObject name is tried first. If reading it throws, the Character's
            // name is cleaned instead.
            try { state.Prefab = BossCatalog.CleanPrefabName(character.gameObject.name); }
            catch (Exception e)
            {
                RuleLog.Verbose("ReportTracker.118: caught " + e.GetType().FullName
                    + ": " + e.Message);
                state.Prefab = BossCatalog.CleanPrefabName(character.name);
            }
            // For a boss with a verified identity, Prefab is replaced by the boss name.
            // ResolveEnemyName, ReportBossKill and BossCatalog.IsIntermediatePhase then all work
            // from that name.
            if (state.IsBoss)
            {
                string bossName;
                long bossPlayer, bossSession;
                // The player and session values this call outputs are not used here. Only the key
                // and the boss name feed the state.
                if (BossIdentity.TryGetIdentity(character, out state.Key,
                    out bossPlayer, out bossSession, out bossName))
                {
                    state.Prefab = bossName;
                    state.InstanceKey = BossCatalog.InstanceKey(bossName, state.Key);
                }
                else
                {
                    // No verified ID - leave this hit out of the boss's
                    // highest-hit track rather than merge it with another boss's.
                    state.Key = null;
                    state.InstanceKey = null;
                }
            }
            // Resolved after Prefab may have been replaced by the boss name, so a verified boss
            // gets its catalog display name.
            state.Enemy = ResolveEnemyName(character, state.Prefab);
            // Published only once every field is filled. Because this is one shared slot, a new
            // BeginDamage before EndDamage replaces the earlier snapshot, and that earlier hit is
            // then never processed.
            _current = state;
        }

        /// <summary>
        /// Turns a prefab name into a display name (see EnglishNames): a known
        /// boss gives its display name, anything else goes through the table of
        /// creature names.
        /// </summary>
        private static string ResolveEnemyName(Character character, string prefab)
        {
            RuleLog.Trace("ReportTracker.ResolveEnemyName(character={0}, prefab={1})", character, prefab);

            // Any exception falls back to resolving from the prefab alone, with no in-game name.
            try
            {
                BossInfo info;
                // A catalog boss wins over the character's in-game name. Any other prefab is
                // turned into a name by EnglishNames.CreatureFromGame from m_name plus the prefab.
                if (BossCatalog.TryGet(prefab, out info))
                {
                    string r2 = info.DisplayName;
                    RuleLog.Trace("ReportTracker.ResolveEnemyName:153", "ReportTracker.ResolveEnemyName: returns " + r2 + " (line 153)");
                    return r2;
                }
                    string r3 = EnglishNames.CreatureFromGame(character.m_name, prefab);
                    RuleLog.Trace("ReportTracker.ResolveEnemyName:155", "ReportTracker.ResolveEnemyName: returns " + r3 + " (line 155)");
                    return r3;
            }
            catch (Exception e)
            {
                RuleLog.Verbose("ReportTracker.158: caught " + e.GetType().FullName
                        + ": " + e.Message);
                    string r4 = EnglishNames.CreatureFromGame(null, prefab);
                    RuleLog.Trace("ReportTracker.ResolveEnemyName:159", "ReportTracker.ResolveEnemyName: returns " + r4 + " (line 159)");
                    return r4;
            }
        }

        /// <summary>
        /// Runs after damage has been applied. It takes the snapshot and clears _current on every
        /// path, then skips it when it is missing, already finalized by OnNativeDeath, or for
        /// another character. Process receives dying=false, so a kill is counted only when the
        /// health read afterwards is at or below zero.
        /// </summary>
        internal static void EndDamage(Character character)
        {
            RuleLog.Trace("ReportTracker.EndDamage(character={0})", character);

            HitState state = _current;
            _current = null;
            if (state == null || state.Finalized || state.Target != character)
            {
                RuleLog.Trace("ReportTracker.EndDamage: returns (line 173) - inputs (character={0})", character);
                return;
            }

            // Damage has returned: the health after the hit can be read now.
            state.Finalized = true;

            // Target equals character at this point. With Unity's overloaded equality, a destroyed
            // character compares equal to null, and then nothing is processed.
            if (state.Target == null)
            {
                RuleLog.Trace("ReportTracker.EndDamage: returns (line 179) - inputs (character={0})", character);
                return;
            }

            Process(state, false);
        }

        /// <summary>
        /// Handles a non-player's death that happens while its damage is still being applied,
        /// before EndDamage runs. The snapshot must be unfinalized, for this character, and begun
        /// in this very frame. _current is not cleared here; the later EndDamage sees Finalized and
        /// only clears it. Process receives dying=true, so the kill counts even if the health still
        /// reads above zero.
        /// </summary>
        internal static void OnNativeDeath(Character character)
        {
            RuleLog.Trace("ReportTracker.OnNativeDeath(character={0})", character);

            if (character == null || character is Player)
            {
                RuleLog.Trace("ReportTracker.OnNativeDeath: returns (line 192) - inputs (character={0})", character);
                return;
            }

            HitState state = _current;
            if (state == null
                || state.Finalized
                || state.Target != character
                || state.Frame != UnityEngine.Time.frameCount)
            {
                RuleLog.Trace("ReportTracker.OnNativeDeath: returns (line 196) - inputs (character={0})", character);
                return;
            }

            state.Finalized = true;
            Process(state, true);
        }

        /// <summary>
        /// Records the local player's death, or sends it to the server. The report's fields are
        /// copied into locals so that a player kill can drop the killer prefab and key locally
        /// before any name is derived.
        /// </summary>
        internal static void OnLocalPlayerDeath(DeathReport death)
        {
            RuleLog.Trace("ReportTracker.OnLocalPlayerDeath(death={0})", death);

            string player = death.PlayerName;
            string killerPrefab = death.KillerPrefab;
            string killerName = death.KillerNameKey;
            string rawDeathText = death.DeathText;
            bool killedByPlayer = death.KilledByPlayer;
            string killerKey = death.KillerObjectKey;
            string finishingType = death.FinishingType;
            string environmentCause = death.EnvironmentCause;
            float finishingDamage = death.FinishingDamage;

            try
            {
                // Uses the same collection switch as BeginDamage, so with collection off a death
                // is neither recorded nor sent.
                if (!Collecting())
                {
                    RuleLog.Trace("ReportTracker.OnLocalPlayerDeath: returns (line 217) - inputs (death={0})", death);
                    return;
                }

                // Player killers are never reported: drop the killer before it
                // is used to derive a creature name.
                if (killedByPlayer)
                {
                    killerPrefab = null;
                    killerKey = null;
                }

                // Left empty when there is no killer prefab, as after a player kill.
                // ResolveDeathCause then moves on to the environment cause and the death text.
                string killerDisplayName = string.IsNullOrWhiteSpace(killerPrefab)
                    ? string.Empty
                    : EnglishNames.CreatureFromGame(killerName, killerPrefab);
                // A player kill always yields PlayerKillCause. Otherwise the cause comes from the
                // killer name, the environment or keywords in the death text, in that order.
                string cause = killedByPlayer
                    ? PlayerKillCause
                    : ResolveDeathCause(killerDisplayName, rawDeathText, environmentCause,
                        player);
                // Used only in the log line. For example, 37.6 with type "Slash" gives "38 Slash",
                // and 0 or less gives "unknown". Math.Round rounds halves to even by default, so
                // 2.5 becomes "2".
                string finishingDamageText = finishingDamage > 0f
                    ? Math.Round(finishingDamage).ToString(
                        System.Globalization.CultureInfo.InvariantCulture) + " "
                      + (finishingType ?? string.Empty)
                    : "unknown";

                RelayDiagnostics.Info("[Report] Death reported: player='" + player
                    + "', cause='" + cause + "', killer prefab='"
                    + (killerPrefab ?? string.Empty) + "', finishing hit="
                    + finishingDamageText + ".");

                // The server records the death, the mob death, the cause and the finishing hit. It
                // records a boss player kill only when a killer object key remains, which never
                // happens after a player kill because that key was cleared.
                if (IsServerProcess())
                {
                    ReportStats.RecordDeath(player);
                    ReportStats.RecordMobDeath(player, killerPrefab, killerDisplayName);
                    ReportStats.RecordDeathCause(player, cause, killerPrefab);
                    ReportStats.RecordDeathHit(player, cause, killerPrefab, finishingDamage, finishingType);
                    if (!string.IsNullOrWhiteSpace(killerKey))
                        ReportStats.RecordBossPlayerKill(killerPrefab, killerKey);
                    RuleLog.Trace("ReportTracker.OnLocalPlayerDeath: returns (line 241) - inputs (death={0})", death);
                    return;
                }

                // Statistics are recorded by the server; a client sends the
                // death to it.
                SendEvent(1, killerPrefab ?? string.Empty, cause,
                    killerKey ?? string.Empty);
                // The finishing hit is sent only when it carries positive damage. The death event
                // itself is sent regardless, with empty strings in place of nulls.
                if (finishingDamage > 0f)
                    SendDeathHit(cause, finishingType, finishingDamage, killerPrefab);
            }
            catch (Exception e)
            {
                RuleLog.Verbose("ReportTracker.254: caught " + e.GetType().FullName
                    + ": " + e.Message);
                // The whole death path is wrapped, so a failure while recording or sending is
                // logged and does not reach the caller.
                RelayDiagnostics.Error("[Report] Could not report the player's death.", e);
            }
        }

        /// <summary>
        /// The first non-empty source wins: the killer name, then the environment cause, each
        /// tag-stripped, trimmed and capitalized. After that comes a keyword scan of the death
        /// text. For example, with no killer or environment and the text "PlayerX fell from a
        /// cliff" for player "PlayerX", the text becomes " fell from a cliff", matches "fell", and
        /// returns "Fall damage".
        /// </summary>
        private static string ResolveDeathCause(string killerName, string deathText,
            string environmentCause, string playerName)
        {
            RuleLog.Trace("ReportTracker.ResolveDeathCause(killerName=" + killerName + ", deathText=" + deathText + ", environmentCause=" + environmentCause + ", playerName=" + playerName + ")");

            string killer = BossCatalog.StripTags(killerName ?? string.Empty).Trim();
            if (killer.Length > 0)
            {
                string r6 = BossCatalog.CapitalizeFirst(killer);
                RuleLog.Trace("ReportTracker.ResolveDeathCause:269", "ReportTracker.ResolveDeathCause: returns " + r6 + " (line 269)");
                return r6;
            }

            string environment = BossCatalog.StripTags(environmentCause ?? string.Empty).Trim();
            if (environment.Length > 0)
            {
                string r7 = BossCatalog.CapitalizeFirst(environment);
                RuleLog.Trace("ReportTracker.ResolveDeathCause:273", "ReportTracker.ResolveDeathCause: returns " + r7 + " (line 273)");
                return r7;
            }

            // The player's name is removed before lowercasing so it cannot trigger a keyword. A
            // player named "Treebeard" would otherwise match "tree". The replacement is
            // case-sensitive, so only the exact spelling is removed.
            string text = deathText ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(playerName))
                text = text.Replace(playerName, " ");
            text = text.ToLowerInvariant();

            // Checks run in this order and the first match wins. "killed by a falling tree"
            // therefore gives "Falling tree" rather than "Fall damage", and text containing both
            // "burn" and "smoke" gives "Burning".
            if (text.Contains("drown"))
            {
                RuleLog.Trace("ReportTracker.ResolveDeathCause:280", "ReportTracker.ResolveDeathCause: returns \"Drowning\" (line 280) - inputs (killerName=" + killerName + ", deathText=" + deathText + ", environmentCause=" + environmentCause + ", playerName=" + playerName + ")");
                return "Drowning";
            }
            if (text.Contains("tree"))
            {
                RuleLog.Trace("ReportTracker.ResolveDeathCause:281", "ReportTracker.ResolveDeathCause: returns \"Falling tree\" (line 281) - inputs (killerName=" + killerName + ", deathText=" + deathText + ", environmentCause=" + environmentCause + ", playerName=" + playerName + ")");
                return "Falling tree";
            }
            if (text.Contains("fall") || text.Contains("fell"))
            {
                RuleLog.Trace("ReportTracker.ResolveDeathCause:282", "ReportTracker.ResolveDeathCause: returns \"Fall damage\" (line 282) - inputs (killerName=" + killerName + ", deathText=" + deathText + ", environmentCause=" + environmentCause + ", playerName=" + playerName + ")");
                return "Fall damage";
            }
            if (text.Contains("poison"))
            {
                RuleLog.Trace("ReportTracker.ResolveDeathCause:283", "ReportTracker.ResolveDeathCause: returns \"Poison\" (line 283) - inputs (killerName=" + killerName + ", deathText=" + deathText + ", environmentCause=" + environmentCause + ", playerName=" + playerName + ")");
                return "Poison";
            }
            if (text.Contains("burn") || text.Contains("fire"))
            {
                RuleLog.Trace("ReportTracker.ResolveDeathCause:284", "ReportTracker.ResolveDeathCause: returns \"Burning\" (line 284) - inputs (killerName=" + killerName + ", deathText=" + deathText + ", environmentCause=" + environmentCause + ", playerName=" + playerName + ")");
                return "Burning";
            }
            if (text.Contains("smoke"))
            {
                RuleLog.Trace("ReportTracker.ResolveDeathCause:285", "ReportTracker.ResolveDeathCause: returns \"Smoke\" (line 285) - inputs (killerName=" + killerName + ", deathText=" + deathText + ", environmentCause=" + environmentCause + ", playerName=" + playerName + ")");
                return "Smoke";
            }
            if (text.Contains("freez") || text.Contains("frost"))
            {
                RuleLog.Trace("ReportTracker.ResolveDeathCause:286", "ReportTracker.ResolveDeathCause: returns \"Freezing\" (line 286) - inputs (killerName=" + killerName + ", deathText=" + deathText + ", environmentCause=" + environmentCause + ", playerName=" + playerName + ")");
                return "Freezing";
            }
            if (text.Contains("starv"))
            {
                RuleLog.Trace("ReportTracker.ResolveDeathCause:287", "ReportTracker.ResolveDeathCause: returns \"Starvation\" (line 287) - inputs (killerName=" + killerName + ", deathText=" + deathText + ", environmentCause=" + environmentCause + ", playerName=" + playerName + ")");
                return "Starvation";
            }
            if (text.Contains("impact"))
            {
                RuleLog.Trace("ReportTracker.ResolveDeathCause:288", "ReportTracker.ResolveDeathCause: returns \"Impact damage\" (line 288) - inputs (killerName=" + killerName + ", deathText=" + deathText + ", environmentCause=" + environmentCause + ", playerName=" + playerName + ")");
                return "Impact damage";
            }
            RuleLog.Trace("ReportTracker.ResolveDeathCause:289", "ReportTracker.ResolveDeathCause: returns \"Unknown / environment\" (line 289) - inputs (killerName=" + killerName + ", deathText=" + deathText + ", environmentCause=" + environmentCause + ", playerName=" + playerName + ")");
            // Returned when no killer, no environment cause and no keyword is found, including
            // when the death text is null or empty.
            return "Unknown / environment";
        }

        /// <summary>
        /// Sends every pending per-player activity total in one package. With no server connection
        /// the entries stay pending for a later flush. Once sending starts, the dictionary is
        /// copied and cleared first, and the entries are not put back if SendToServer returns false
        /// or throws.
        /// </summary>
        private static void FlushActivity()
        {
            if (Pending.Count == 0)
            {
                RuleLog.Trace("ReportTracker.FlushActivity:16", "ReportTracker.FlushActivity: returns (line 16) - when Pending.Count == 0: Pending.Count={0}", Pending.Count);
                return;
            }
            if (!HasServerConnection())
            {
                RuleLog.Trace("ReportTracker.FlushActivity:22", "ReportTracker.FlushActivity: returns (line 22) - no server connection: connected={0}", HasServerConnection());
                return;
            }

            var batch = new List<KeyValuePair<string, PendingActivity>>(Pending);
            Pending.Clear();
            try
            {
                // Wire layout: a leading int, the entry count, then one key, damage and kills
                // group per entry. Whatever reads this RPC must read the fields in this exact
                // order.
                var pkg = new ZPackage();
                pkg.Write(3);
                pkg.Write(batch.Count);
                foreach (var entry in batch)
                {
                    pkg.Write(entry.Key);
                    pkg.Write(entry.Value.Damage);
                    pkg.Write(entry.Value.Kills);
                }
                // Activity uses its own RPC name, while the single events below all share
                // ValheimDiscordRelay.ReportEvent.v1.
                SendToServer("ValheimDiscordRelay.ReportActivity.v1", pkg);
            }
            catch (Exception e)
            {
                RuleLog.Verbose("ReportTracker.Flush.41: caught " + e.GetType().FullName
                    + ": " + e.Message);
                RelayDiagnostics.Error("[Report] Could not send the activity batch.", e);
            }
        }

        /// <summary>
        /// Sends each player's pending best hit separately. The pending dictionary is copied and
        /// cleared up front, so an entry that fails to send is dropped rather than retried. There
        /// is no connection check here; without a server, SendToServer returns false for each
        /// entry.
        /// </summary>
        private static void FlushHighestHits()
        {
            if (PendingHits.Count == 0)
            {
                RuleLog.Trace("ReportTracker.FlushHighestHits:55", "ReportTracker.FlushHighestHits: returns (line 55) - when PendingHits.Count == 0: PendingHits.Count={0}", PendingHits.Count);
                return;
            }

            var batch = new List<KeyValuePair<string, PendingHit>>(PendingHits);
            PendingHits.Clear();
            foreach (var hit in batch)
            {
                try
                {
                    if (!SendHighestHit(hit.Key, hit.Value.Damage, hit.Value.Weapon,
                        hit.Value.Enemy))
                        continue; // not sent - not remembered as sent

                    // Only what actually went is remembered: if the send had
                    // failed, the next hit might not beat a value that never
                    // arrived, and the record would be lost.
                    if (SentBestHit.Count >= MaxRememberedBestHits
                        && !SentBestHit.ContainsKey(hit.Key))
                        SentBestHit.Clear();
                    // For example, with 64 players already remembered, a 65th clears all of them
                    // before being stored. Every earlier player's next hit then queues again,
                    // because no sent value blocks it.
                    SentBestHit[hit.Key] = hit.Value.Damage;
                }
                catch (Exception e)
                {
                    RuleLog.Verbose("ReportTracker.Flush.72: caught " + e.GetType().FullName
                        + ": " + e.Message);
                    RelayDiagnostics.Error("[Report] Could not send a highest hit.", e);
                }
            }
        }

        /// <summary>
        /// Works like FlushHighestHits, but per boss instance, and uses SentBossBest. It is also
        /// called from ReportBossKill so that pending boss bests go out before the kill event.
        /// </summary>
        private static void FlushBossHits()
        {
            if (PendingBossHits.Count == 0)
            {
                RuleLog.Trace("ReportTracker.FlushBossHits:88", "ReportTracker.FlushBossHits: returns (line 88) - when PendingBossHits.Count == 0: PendingBossHits.Count={0}", PendingBossHits.Count);
                return;
            }

            var batch = new List<KeyValuePair<string, PendingBossHit>>(PendingBossHits);
            PendingBossHits.Clear();
            foreach (var hit in batch)
            {
                try
                {
                    if (!SendBossHit(hit.Key, hit.Value.Damage, hit.Value.Weapon, hit.Value.Player))
                        continue; // not sent - not remembered as sent
                    // Shares the limit of 64 with SentBestHit. When it is full and a new instance
                    // is stored, the whole dictionary is cleared.
                    if (SentBossBest.Count >= MaxRememberedBestHits
                        && !SentBossBest.ContainsKey(hit.Key))
                        SentBossBest.Clear();
                    SentBossBest[hit.Key] = hit.Value.Damage;
                }
                catch (Exception e)
                {
                    RuleLog.Verbose("ReportTracker.Flush.105: caught " + e.GetType().FullName
                        + ": " + e.Message);
                    RelayDiagnostics.Error("[Report] Could not send a boss's highest hit.", e);
                }
            }
        }

        /// <summary>
        /// Sends each pending player-and-creature best hit. On success it remembers the damage
        /// under the same MobHitKey, with a larger limit of 512 before a full clear.
        /// </summary>
        private static void FlushMobHits()
        {
            if (PendingMobHits.Count == 0)
            {
                RuleLog.Trace("ReportTracker.FlushMobHits:120", "ReportTracker.FlushMobHits: returns (line 120) - when PendingMobHits.Count == 0: PendingMobHits.Count={0}", PendingMobHits.Count);
                return;
            }

            var batch = new List<KeyValuePair<string, PendingMobHit>>(PendingMobHits);
            PendingMobHits.Clear();
            foreach (var item in batch)
            {
                try
                {
                    PendingMobHit hit = item.Value;
                    if (!SendMobHit(hit.Prefab, hit.Enemy, hit.Player, hit.Damage))
                        continue;
                    if (SentMobBest.Count >= MaxRememberedMobHits && !SentMobBest.ContainsKey(item.Key))
                        SentMobBest.Clear();
                    SentMobBest[item.Key] = hit.Damage;
                }
                catch (Exception e)
                {
                    RuleLog.Verbose("ReportTracker.Flush.138: caught " + e.GetType().FullName
                        + ": " + e.Message);
                    RelayDiagnostics.Error("[Report] Could not send a mob hit.", e);
                }
            }
        }

        /// <summary>
        /// Reports a boss death, unless the catalog marks the prefab as an intermediate phase. The
        /// name comes from the catalog, else from the resolved enemy name, else from
        /// EnglishNames.CreatureToEnglish, and is then capitalized. The server records the kill
        /// under state.Key, which may be null for an unverified boss.
        /// </summary>
        private static void ReportBossKill(HitState state)
        {
            RuleLog.Trace("ReportTracker.ReportBossKill(state={0})", state);

            // The death of an intermediate phase is not the boss's kill.
            if (BossCatalog.IsIntermediatePhase(state.Prefab))
            {
                RuleLog.Trace("ReportTracker.ReportBossKill:17", "ReportTracker.ReportBossKill: returns (line 17) - inputs (state={0})", state);
                return;
            }

            string bossName;
            BossInfo info;
            if (BossCatalog.TryGet(state.Prefab, out info))
            {
                bossName = info.DisplayName;
            }
            else
            {
                bossName = state.Enemy;
                if (string.IsNullOrWhiteSpace(bossName))
                    bossName = EnglishNames.CreatureToEnglish(state.Prefab, null);
                bossName = BossCatalog.CapitalizeFirst(bossName);
            }

            if (IsServerProcess())
            {
                ReportStats.RecordBossKill(state.Key, bossName, state.Attacker);
                RuleLog.Trace("ReportTracker.ReportBossKill:37", "ReportTracker.ReportBossKill: returns (line 37) - inputs (state={0})", state);
                return;
            }

            // Send the pending boss best hits before the kill event.
            FlushBossHits();
            // When the identity was not verified, state.Key is null and an empty key is sent.
            SendEvent(2, state.Key ?? string.Empty, bossName,
                state.Attacker);
        }

        /// <summary>
        /// Tracks the best hit per verified boss instance. It skips a hit with no InstanceKey or
        /// with non-finite damage. The server records every hit. A client keeps only hits that beat
        /// both the sent and the pending value: for example, with 120 sent, a 100 hit is dropped,
        /// 150 becomes pending, and a later 140 is dropped because it does not beat 150.
        /// </summary>
        private static void ReportBossHit(HitState state, float damage)
        {
            RuleLog.Trace("ReportTracker.ReportBossHit(state={0}, damage={1})", state, damage);

            if (string.IsNullOrEmpty(state.InstanceKey)
                || float.IsNaN(damage) || float.IsInfinity(damage))
            {
                RuleLog.Trace("ReportTracker.ReportBossHit:54", "ReportTracker.ReportBossHit: returns (line 54) - inputs (state={0}, damage={1})", state, damage);
                return;
            }
            try
            {
                if (IsServerProcess())
                {
                    ReportStats.RecordBossHit(state.InstanceKey, state.Attacker,
                        damage, state.Weapon);
                    RuleLog.Trace("ReportTracker.ReportBossHit:61", "ReportTracker.ReportBossHit: returns (line 61) - inputs (state={0}, damage={1})", state, damage);
                    return;
                }
                float sent;
                if (SentBossBest.TryGetValue(state.InstanceKey, out sent) && damage <= sent)
                {
                    RuleLog.Trace("ReportTracker.ReportBossHit:66", "ReportTracker.ReportBossHit: returns (line 66) - inputs (state={0}, damage={1})", state, damage);
                    return;
                }
                PendingBossHit pending;
                if (!PendingBossHits.TryGetValue(state.InstanceKey, out pending))
                {
                    // This per-instance dictionary is capped by MaxPendingPlayers, so once 32 boss
                    // instances are pending, hits on a new instance are dropped until the next
                    // flush.
                    if (PendingBossHits.Count >= MaxPendingPlayers)
                    {
                        RuleLog.Trace("ReportTracker.ReportBossHit:72", "ReportTracker.ReportBossHit: returns (line 72) - inputs (state={0}, damage={1})", state, damage);
                        return;
                    }
                    pending = new PendingBossHit();
                    PendingBossHits[state.InstanceKey] = pending;
                }
                if (damage <= pending.Damage)
                {
                    RuleLog.Trace("ReportTracker.ReportBossHit:79", "ReportTracker.ReportBossHit: returns (line 79) - inputs (state={0}, damage={1})", state, damage);
                    return;
                }
                // The attacker and weapon are replaced together with the damage, so the pending
                // record always names who dealt the stored hit.
                pending.Damage = damage;
                pending.Player = state.Attacker;
                pending.Weapon = state.Weapon;
            }
            catch (Exception e)
            {
                RuleLog.Verbose("ReportTracker.Hits.85: caught " + e.GetType().FullName
                    + ": " + e.Message);
                RelayDiagnostics.Error("[Report] Could not record a boss hit.", e);
            }
        }

        /// <summary>
        /// Tracks the best hit per player and creature type for non-boss targets. It needs an
        /// attacker and finite damage. The server records each hit directly, while a client keeps
        /// the highest unsent hit per MobHitKey, dropping hits that do not beat the sent value or
        /// the pending value.
        /// </summary>
        private static void ReportMobHit(HitState state, float damage)
        {
            RuleLog.Trace("ReportTracker.ReportMobHit(state={0}, damage={1})", state, damage);

            if (string.IsNullOrEmpty(state.Attacker)
                || float.IsNaN(damage) || float.IsInfinity(damage))
            {
                RuleLog.Trace("ReportTracker.ReportMobHit:99", "ReportTracker.ReportMobHit: returns (line 99) - inputs (state={0}, damage={1})", state, damage);
                return;
            }
            try
            {
                if (IsServerProcess())
                {
                    ReportStats.RecordMobHit(state.Attacker, state.Prefab, state.Enemy, damage);
                    RuleLog.Trace("ReportTracker.ReportMobHit:106", "ReportTracker.ReportMobHit: returns (line 106) - inputs (state={0}, damage={1})", state, damage);
                    return;
                }
                string key = MobHitKey(state.Attacker, state.Prefab);
                float sent;
                if (SentMobBest.TryGetValue(key, out sent) && damage <= sent)
                {
                    RuleLog.Trace("ReportTracker.ReportMobHit:113", "ReportTracker.ReportMobHit: returns (line 113) - inputs (state={0}, damage={1})", state, damage);
                    return;
                }
                PendingMobHit pending;
                if (!PendingMobHits.TryGetValue(key, out pending))
                {
                    if (PendingMobHits.Count >= MaxPendingMobHits)
                    {
                        RuleLog.Trace("ReportTracker.ReportMobHit:119", "ReportTracker.ReportMobHit: returns (line 119) - inputs (state={0}, damage={1})", state, damage);
                        return;
                    }
                    // A null prefab is stored as an empty string. Enemy is left unset here and
                    // filled by the damage update below, which always runs for a new entry because
                    // its Damage starts at zero.
                    pending = new PendingMobHit { Player = state.Attacker, Prefab = state.Prefab ?? string.Empty };
                    PendingMobHits[key] = pending;
                }
                if (damage <= pending.Damage)
                {
                    RuleLog.Trace("ReportTracker.ReportMobHit:126", "ReportTracker.ReportMobHit: returns (line 126) - inputs (state={0}, damage={1})", state, damage);
                    return;
                }
                pending.Damage = damage;
                pending.Enemy = state.Enemy;
            }
            catch (Exception e)
            {
                RuleLog.Verbose("ReportTracker.Hits.132: caught " + e.GetType().FullName
                    + ": " + e.Message);
                RelayDiagnostics.Error("[Report] Could not record a mob hit.", e);
            }
        }

        /// <summary>
        /// Joins player and prefab with the unit-separator control character U+001F, so ("playerA",
        /// "Boar") gives "playerA", then U+001F, then "Boar". Nulls become empty strings. The
        /// dictionaries that use these keys compare them case-insensitively.
        /// </summary>
        private static string MobHitKey(string player, string prefab)
        {
            RuleLog.Trace("ReportTracker.MobHitKey(player=" + player + ", prefab=" + prefab + ")");

            string r8 = (player ?? string.Empty) + "\u001F" + (prefab ?? string.Empty);
            RuleLog.Trace("ReportTracker.MobHitKey:141", "ReportTracker.MobHitKey: returns " + r8 + " (line 141)");
            return r8;
        }

        /// <summary>
        /// Counts one non-boss kill. The server records it directly, while a client sends it at
        /// once as its own event rather than batching it, with nulls sent as empty strings.
        /// Failures are logged and swallowed.
        /// </summary>
        private static void ReportMobKill(string player, string mobPrefab, string mobName)
        {
            RuleLog.Trace("ReportTracker.ReportMobKill(player=" + player + ", mobPrefab=" + mobPrefab + ", mobName=" + mobName + ")");

            try
            {
                if (IsServerProcess())
                {
                    ReportStats.RecordMobKill(player, mobPrefab, mobName);
                    RuleLog.Trace("ReportTracker.ReportMobKill:152", "ReportTracker.ReportMobKill: returns (line 152) - inputs (player=" + player + ", mobPrefab=" + mobPrefab + ", mobName=" + mobName + ")");
                    return;
                }
                SendEvent(3, mobPrefab ?? string.Empty,
                    mobName ?? string.Empty, player ?? string.Empty);
            }
            catch (Exception e)
            {
                RuleLog.Verbose("ReportTracker.Hits.158: caught " + e.GetType().FullName
                    + ": " + e.Message);
                RelayDiagnostics.Error("[Report] Could not record mob type kill.", e);
            }
        }
        #endregion

        // How often accumulated activity is sent to the server. A flush only
        // happens when something was collected, so an empty batch is never sent.

        #region Flushing

        internal static void Tick()
        {
            // When nothing is pending it returns without touching _nextFlushTime, so after an idle
            // stretch the first new item is flushed on the next Tick, provided the interval has
            // already passed.
            if (Pending.Count == 0 && PendingHits.Count == 0
                && PendingBossHits.Count == 0 && PendingMobHits.Count == 0)
            {
                RuleLog.Trace("ReportTracker.Tick:21", "ReportTracker.Tick: returns (line 21) - when Pending.Count == 0 && PendingHits.Count == 0 && PendingBossHits.Count == 0 && Pe: Pending.Count={0}, PendingHits.Count={1}, PendingBossHits.Count={2}, PendingMobHits.Count={3}", Pending.Count, PendingHits.Count, PendingBossHits.Count, PendingMobHits.Count);
                return;
            }
            float now = UnityEngine.Time.unscaledTime;
            if (now < _nextFlushTime)
            {
                RuleLog.Trace("ReportTracker.Tick:25", "ReportTracker.Tick: returns (line 25) - when now < _nextFlushTime: now={0}, _nextFlushTime={1}", now, _nextFlushTime);
                return;
            }
            // The next time is set before flushing. For example, at now=12.3 the next flush can
            // happen no earlier than 17.3, even if this flush sends nothing.
            _nextFlushTime = now + FlushIntervalSeconds;
            FlushNow();
        }

        /// <summary>
        /// Flushes activity, then player highest hits, then boss hits, then mob hits, with no
        /// interval check. Only the activity flush first checks for a server connection; the others
        /// attempt each send and drop what fails.
        /// </summary>
        internal static void FlushNow()
        {
            RuleLog.Trace("ReportTracker.FlushNow", "ReportTracker.FlushNow: pending activity entries={0}", Pending.Count);

            FlushActivity();
            FlushHighestHits();
            FlushBossHits();
            FlushMobHits();
        }

        /// <summary>
        /// Starts a new statistics period by forgetting player highest hits and mob hits, both sent
        /// and pending. Boss bests and pending activity are kept, so they carry over into the new
        /// period.
        /// </summary>
        internal static void OnPeriodReset()
        {
            RuleLog.Verbose("ReportTracker.OnPeriodReset: forgetting " + SentBestHit.Count
                + " sent best hit(s), " + PendingHits.Count + " pending");
            SentBestHit.Clear();
            PendingHits.Clear();
            SentMobBest.Clear();
            PendingMobHits.Clear();
            RelayDiagnostics.Debug(
                "[Report] New statistics period: forgot the highest hits sent so far.");
        }

        // Forget the bests already sent and everything still pending.
        internal static void ResetBestHitMemory()
        {
            RuleLog.Trace("ReportTracker.ResetBestHitMemory", "ReportTracker.ResetBestHitMemory: " + SentBestHit.Count + " sent best hit(s), " + Pending.Count + " pending activity entries");

            // Unlike OnPeriodReset, this clears every dictionary, including boss bests and pending
            // activity, so nothing still queued is ever sent.
            SentBestHit.Clear();
            PendingHits.Clear();
            SentBossBest.Clear();
            PendingBossHits.Clear();
            SentMobBest.Clear();
            PendingMobHits.Clear();
            Pending.Clear();
        }
        #endregion

        private static bool Collecting()
        {
            RuleLog.Trace("ReportTracker.Collecting", "ReportTracker.Collecting: On=" + ReportConfig.On
                + ", ClientOn=" + ReportConfig.ClientOn);
            // Both switches must be on. Only BeginDamage and OnLocalPlayerDeath check this, so
            // anything already pending is still flushed after collection is turned off.
            return ReportConfig.On && ReportConfig.ClientOn;
        }

        private static bool IsServerProcess()
        {
            // False when ZNet.instance is null. Without a network instance, results take the
            // client path and then fail to send, because SendToServer also needs ZNet.instance.
            bool r10 = ZNet.instance != null && ZNet.instance.IsServer();
            RuleLog.Trace("ReportTracker.IsServerProcess:86", "ReportTracker.IsServerProcess: returns " + r10 + " (line 86)");
            return r10;
        }

        /// <summary>
        /// Turns a finalized snapshot into statistics. The damage is the health before minus the
        /// health after, with the health after floored at zero and the result never negative. For
        /// example, 80 before and −15 after gives 80 and a kill. If the hit's total is 95,
        /// creditedDamage becomes 95 for the boss or mob hit and the highest hit, while activity
        /// still receives 80. If the character was healed, so the health after is above the health
        /// before, the damage is 0.
        /// </summary>
        private static void Process(HitState state, bool dying)
        {
            RuleLog.Trace("ReportTracker.Process(state={0}, dying={1})", state, dying);

            try
            {
                float healthAfter = 0f;
                // If reading the health throws, it counts as zero. The hit is then treated as a
                // kill and credited with the whole pre-hit health.
                try { healthAfter = state.Target.GetHealth(); }
                catch (Exception e)
                {
                    RuleLog.Verbose("ReportTracker.Part2.99: caught " + e.GetType().FullName
                        + ": " + e.Message);
                    healthAfter = 0f; // the character no longer exists
                }

                float damage = UnityEngine.Mathf.Max(0f, state.HealthBefore
                    - UnityEngine.Mathf.Max(0f, healthAfter));
                bool killed = dying || healthAfter <= 0f;

                // If overkill or a numeric edge case makes the health delta small,
                // still use the real BEGIN->END hit total for an actual kill.
                float creditedDamage = damage;
                if (killed)
                    creditedDamage = UnityEngine.Mathf.Max(creditedDamage, FullHitDamage(state));

                // Only a positive credited damage is reported, either to the boss track or to the
                // mob track depending on IsBoss.
                if (state.IsBoss && creditedDamage > 0f)
                    ReportBossHit(state, creditedDamage);
                else if (!state.IsBoss && creditedDamage > 0f)
                    ReportMobHit(state, creditedDamage);

                // Only non-boss kills add to the activity kill count. Boss kills go through
                // ReportBossKill alone.
                int mobKills = 0;
                if (killed)
                {
                    if (state.IsBoss)
                        ReportBossKill(state);
                    else
                    {
                        mobKills = 1;
                        ReportMobKill(state.Attacker, state.Prefab, state.Enemy);
                    }
                }

                // Highest hit: claims every damaging hit, except a hit that did
                // not land on a living target (damage 0) is skipped - it must not
                // take the display over with a 0-damage hit.
                if (creditedDamage > 0f)
                {
                    // The server records the highest hit directly, while a client queues it. Both
                    // receive the credited damage, not the raw health delta.
                    if (IsServerProcess())
                        ReportStats.RecordHighestHit(state.Attacker, creditedDamage,
                            state.Weapon, state.Enemy);
                    else
                        QueueHighestHit(state.Attacker, creditedDamage,
                            state.Weapon, state.Enemy);
                }
                // Activity receives the raw health delta, not creditedDamage. A kill with zero
                // delta still counts through mobKills.
                AddActivity(state.Attacker, damage, mobKills);
            }
            catch (Exception e)
            {
                RuleLog.Verbose("ReportTracker.Part2.140: caught " + e.GetType().FullName
                    + ": " + e.Message);
                RelayDiagnostics.Error("[Report] Could not track damage.", e);
            }
        }

        // The hit's total damage (HitData.GetTotalDamage); 0 when it cannot be
        // read or is not a valid number.
        private static float FullHitDamage(HitState state)
        {
            RuleLog.Trace("ReportTracker.FullHitDamage(state={0})", state);

            try
            {
                // A missing hit yields 0, so the credited damage falls back to the health delta.
                if (state.Hit == null)
                {
                    RuleLog.Trace("ReportTracker.FullHitDamage:158", "ReportTracker.FullHitDamage: returns 0f (line 158) - inputs (state={0})", state);
                    return 0f;
                }
                float total = state.Hit.GetTotalDamage();
                // NaN, infinite or negative totals count as 0 and can never raise the credited
                // damage.
                float r11 = float.IsNaN(total) || float.IsInfinity(total) || total < 0f
                    ? 0f : total;
                RuleLog.Trace("ReportTracker.FullHitDamage:161", "ReportTracker.FullHitDamage: returns " + r11 + " (line 161)");
                return r11;
            }
            catch (Exception e)
            {
                RuleLog.Verbose("ReportTracker.Part2.162: caught " + e.GetType().FullName
                    + ": " + e.Message);
                RuleLog.Trace("ReportTracker.FullHitDamage:165", "ReportTracker.FullHitDamage: returns 0f (line 165) - inputs (state={0})", state);
                return 0f; // a hit not worth reporting
            }
        }

        /// <summary>
        /// Adds damage and kills to a player's activity total. A call with no damage and no kill is
        /// ignored. For example, hits of 30 and 45 plus one mob kill leave Damage 75 and Kills 1
        /// pending on a client until the next flush, while the server records each call directly.
        /// </summary>
        private static void AddActivity(string player, float damage, int mobKills)
        {
            RuleLog.Trace("ReportTracker.AddActivity(player={0}, damage={1}, mobKills={2})", player, damage, mobKills);

            // A killing blow that shows zero health delta still passes, because mobKills is 1.
            if (damage <= 0f && mobKills == 0)
            {
                RuleLog.Trace("ReportTracker.AddActivity:173", "ReportTracker.AddActivity: returns (line 173) - inputs (player={0}, damage={1}, mobKills={2})", player, damage, mobKills);
                return;
            }

            if (IsServerProcess())
            {
                ReportStats.RecordActivity(player, damage, mobKills);
                RuleLog.Trace("ReportTracker.AddActivity:178", "ReportTracker.AddActivity: returns (line 178) - inputs (player={0}, damage={1}, mobKills={2})", player, damage, mobKills);
                return;
            }

            PendingActivity pending;
            // Once 32 players are pending, activity for a 33rd is dropped. Players already present
            // keep accumulating.
            if (!Pending.TryGetValue(player, out pending))
            {
                if (Pending.Count >= MaxPendingPlayers)
                {
                    RuleLog.Trace("ReportTracker.AddActivity:185", "ReportTracker.AddActivity: returns (line 185) - inputs (player={0}, damage={1}, mobKills={2})", player, damage, mobKills);
                    return;
                }
                pending = new PendingActivity();
                Pending[player] = pending;
            }
            pending.Damage += damage;
            pending.Kills += mobKills;
        }

        /// <summary>
        /// Client side of the highest hit. It needs a named player and positive, finite damage. It
        /// is dropped if it does not beat the best already sent; otherwise it replaces the pending
        /// hit only when strictly higher, with weapon and enemy replaced alongside.
        /// </summary>
        private static void QueueHighestHit(string player, float damage, string weapon,
            string enemy)
        {
            RuleLog.Trace("ReportTracker.QueueHighestHit(player={0}, damage={1}, weapon={2}, enemy={3})", player, damage, weapon, enemy);

            if (string.IsNullOrEmpty(player) || damage <= 0f
                || float.IsNaN(damage) || float.IsInfinity(damage))
            {
                RuleLog.Trace("ReportTracker.QueueHighestHit:205", "ReportTracker.QueueHighestHit: returns (line 205) - inputs (player={0}, damage={1}, weapon={2}, enemy={3})", player, damage, weapon, enemy);
                return;
            }

            // Does not beat the best already sent: nothing to send.
            float sent;
            if (SentBestHit.TryGetValue(player, out sent) && damage <= sent)
            {
                RuleLog.Trace("ReportTracker.QueueHighestHit:209", "ReportTracker.QueueHighestHit: returns (line 209) - inputs (player={0}, damage={1}, weapon={2}, enemy={3})", player, damage, weapon, enemy);
                return;
            }

            PendingHit pending;
            if (!PendingHits.TryGetValue(player, out pending))
            {
                // Once 32 players have pending hits, a new player's hit is dropped until the next
                // flush clears the dictionary.
                if (PendingHits.Count >= MaxPendingPlayers)
                {
                    RuleLog.Trace("ReportTracker.QueueHighestHit:215", "ReportTracker.QueueHighestHit: returns (line 215) - inputs (player={0}, damage={1}, weapon={2}, enemy={3})", player, damage, weapon, enemy);
                    return;
                }
                pending = new PendingHit();
                PendingHits[player] = pending;
            }
            if (damage <= pending.Damage)
            {
                RuleLog.Trace("ReportTracker.QueueHighestHit:222", "ReportTracker.QueueHighestHit: returns (line 222) - inputs (player={0}, damage={1}, weapon={2}, enemy={3})", player, damage, weapon, enemy);
                return;
            }

            pending.Damage = damage;
            pending.Weapon = weapon;
            pending.Enemy = enemy;
        }

        private static bool SendHighestHit(string player, float damage, string weapon,
            string enemy)
        {
            RuleLog.Trace("ReportTracker.SendHighestHit(player={0}, damage={1}, weapon={2}, enemy={3})", player, damage, weapon, enemy);

            // Wire layout: a leading int, a kind int, then weapon, enemy, player and damage, with
            // nulls sent as empty strings. The reader must read them in this order.
            var pkg = new ZPackage();
            pkg.Write(3);
            pkg.Write(4);
            pkg.Write(weapon ?? string.Empty);
            pkg.Write(enemy ?? string.Empty);
            pkg.Write(player ?? string.Empty);
            pkg.Write(damage);
            // The result only says whether the RPC was handed to ZRoutedRpc. FlushHighestHits uses
            // it to decide whether to remember the damage as sent.
            bool r12 = SendToServer("ValheimDiscordRelay.ReportEvent.v1", pkg);
            RuleLog.Trace("ReportTracker.SendHighestHit:23", "ReportTracker.SendHighestHit: returns " + r12 + " (line 23)");
            return r12;
        }

        private static bool SendMobHit(string prefab, string enemy, string player, float damage)
        {
            RuleLog.Trace("ReportTracker.SendMobHit(prefab={0}, enemy={1}, player={2}, damage={3})", prefab, enemy, player, damage);

            // Same leading ints as the other events with its own kind, then prefab, enemy, player
            // and damage. The order differs from SendHighestHit, so each kind is read field by
            // field on its own.
            var pkg = new ZPackage();
            pkg.Write(3);
            pkg.Write(6);
            pkg.Write(prefab ?? string.Empty);
            pkg.Write(enemy ?? string.Empty);
            pkg.Write(player ?? string.Empty);
            pkg.Write(damage);
            bool r13 = SendToServer("ValheimDiscordRelay.ReportEvent.v1", pkg);
            RuleLog.Trace("ReportTracker.SendMobHit:37", "ReportTracker.SendMobHit: returns " + r13 + " (line 37)");
            return r13;
        }

        private static bool SendBossHit(string instanceKey, float damage, string weapon,
            string player)
        {
            RuleLog.Trace("ReportTracker.SendBossHit(instanceKey={0}, damage={1}, weapon={2}, player={3})", instanceKey, damage, weapon, player);

            // After the two leading ints come the instance key, weapon, player and damage. The
            // instance key takes the place of a prefab, so the reader can tell boss instances
            // apart.
            var pkg = new ZPackage();
            pkg.Write(3);
            pkg.Write(5);
            pkg.Write(instanceKey ?? string.Empty);
            pkg.Write(weapon ?? string.Empty);
            pkg.Write(player ?? string.Empty);
            pkg.Write(damage);
            bool r14 = SendToServer("ValheimDiscordRelay.ReportEvent.v1", pkg);
            RuleLog.Trace("ReportTracker.SendBossHit:51", "ReportTracker.SendBossHit: returns " + r14 + " (line 51)");
            return r14;
        }

        private static void SendDeathHit(string cause, string damageType, float damage,
            string killerPrefab)
        {
            RuleLog.Trace("ReportTracker.SendDeathHit(cause={0}, damageType={1}, damage={2}, killerPrefab={3})", cause, damageType, damage, killerPrefab);

            // Fields after the two ints are damage type, cause, killer prefab and damage. The send
            // result is ignored, so a failed send is only logged inside SendToServer.
            var pkg = new ZPackage();
            pkg.Write(3);
            pkg.Write(7);
            pkg.Write(damageType ?? string.Empty);
            pkg.Write(cause ?? string.Empty);
            pkg.Write(killerPrefab ?? string.Empty);
            pkg.Write(damage);
            SendToServer("ValheimDiscordRelay.ReportEvent.v1", pkg);
        }

        /// <summary>
        /// A generic three-string event whose parameter names fit only boss kills. For a death, the
        /// callers pass the killer prefab, the cause and the killer key. For a mob kill they pass
        /// the prefab, the mob name and the player.
        /// </summary>
        private static void SendEvent(int kind, string key, string bossName, string killer)
        {
            RuleLog.Trace("ReportTracker.SendEvent(kind={0}, key={1}, bossName={2}, killer={3})", kind, key, bossName, killer);

            var pkg = new ZPackage();
            pkg.Write(3);
            pkg.Write(kind);
            pkg.Write(key ?? string.Empty);
            pkg.Write(bossName ?? string.Empty);
            pkg.Write(killer ?? string.Empty);
            SendToServer("ValheimDiscordRelay.ReportEvent.v1", pkg);
        }

        private static bool HasServerConnection()
        {
            try
            {
                // Used only by FlushActivity. It checks the same three things SendToServer needs,
                // so pending activity is kept rather than cleared when a send could not happen
                // anyway.
                bool r15 = ZNet.instance != null && ZRoutedRpc.instance != null
                    && ZNet.instance.GetServerPeer() != null;
                RuleLog.Trace("ReportTracker.HasServerConnection:90", "ReportTracker.HasServerConnection: returns " + r15 + " (line 90)");
                return r15;
            }
            catch (Exception e)
            {
                RuleLog.Verbose("ReportTracker.Send.91: caught " + e.GetType().FullName
                    + ": " + e.Message);
                RuleLog.Trace("ReportTracker.HasServerConnection:94", "ReportTracker.HasServerConnection: returns false (line 94) - returns {0}", false);
                return false;
            }
        }

        /// <summary>
        /// Routes the package to the server peer's uid. It returns true once
        /// ZRoutedRpc.InvokeRoutedRPC returns, which does not confirm that the server handled it. A
        /// missing network instance, RPC instance or server peer gives false, and so does an
        /// exception, which is also logged.
        /// </summary>
        private static bool SendToServer(string rpcName, ZPackage package)
        {
            RuleLog.Trace("ReportTracker.SendToServer(rpcName={0}, package={1})", rpcName, package);

            try
            {
                if (ZNet.instance == null || ZRoutedRpc.instance == null)
                {
                    RuleLog.Trace("ReportTracker.SendToServer:105", "ReportTracker.SendToServer: returns false (line 105) - inputs (rpcName={0}, package={1})", rpcName, package);
                    return false;
                }
                ZNetPeer server = ZNet.instance.GetServerPeer();
                if (server == null)
                {
                    RuleLog.Trace("ReportTracker.SendToServer:109", "ReportTracker.SendToServer: returns false (line 109) - inputs (rpcName={0}, package={1})", rpcName, package);
                    return false;
                }
                ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, rpcName, package);
                RuleLog.Trace("ReportTracker.SendToServer:115", "ReportTracker.SendToServer: returns true (line 115) - inputs (rpcName={0}, package={1})", rpcName, package);
                return true;
            }
            catch (Exception e)
            {
                RuleLog.Verbose("ReportTracker.Send.117: caught " + e.GetType().FullName
                    + ": " + e.Message);
                RelayDiagnostics.Error(
                    "[Report] Could not send a report to the server.", e);
                RuleLog.Trace("ReportTracker.SendToServer:120", "ReportTracker.SendToServer: returns false (line 120) - inputs (rpcName={0}, package={1})", rpcName, package);
                return false;
            }
        }

        // The weapon for this one hit: the local player's own current weapon,
        // any other attacker's weapon from its ZDO.
        private static string ResolveHitWeapon(HitData hit)
        {
            RuleLog.Trace("ReportTracker.ResolveHitWeapon(hit={0})", hit);

            try
            {
                // With no hit or no attacker, the weapon is "Unknown weapon". The same string is
                // the fallback at the end for every other failure.
                if (hit == null || !hit.HaveAttacker())
                {
                    RuleLog.Trace("ReportTracker.ResolveHitWeapon:27", "ReportTracker.ResolveHitWeapon: returns \"Unknown weapon\" (line 27) - inputs (hit={0})", hit);
                    return "Unknown weapon";
                }

                // Only the local player's own hit reads the equipped item directly. A remote
                // player, or any attacker that is not a Player, goes to the ZDO branch.
                Player player = hit.GetAttacker() as Player;
                if (player != null && player == Player.m_localPlayer)
                {
                    // The local player's own attack still holds the weapon that
                    // was used, so the item itself is asked.
                    ItemDrop.ItemData weapon = player.GetCurrentWeapon();
                    if (weapon != null && weapon.m_shared != null)
                    {
                        string prefabName = null;
                        try
                        {
                            // Reading the drop prefab is guarded separately. If it throws, the
                            // name is resolved from the shared item name alone.
                            prefabName = weapon.m_dropPrefab != null
                                ? weapon.m_dropPrefab.name : null;
                        }
                        catch (Exception e)
                        {
                            RuleLog.Verbose("ReportTracker.Weapons.39: caught "
                                + e.GetType().FullName + ": " + e.Message);
                        }
                        var itemName = EnglishNames.FromGame(weapon.m_shared.m_name,
                            prefabName);
                        // If the local player's item resolves to an empty name, the ZDO is not
                        // tried, and the method ends with "Unknown weapon".
                        if (!string.IsNullOrWhiteSpace(itemName))
                        {
                            string r16 = itemName;
                            RuleLog.Trace("ReportTracker.ResolveHitWeapon:43", "ReportTracker.ResolveHitWeapon: returns " + r16 + " (line 43)");
                            return r16;
                        }
                    }
                }
                else
                {
                    // The attacker's own ZDO, readable from any machine: what it
                    // holds is what the hit is credited to.
                    string fromZdo = ResolveWeaponFromZdo(hit.m_attacker);
                    if (!string.IsNullOrWhiteSpace(fromZdo))
                    {
                        string r17 = fromZdo;
                        RuleLog.Trace("ReportTracker.ResolveHitWeapon:50", "ReportTracker.ResolveHitWeapon: returns " + r17 + " (line 50)");
                        return r17;
                    }
                }
            }
            catch (Exception e)
            {
                RuleLog.Verbose("ReportTracker.Weapons.53: caught " + e.GetType().FullName
                    + ": " + e.Message);
            }
            RuleLog.Trace("ReportTracker.ResolveHitWeapon:54", "ReportTracker.ResolveHitWeapon: returns \"Unknown weapon\" (line 54) - inputs (hit={0})", hit);
            return "Unknown weapon";
        }

        // The weapon a character's right, or, failing that, left hand holds, read
        // from its ZDO item hashes.
        private static string ResolveWeaponFromZdo(ZDOID attackerId)
        {
            RuleLog.Trace("ReportTracker.ResolveWeaponFromZdo(attackerId={0})", attackerId);

            // Returns null when there is no ZDO manager or no ZDO for the attacker. The caller
            // then reports "Unknown weapon".
            ZDOMan man = ZDOMan.instance;
            if (man == null)
            {
                RuleLog.Trace("ReportTracker.ResolveWeaponFromZdo:68", "ReportTracker.ResolveWeaponFromZdo: returns null (line 68) - inputs (attackerId={0})", attackerId);
                return null;
            }
            ZDO attackerZdo = man.GetZDO(attackerId);
            if (attackerZdo == null)
            {
                RuleLog.Trace("ReportTracker.ResolveWeaponFromZdo:72", "ReportTracker.ResolveWeaponFromZdo: returns null (line 72) - inputs (attackerId={0})", attackerId);
                return null;
            }

            int right = attackerZdo.GetInt(ZDOVars.s_rightItem, 0);
            int left = attackerZdo.GetInt(ZDOVars.s_leftItem, 0);
            // The right hand is tried first; the left hand is used only when the right-hand hash
            // is 0 or does not resolve to a named weapon.
            string weaponName = WeaponNameFromHash(right) ?? WeaponNameFromHash(left);
            if (weaponName != null)
            {
                string r18 = weaponName;
                RuleLog.Trace("ReportTracker.ResolveWeaponFromZdo:82", "ReportTracker.ResolveWeaponFromZdo: returns " + r18 + " (line 82)");
                return r18;
            }

            // Something is held, but it is not a known weapon.
            if (right != 0 || left != 0)
            {
                RuleLog.Trace("ReportTracker.ResolveWeaponFromZdo:87", "ReportTracker.ResolveWeaponFromZdo: returns null (line 87) - inputs (attackerId={0})", attackerId);
                return null;
            }
            // Reached only when both hashes are 0, meaning the ZDO shows nothing held, so the hit
            // is credited to the bare hand.
            string r19 = EnglishNames.FromGame(UnarmedKey, null);
            RuleLog.Trace("ReportTracker.ResolveWeaponFromZdo:89", "ReportTracker.ResolveWeaponFromZdo: returns " + r19 + " (line 89)");
            return r19; // nothing held: the bare hand
        }

        // The display name of an item, as ObjectDB resolves it: the real gear's
        // own name, nothing for a thing that is not a weapon.
        private static string WeaponNameFromHash(int hash)
        {
            RuleLog.Trace("ReportTracker.WeaponNameFromHash(hash={0})", hash);

            // A hash of 0 is the ZDO default used above for an empty hand, so no lookup is made.
            if (hash == 0)
            {
                RuleLog.Trace("ReportTracker.WeaponNameFromHash:100", "ReportTracker.WeaponNameFromHash: returns null (line 100) - inputs (hash={0})", hash);
                return null;
            }

            ObjectDB db = ObjectDB.instance;
            if (db == null)
            {
                RuleLog.Trace("ReportTracker.WeaponNameFromHash:104", "ReportTracker.WeaponNameFromHash: returns null (line 104) - inputs (hash={0})", hash);
                return null;
            }

            UnityEngine.GameObject prefab = db.GetItemPrefab(hash);
            if (prefab == null)
            {
                RuleLog.Trace("ReportTracker.WeaponNameFromHash:108", "ReportTracker.WeaponNameFromHash: returns null (line 108) - inputs (hash={0})", hash);
                return null;
            }

            ItemDrop drop = prefab.GetComponent<ItemDrop>();
            // The prefab must carry an ItemDrop whose item data and shared data exist and which
            // reports IsWeapon(). Any other item yields null, so the caller can move on to the
            // left hand.
            if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null
                || !drop.m_itemData.IsWeapon())
            {
                RuleLog.Trace("ReportTracker.WeaponNameFromHash:112", "ReportTracker.WeaponNameFromHash: returns null (line 112) - inputs (hash={0})", hash);
                return null;
            }
            string resolved = EnglishNames.FromGame(drop.m_itemData.m_shared.m_name,
                prefab.name);
            // An empty or whitespace name becomes null, so the ?? in ResolveWeaponFromZdo falls
            // through to the other hand instead of returning a blank weapon.
            string r20 = string.IsNullOrWhiteSpace(resolved) ? null : resolved;
            RuleLog.Trace("ReportTracker.WeaponNameFromHash:115", "ReportTracker.WeaponNameFromHash: returns " + r20 + " (line 115)");
            return r20;
        }
    }
}
