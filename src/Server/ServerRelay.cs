using System;
using System.Collections.Generic;
using ValheimDiscordRelay.Client;
using ValheimDiscordRelay.Core;

namespace ValheimDiscordRelay.Server
{
    /// <summary>
    /// The server's side of the chat relay: receives the players' chat over the routed RPC,
    /// takes the host's own chat directly, and owns the webhook sender every server post goes
    /// through (chat, notifications, the weekly report).
    /// </summary>
    internal static class ServerRelay
    {
        internal const string ChatRpc = "ValheimDiscordRelay.Chat.v1";
        private const int ChatProtocolVersion = 1;
        private const int DiscordContentLimit = 2000;
        private const int FlushTimeoutMs = 15000;

        private static readonly object Sync = new object();
        private static WebhookWorker _worker;
        private static bool _initialized;
        private static ZRoutedRpc _registeredRpc;

        /// <summary>uid of an online player → the number NameWithNumber gave them (0 = the host).</summary>
        private static readonly Dictionary<long, int> Numbers = new Dictionary<long, int>();

        /// <summary>This process runs the world and its relay is up.</summary>
        internal static bool IsActive
        {
            get { return _initialized && ZNet.instance != null && ZNet.instance.IsServer(); }
        }

        internal static void Initialize()
        {
            _initialized = true;
            RegisterRpc();
        }

        /// <summary>Sends what is queued, then stops for good.</summary>
        internal static void Shutdown()
        {
            _initialized = false;
            Flush();
        }

        /// <summary>
        /// Sends what is queued and waits for it (up to 15 s). A later post starts a new sender,
        /// so a host that goes back to the menu can start another world.
        /// </summary>
        internal static void Flush()
        {
            WebhookWorker worker;
            lock (Sync) { worker = _worker; _worker = null; }
            if (worker != null) worker.Stop(FlushTimeoutMs);
        }

        /// <summary>Registers the chat handler once per routed RPC instance.</summary>
        internal static void RegisterRpc()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null || rpc == _registeredRpc) return;
            _registeredRpc = rpc;
            lock (Numbers) Numbers.Clear();
            rpc.Register<ZPackage>(ChatRpc, OnChat);
            RelayDiagnostics.Debug("ServerRelay: chat relay registered.");
        }

        /// <summary>Queues a ready JSON payload. False when it was not queued; onComplete then never runs.</summary>
        internal static bool EnqueueJson(string url, string json, string label, Action<bool> onComplete, bool exemptFromLimit)
        {
            if (string.IsNullOrWhiteSpace(url) || string.IsNullOrEmpty(json)) return false;
            return Enqueue(new WebhookItem { WebhookUrl = url.Trim(), PayloadJson = json, Label = label, OnComplete = onComplete, ExemptFromLimit = exemptFromLimit });
        }

        /// <summary>Queues a plain text post; a null or empty username sends none.</summary>
        internal static bool EnqueueText(string url, string username, string content, string label)
        {
            if (string.IsNullOrWhiteSpace(url)) return false;
            return Enqueue(new WebhookItem { WebhookUrl = url.Trim(), Username = username, Content = content, Label = label });
        }

        private static bool Enqueue(WebhookItem item)
        {
            lock (Sync)
            {
                if (!_initialized) return false;
                if (_worker == null) { _worker = new WebhookWorker(); _worker.Start(); }
                return _worker.Enqueue(item);
            }
        }

        /// <summary>The host's own chat: no RPC, the host is the sender.</summary>
        internal static void RelayHostChat(Talker.Type type, string text)
        {
            try { Relay(type, text, ClientTextUtils.GetLocalPlayerName(), 0L, null); }
            catch (Exception ex) { RelayDiagnostics.Error("Could not relay the host's chat message.", ex); }
        }

        /// <summary>
        /// "ValheimDiscordRelay.Chat.v1" from a player's game: int 1, int chat type, string text,
        /// read in the order ChatSendTextPatch writes them. The player is the sending peer.
        /// </summary>
        private static void OnChat(long sender, ZPackage package)
        {
            try
            {
                ZNet net = ZNet.instance;
                if (net == null || !net.IsServer() || package == null) return;
                if (package.ReadInt() != ChatProtocolVersion) return;
                Talker.Type type = (Talker.Type)package.ReadInt();
                string text = RelayProtocol.ReadSafeString(package, DiscordContentLimit);
                ZNetPeer peer = net.GetPeer(sender);
                if (peer == null)
                {
                    RelayDiagnostics.Debug("ServerRelay: chat from unknown peer " + sender + " ignored.");
                    return;
                }
                Relay(type, text, peer.m_playerName, peer.m_uid, PlatformId(peer));
            }
            catch (Exception ex) { RelayDiagnostics.Error("Could not relay a player's chat message.", ex); }
        }

        private static void Relay(Talker.Type type, string text, string playerName, long uid, string platformId)
        {
            if (!ModSettings.On || ServerConfig.Enabled == null || !ServerConfig.Enabled.Value || !IsActive) return;
            if (!RelayProtocol.IsRelayedType(type) || string.IsNullOrWhiteSpace(text)) return;
            bool shout = type == Talker.Type.Shout;
            string url = Pick(shout ? ServerConfig.ShoutWebhookUrl : ServerConfig.NormalWebhookUrl);
            if (url.Length == 0) url = Pick(ServerConfig.WebhookUrl);
            if (url.Length == 0)
            {
                RelayDiagnostics.Debug("ServerRelay: no [Chat] webhook URL for " + (shout ? "shouts" : "normal chat") + "; not relayed.");
                return;
            }
            string username = DisplayName(playerName, uid, platformId);
            string content = FormatChat(text, shout ? ServerConfig.ShoutAnsi.Value : ServerConfig.NormalAnsi.Value, ServerConfig.MaxMessageLength.Value);
            EnqueueText(url, username, content, (shout ? "shout" : "chat message") + " from " + username);
        }

        /// <summary>
        /// The text cut to maxLength, mentions defused, in an ANSI code block after the colour
        /// prefix; the whole stays within Discord's 2000 characters.
        /// </summary>
        internal static string FormatChat(string text, string prefix, int maxLength)
        {
            const string open = "```ansi\n", close = "\n```";
            prefix = prefix ?? string.Empty;
            string body = Cut(text, maxLength)
                .Replace("```", "`\u200b`\u200b`")
                .Replace("@everyone", "@\u200beveryone")
                .Replace("@here", "@\u200bhere");
            body = Cut(body, DiscordContentLimit - open.Length - close.Length - prefix.Length);
            return open + prefix + body + close;
        }

        private static string Cut(string text, int max)
        {
            if (max < 0) max = 0;
            if (text.Length <= max) return text;
            if (max > 0 && char.IsHighSurrogate(text[max - 1])) max--;
            return text.Substring(0, max);
        }

        /// <summary>
        /// [Chat] Server - Name Display: "Bjorn", "Bjorn [2]" (number among players of that
        /// name) or "Bjorn [5678]" (last 4 digits of the platform id), sanitised.
        /// </summary>
        internal static string DisplayName(string playerName, long uid, string platformId)
        {
            string name = ClientTextUtils.SanitizeUsername(playerName);
            NameDisplayMode mode = ServerConfig.NameDisplay != null ? ServerConfig.NameDisplay.Value : NameDisplayMode.NameOnly;
            if (mode == NameDisplayMode.NameWithNumber)
                return ClientTextUtils.SanitizeUsername(name + " [" + NumberFor(name, uid) + "]");
            if (mode == NameDisplayMode.NameWithIdSuffix)
            {
                string digits = LastDigits(platformId, 4);
                if (digits.Length > 0) return ClientTextUtils.SanitizeUsername(name + " [" + digits + "]");
            }
            return name;
        }

        /// <summary>
        /// A player keeps their number while online; players of that name who have none get
        /// the lowest free numbers in the order they are listed (the host first, then the peers).
        /// </summary>
        private static int NumberFor(string name, long uid)
        {
            lock (Numbers)
            {
                var same = new List<long>();
                var taken = new HashSet<int>();
                foreach (KeyValuePair<long, string> player in OnlinePlayers())
                {
                    if (!string.Equals(ClientTextUtils.SanitizeUsername(player.Value), name, StringComparison.OrdinalIgnoreCase)) continue;
                    same.Add(player.Key);
                    int number;
                    if (Numbers.TryGetValue(player.Key, out number) && !taken.Add(number)) Numbers.Remove(player.Key);
                }
                if (!same.Contains(uid))
                {
                    same.Add(uid);
                    int number;
                    if (Numbers.TryGetValue(uid, out number) && taken.Contains(number)) Numbers.Remove(uid);
                }
                foreach (long key in same)
                {
                    if (Numbers.ContainsKey(key)) continue;
                    int next = 1;
                    while (taken.Contains(next)) next++;
                    taken.Add(next);
                    Numbers[key] = next;
                }
                return Numbers[uid];
            }
        }

        /// <summary>Online players by uid (the host's own player as 0).</summary>
        private static IEnumerable<KeyValuePair<long, string>> OnlinePlayers()
        {
            ZNet net = ZNet.instance;
            if (net == null) yield break;
            if (!net.IsDedicated() && Player.m_localPlayer != null)
                yield return new KeyValuePair<long, string>(0L, Player.m_localPlayer.GetPlayerName());
            foreach (ZNetPeer peer in net.GetPeers())
            {
                if (peer != null && !string.IsNullOrEmpty(peer.m_playerName))
                    yield return new KeyValuePair<long, string>(peer.m_uid, peer.m_playerName);
            }
        }

        /// <summary>The peer's platform id (its socket's host name), or null.</summary>
        internal static string PlatformId(ZNetPeer peer)
        {
            try { return peer != null && peer.m_socket != null ? peer.m_socket.GetHostName() : null; }
            catch (Exception) { return null; }
        }

        private static string LastDigits(string id, int count)
        {
            if (string.IsNullOrEmpty(id)) return string.Empty;
            var digits = new System.Text.StringBuilder();
            foreach (char c in id) if (c >= '0' && c <= '9') digits.Append(c);
            return digits.Length <= count ? digits.ToString() : digits.ToString(digits.Length - count, count);
        }

        private static string Pick(BepInEx.Configuration.ConfigEntry<string> entry)
        {
            return entry == null || entry.Value == null ? string.Empty : entry.Value.Trim();
        }
    }
}
