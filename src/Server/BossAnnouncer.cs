/*
 * Gets a boss death to the server process, posts one Discord embed per boss there, then tells
 * every game the embed is out so a video waiting on it can follow. Send posts directly on the
 * server or without a network, and otherwise packs the death for OnDeathRpc on the server. Post
 * drops repeated keys through Posted and queues the embed on ServerRelay, whose callback runs on
 * the sender's thread and only pushes the key onto Sent. Tick drains Sent on the main thread, and
 * Acknowledge broadcasts PostedRpc, which OnPostedRpc turns into BossKillTracker.MarkPosted.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using ValheimDiscordRelay.Client;
using ValheimDiscordRelay.Core;
using ValheimDiscordRelay.Report;

namespace ValheimDiscordRelay.Server
{
    /// <summary>
    /// The boss death embed. The game that owns the boss sends the death here once the video's
    /// upload starts or is given up (BossKillTracker), and the server posts one embed per boss to
    /// [Boss Death] Server - Webhook URL, so the embed comes before the video.
    /// </summary>
    internal static class BossAnnouncer
    {
        /// <summary>
        /// Both RPC packages start with the format number 3; a reader drops any package whose first
        /// int differs, and reads the fields in the order Send writes them.
        /// </summary>
        internal const string DeathRpc = "ValheimDiscordRelay.BossDeath.v1";
        internal const string PostedRpc = "ValheimDiscordRelay.BossPosted.v1";
        /// <summary>
        /// Send writes at most the first 64 damage entries, and OnDeathRpc rejects a whole package
        /// that claims more.
        /// </summary>
        private const int MaxPlayers = 64;
        private static readonly HashSet<string> Posted = new HashSet<string>(StringComparer.Ordinal);
        // Deaths whose embed Discord has answered (the sender's thread); acknowledged on the main thread.
        private static readonly Queue<string> Sent = new Queue<string>();

        internal static void Initialize()
        {
            lock (Posted) Posted.Clear();
        }

        /// <summary>A boss object's key, from both parts of its ZDOID: "user:id".</summary>
        internal static string MakeKey(long user, long id)
        {
            // Invariant culture keeps digits and minus signs the same on every machine, so every
            // game builds the same key: user 12 and id 345 give "12:345".
            return user.ToString(CultureInfo.InvariantCulture) + ":" + id.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>From the boss owner's game: hands the death to the server (posted here in the server process).</summary>
        internal static void Send(string key, string boss, string killer, List<KeyValuePair<string, float>> damage)
        {
            ZNet net = ZNet.instance;
            // When Post queues nothing (feature off, no URL, a duplicate key, or a refused queue),
            // the key is acknowledged at once so the game holding the video does not wait for an
            // embed that never comes.
            if (net == null || net.IsServer()) { if (!Post(key, boss, killer, damage)) Acknowledge(key); return; }
            ZNetPeer server = net.GetServerPeer();
            // With no server peer the death is only logged; nothing is posted or acknowledged.
            if (server == null || ZRoutedRpc.instance == null)
            {
                RelayDiagnostics.Warning("The death of " + boss + " could not be announced: not connected to a server.");
                return;
            }
            var package = new ZPackage();
            package.Write(3);
            package.Write(key ?? string.Empty);
            package.Write(boss ?? string.Empty);
            package.Write(killer ?? string.Empty);
            int count = Math.Min(damage.Count, MaxPlayers);
            package.Write(count);
            for (int i = 0; i < count; i++) { package.Write(damage[i].Key); package.Write(damage[i].Value); }
            ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, DeathRpc, package);
        }

        internal static void OnDeathRpc(long sender, ZPackage package)
        {
            try
            {
                if (ZNet.instance == null || !ZNet.instance.IsServer() || package.ReadInt() != 3) return;
                string key = RelayProtocol.ReadSafeString(package, 64);
                string boss = RelayProtocol.ReadSafeString(package, 64);
                string killer = RelayProtocol.ReadSafeString(package, 64);
                int count = package.ReadInt();
                // A bad count drops the whole death instead of reading a partial list.
                if (count < 0 || count > MaxPlayers) return;
                var damage = new List<KeyValuePair<string, float>>();
                for (int i = 0; i < count; i++)
                {
                    string name = RelayProtocol.ReadSafeString(package, 64);
                    damage.Add(new KeyValuePair<string, float>(name, package.ReadSingle()));
                }
                if (!Post(key, boss, killer, damage)) Acknowledge(key);
            }
            catch (Exception ex) { RelayDiagnostics.Error("Could not read a boss death from peer " + sender + ".", ex); }
        }

        /// <summary>Every frame, on the server: the embeds sent since are acknowledged.</summary>
        internal static void Tick()
        {
            while (true)
            {
                string key;
                // Each key is taken under the lock and acknowledged outside it, so the sender
                // thread adding to Sent is not held up by the RPC call.
                lock (Sent) { if (Sent.Count == 0) return; key = Sent.Dequeue(); }
                Acknowledge(key);
            }
        }

        /// <summary>Tells every game the embed is out (or will not come): the game recording the video waits for it.</summary>
        private static void Acknowledge(string key)
        {
            if (string.IsNullOrEmpty(key)) return;
            // Without routed RPC there is no other game to tell, so the local tracker is marked
            // directly.
            if (ZRoutedRpc.instance == null) { BossKillTracker.MarkPosted(key); return; }
            var package = new ZPackage();
            package.Write(3);
            package.Write(key);
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, PostedRpc, package);
        }

        internal static void OnPostedRpc(long sender, ZPackage package)
        {
            try
            {
                ZNet net = ZNet.instance;
                ZNetPeer server = net != null && !net.IsServer() ? net.GetServerPeer() : null;
                // A client accepts the notice only from its server peer; the server accepts it
                // from any sender.
                if (net == null || (!net.IsServer() && (server == null || server.m_uid != sender)) || package.ReadInt() != 3) return;
                BossKillTracker.MarkPosted(RelayProtocol.ReadSafeString(package, 64));
            }
            catch (Exception ex) { RelayDiagnostics.Error("Could not read a boss announcement notice.", ex); }
        }

        /// <summary>True when the embed is queued: it is acknowledged once Discord has answered, so the video comes after it.</summary>
        private static bool Post(string key, string boss, string killer, List<KeyValuePair<string, float>> damage)
        {
            if (!BossConfig.On) return false;
            string url = BossConfig.WebhookUrl.Value == null ? string.Empty : BossConfig.WebhookUrl.Value.Trim();
            if (url.Length == 0)
            {
                RelayDiagnostics.Debug("Boss " + boss + " died, but [Boss Death] Server - Webhook URL is empty; no embed was posted.");
                return false;
            }
            lock (Posted)
            {
                // One embed per boss, whichever games report its death.
                if (!string.IsNullOrEmpty(key) && !Posted.Add(key)) return false;
                // Past 256 keys the whole set is emptied so it cannot grow without bound; a key
                // seen before that point is then treated as new.
                if (Posted.Count > 256) Posted.Clear();
            }
            string name = string.IsNullOrWhiteSpace(boss) ? "A boss" : boss.Trim();
            float total = 0f;
            // Only positive damage counts toward the total, as in the lines below: damage of 300
            // and 100 gives a total of 400, shown as 75% and 25%.
            foreach (KeyValuePair<string, float> entry in damage) if (entry.Value > 0f) total += entry.Value;
            var lines = new StringBuilder();
            foreach (KeyValuePair<string, float> entry in damage)
            {
                // The negated test also skips NaN damage. A line is still added while the text is
                // 900 characters or less, so it can end somewhat past 900; later entries are then
                // left out.
                if (string.IsNullOrWhiteSpace(entry.Key) || !(entry.Value > 0f) || lines.Length > 900) continue;
                lines.Append(lines.Length > 0 ? "\n" : string.Empty).Append("**").Append(BossCatalog.EscapeDiscordMarkdown(entry.Key)).Append("** — ")
                    .Append(ReportEmbedBuilder.Number(Math.Round(entry.Value)))
                    .Append(" (").Append(Math.Round(100.0 * entry.Value / total).ToString(CultureInfo.InvariantCulture)).Append("%)");
            }
            string description = string.IsNullOrWhiteSpace(killer) ? "The killing blow is unknown." : "Killed by **" + BossCatalog.EscapeDiscordMarkdown(killer) + "**";
            // Every text value goes through JsonEscape; the literal T and Z give an ISO 8601 UTC
            // timestamp, and the empty parse list keeps names in the text from pinging anyone.
            string json = "{\"username\":\"" + DiscordFormatting.JsonEscape(ClientTextUtils.SanitizeUsername(BossConfig.WebhookUsername.Value)) + "\""
                + ",\"embeds\":[{\"title\":\"" + DiscordFormatting.JsonEscape(name + " has been defeated!") + "\""
                + ",\"description\":\"" + DiscordFormatting.JsonEscape(description) + "\",\"color\":11674146"
                + ",\"fields\":[{\"name\":\"Damage dealt\",\"value\":\"" + DiscordFormatting.JsonEscape(lines.Length > 0 ? lines.ToString() : "No player damage recorded") + "\",\"inline\":false}]"
                + ",\"timestamp\":\"" + DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture) + "\"}]"
                + ",\"allowed_mentions\":{\"parse\":[]}}";
            // The callback ignores ok, so a failed send is acknowledged too and the video is not
            // held back; since it runs on the sender's thread, it only queues the key for Tick.
            if (!ServerRelay.EnqueueJson(url, json, "boss death (" + name + ")", ok => { lock (Sent) Sent.Enqueue(key); }, true))
            {
                RelayDiagnostics.Warning("The boss death embed for " + name + " was not queued.");
                return false;
            }
            RelayDiagnostics.Info("Boss death announced: " + name + (string.IsNullOrWhiteSpace(killer) ? "." : ", killed by " + killer + "."));
            return true;
        }
    }
}
