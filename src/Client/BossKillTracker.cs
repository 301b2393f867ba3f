using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading;
using UnityEngine;
using ValheimDiscordRelay.Server;

namespace ValheimDiscordRelay.Client
{
    /// <summary>
    /// Boss fights in the game that owns the boss: each player's damage, the last attacker, and on
    /// the death the chat line, the video (here, or in the last attacker's game) and the
    /// announcement, which waits for the video's upload to start. The capture service calls in
    /// from worker threads, so the shared state sits behind one lock; the network is only used
    /// on the main thread (Tick).
    /// </summary>
    internal static class BossKillTracker
    {
        private const string LastAttackerSource = "Last Attacker";
        private const float ReplySeconds = 10f;   // no answer by then: the last attacker's game cannot record
        private const float HoldSeconds = 120f;   // an announcement never waits longer for its video
        private const float ForgetSeconds = 600f;
        private const int PostWaitMilliseconds = 5000;

        private sealed class Fight
        {
            public readonly Dictionary<string, float> Damage = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
            public string LastAttacker;
            public float LastHit;
        }

        private sealed class Hit { public Character Target; public string Key; public string Attacker; public float HealthBefore; public bool Done; }

        private sealed class Death
        {
            public string Key, Boss, Killer;
            public List<KeyValuePair<string, float>> Damage;
            public float Time;
            public bool Announced, ReleaseQueued, LocalVideo, ReplyPending, TakenOver, LocalCommitted;
        }

        private static readonly object Sync = new object();
        private static readonly Dictionary<string, Fight> Fights = new Dictionary<string, Fight>(StringComparer.Ordinal);
        private static readonly Dictionary<string, Death> Deaths = new Dictionary<string, Death>(StringComparer.Ordinal);
        // Attacker side: videos the boss owner cancelled, and releases already sent.
        private static readonly HashSet<string> Cancelled = new HashSet<string>(StringComparer.Ordinal);
        private static readonly HashSet<string> Released = new HashSet<string>(StringComparer.Ordinal);
        // Boss deaths whose embed the server has sent (BossAnnouncer's acknowledgement).
        private static readonly HashSet<string> Posted = new HashSet<string>(StringComparer.Ordinal);
        private static readonly Queue<KeyValuePair<string, long>> Releases = new Queue<KeyValuePair<string, long>>();
        private static Hit _current;
        private static float _nextSweep;
        private static int _mainThread;

        internal static void BeginDamage(Character character, HitData hit)
        {
            _current = null;
            if (!BossIdentity.IsTrackableBoss(character)) return;
            string attacker = BossIdentity.ResolvePlayerAttacker(hit);
            string key, prefab;
            long user, id;
            if (attacker == null || !BossIdentity.TryGetIdentity(character, out key, out user, out id, out prefab)) return;
            _current = new Hit { Target = character, Key = key, Attacker = attacker, HealthBefore = character.GetHealth() };
            ClientCaptureService capture = ValheimDiscordRelayPlugin.CaptureService;
            if (capture != null) capture.NoteBossEngaged();
        }

        internal static void EndDamage(Character character)
        {
            Hit hit = _current;
            _current = null;
            if (hit != null && hit.Target == character) Finish(hit);
        }

        /// <summary>Adds the health the hit took to its attacker's total (once per hit).</summary>
        private static void Finish(Hit hit)
        {
            if (hit.Done) return;
            hit.Done = true;
            float after = 0f;
            try { after = hit.Target.GetHealth(); }
            catch (Exception ex) { RelayDiagnostics.Debug("Could not read the boss's health: " + ex.Message); }
            float damage = Mathf.Max(0f, hit.HealthBefore - Mathf.Max(0f, after));
            if (!(damage > 0f) || float.IsInfinity(damage)) return;
            lock (Sync)
            {
                Fight fight;
                if (!Fights.TryGetValue(hit.Key, out fight)) Fights[hit.Key] = fight = new Fight();
                float total;
                fight.Damage.TryGetValue(hit.Attacker, out total);
                fight.Damage[hit.Attacker] = total + damage;
                fight.LastAttacker = hit.Attacker;
                fight.LastHit = Time.unscaledTime;
            }
        }

        internal static void OnNativeDeath(Character character)
        {
            if (character == null || character is Player || !BossConfig.On || !BossConfig.ClientOn) return;
            try { if (!character.IsBoss() || !character.IsOwner()) return; }
            catch (Exception) { return; }
            string key, prefab;
            long user, id;
            if (!BossIdentity.TryGetIdentity(character, out key, out user, out id, out prefab)) return;
            // OnDeath runs inside the killing hit's damage call: that hit is counted now.
            Hit hit = _current;
            if (hit != null && hit.Target == character) Finish(hit);
            Fight fight;
            lock (Sync)
            {
                Fights.TryGetValue(key, out fight);
                Fights.Remove(key);
                if (BossCatalog.IsIntermediatePhase(prefab) || Deaths.ContainsKey(key)) return;
            }
            BossInfo info;
            string boss = BossCatalog.TryGet(prefab, out info) ? info.DisplayName
                : BossCatalog.CapitalizeFirst(EnglishNames.CreatureFromGame(character.m_name, prefab));
            var damage = fight != null ? new List<KeyValuePair<string, float>>(fight.Damage) : new List<KeyValuePair<string, float>>();
            damage.Sort((a, b) => b.Value.CompareTo(a.Value));
            var death = new Death { Key = key, Boss = boss, Killer = fight != null ? fight.LastAttacker : null, Damage = damage, Time = Time.unscaledTime };
            RelayDiagnostics.Info("Boss damage report: " + boss + " died, killed by " + (death.Killer ?? "nobody known") + "; " + Describe(damage) + ".");
            if (BossConfig.GameChatEnabled.Value) ValheimDiscordRelayPlugin.SendDeathShout(BossShoutQuotes.Pick(boss));
            StartVideo(death);
        }

        /// <summary>
        /// "Boss Owner": this game's video. "Last Attacker": that player's game is asked, and this
        /// game records too, in case it cannot. The announcement waits while a video may come.
        /// </summary>
        private static void StartVideo(Death death)
        {
            bool dedicated = ZNet.instance != null && ZNet.instance.IsDedicated();
            bool remote = BossConfig.VideoSource.Value == LastAttackerSource && death.Killer != null && !IsLocalPlayer(death.Killer);
            lock (Sync)
            {
                death.ReplyPending = remote;
                Deaths[death.Key] = death;
            }
            ClientCaptureService capture = ValheimDiscordRelayPlugin.CaptureService;
            death.LocalVideo = !dedicated && capture != null && capture.BeginBossVideo(death.Boss, null, death.Key);
            if (remote) BossVideoRpc.Ask(death.Key, death.Boss, death.Killer);
            // A dedicated server has no Tick to release a held announcement, so it posts at once.
            if (dedicated || !(death.LocalVideo || remote)) Announce(death);
        }

        private static bool IsLocalPlayer(string name)
        {
            Player local = Player.m_localPlayer;
            return local != null && string.Equals(BossIdentity.CleanPlayerName(local.GetPlayerName()), name, StringComparison.OrdinalIgnoreCase);
        }

        private static void Announce(Death death)
        {
            lock (Sync)
            {
                if (death.Announced) return;
                death.Announced = true;
            }
            BossAnnouncer.Send(death.Key, death.Boss, death.Killer, death.Damage);
        }

        private static string Describe(List<KeyValuePair<string, float>> damage)
        {
            if (damage.Count == 0) return "no player damage";
            var sb = new StringBuilder();
            foreach (KeyValuePair<string, float> entry in damage)
                sb.Append(sb.Length > 0 ? ", " : string.Empty).Append(entry.Key).Append(' ').Append(Math.Round(entry.Value).ToString(CultureInfo.InvariantCulture));
            return sb.ToString();
        }

        // ---------------- the video hand-off (ClientCaptureService and BossVideoRpc) ----------------

        /// <summary>True while this game waits for the last attacker's game to answer.</summary>
        internal static bool IsRemoteReplyPending(string announceKey)
        {
            lock (Sync)
            {
                Death death;
                return announceKey != null && Deaths.TryGetValue(announceKey, out death) && death.ReplyPending;
            }
        }

        /// <summary>
        /// Asked once, when this game's recording ends: true when the last attacker's game records
        /// instead. Otherwise this game's video goes on, and a later yes is cancelled.
        /// </summary>
        internal static bool IsVideoTakenOver(string announceKey)
        {
            lock (Sync)
            {
                Death death;
                if (announceKey == null || !Deaths.TryGetValue(announceKey, out death)) return false;
                death.LocalCommitted = !death.TakenOver;
                return death.TakenOver;
            }
        }

        internal static void OnRemoteAnswer(string key, bool accepted)
        {
            Death death;
            bool cancel = false, announce = false;
            lock (Sync)
            {
                if (!Deaths.TryGetValue(key, out death) || !death.ReplyPending) return;
                death.ReplyPending = false;
                if (accepted && death.LocalCommitted) cancel = true;
                else if (accepted) death.TakenOver = true;
                else announce = !death.LocalVideo;
            }
            RelayDiagnostics.Debug("The last attacker's game " + (accepted ? "records" : "cannot record") + " the " + death.Boss + " video"
                + (cancel ? ", too late: this game's video is used." : "."));
            if (cancel) BossVideoRpc.Cancel(key);
            if (announce) Announce(death);
        }

        internal static bool IsRemoteCancelled(string announceKey)
        {
            lock (Sync) return announceKey != null && Cancelled.Contains(announceKey);
        }

        internal static void ClearRemoteCancelled(string announceKey)
        {
            lock (Sync) if (announceKey != null) Cancelled.Remove(announceKey);
        }

        internal static void MarkRemoteCancelled(string key)
        {
            lock (Sync)
            {
                if (Cancelled.Count > 64) Cancelled.Clear();
                Cancelled.Add(key);
            }
        }

        /// <summary>
        /// The video's upload starts, or it was given up: the announcement may go. remoteOwner 0
        /// means this game holds it; otherwise the boss owner's game does and is told through the
        /// server. Any thread, any number of times; the next Tick acts on it once. The first call
        /// from a worker thread waits (up to 5 s) until the server has sent the embed, so the
        /// upload that follows comes after the embed.
        /// </summary>
        internal static void ReleaseDeath(string key, long remoteOwner)
        {
            if (string.IsNullOrEmpty(key)) return;
            lock (Sync)
            {
                if (remoteOwner == 0L)
                {
                    Death death;
                    if (!Deaths.TryGetValue(key, out death) || death.Announced || death.ReleaseQueued) return;
                    death.ReleaseQueued = true;
                }
                else
                {
                    if (Released.Count > 64) Released.Clear();
                    if (!Released.Add(key)) return;
                }
                Releases.Enqueue(new KeyValuePair<string, long>(key, remoteOwner));
                if (Thread.CurrentThread.ManagedThreadId == _mainThread) return;
                DateTime end = DateTime.UtcNow.AddMilliseconds(PostWaitMilliseconds);
                while (!Posted.Contains(key))
                {
                    int left = (int)(end - DateTime.UtcNow).TotalMilliseconds;
                    if (left <= 0) break;
                    Monitor.Wait(Sync, left);
                }
            }
        }

        /// <summary>The server has sent (or dropped) the embed of this boss death.</summary>
        internal static void MarkPosted(string key)
        {
            lock (Sync)
            {
                if (Posted.Count > 64) Posted.Clear();
                Posted.Add(key);
                Monitor.PulseAll(Sync);
            }
        }

        /// <summary>At quit: every held announcement goes now.</summary>
        internal static void FlushDeferredDeaths()
        {
            ProcessReleases();
            var held = new List<Death>();
            lock (Sync)
                foreach (Death death in Deaths.Values)
                    if (!death.Announced) held.Add(death);
            foreach (Death death in held) Announce(death);
        }

        internal static void Tick()
        {
            _mainThread = Thread.CurrentThread.ManagedThreadId;
            ProcessReleases();
            float now = Time.unscaledTime;
            if (now < _nextSweep) return;
            _nextSweep = now + 1f;
            var due = new List<Death>();
            lock (Sync)
            {
                var forget = new List<string>();
                foreach (Death death in Deaths.Values)
                {
                    float age = now - death.Time;
                    // No answer in time and nothing recorded here: the video is given up.
                    if (death.ReplyPending && !death.LocalVideo && age > ReplySeconds) { death.ReplyPending = false; due.Add(death); }
                    else if (!death.Announced && age > HoldSeconds) due.Add(death);
                    if (death.Announced && age > ForgetSeconds) forget.Add(death.Key);
                }
                foreach (KeyValuePair<string, Fight> fight in Fights)
                    if (now - fight.Value.LastHit > 3f * ForgetSeconds) forget.Add(fight.Key);
                foreach (string key in forget) { Deaths.Remove(key); Fights.Remove(key); }
            }
            foreach (Death death in due) Announce(death);
        }

        private static void ProcessReleases()
        {
            while (true)
            {
                KeyValuePair<string, long> release;
                Death death = null;
                lock (Sync)
                {
                    if (Releases.Count == 0) return;
                    release = Releases.Dequeue();
                    if (release.Value == 0L) Deaths.TryGetValue(release.Key, out death);
                }
                try
                {
                    if (release.Value != 0L) BossVideoRpc.Release(release.Key);
                    else if (death != null) Announce(death);
                }
                catch (Exception ex) { RelayDiagnostics.Error("Could not release a boss announcement.", ex); }
            }
        }
    }
}
