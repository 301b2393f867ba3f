using System;
using System.Collections.Generic;
using ValheimDiscordRelay.Client;

namespace ValheimDiscordRelay.Server
{
    /// <summary>
    /// [Player Notifications]: the server posts a line when a player joins or leaves, with the
    /// population after the change. Players are followed as the network's named peers (plus
    /// the host's own player on a hosted world, who counts but is not announced).
    /// </summary>
    internal static class PlayerNotifications
    {
        internal const string Username = "Player notifications";

        /// <summary>Announced peers by uid → name, for the network in _net.</summary>
        private static readonly Dictionary<long, string> Online = new Dictionary<long, string>();
        private static ZNet _net;
        private static bool _closing;

        /// <summary>Every frame on the server (a dedicated one too): finds the joins and the leaves.</summary>
        internal static void Tick()
        {
            try
            {
                ZNet net = ZNet.instance;
                if (net == null || !net.IsServer())
                {
                    _net = null;
                    Online.Clear();
                    return;
                }
                if (net != _net) { _net = net; Online.Clear(); _closing = false; }
                if (_closing) return;

                var present = new HashSet<long>();
                foreach (ZNetPeer peer in net.GetPeers())
                {
                    if (peer == null || string.IsNullOrEmpty(peer.m_playerName)) continue;
                    present.Add(peer.m_uid);
                    if (Online.ContainsKey(peer.m_uid)) continue;
                    Online[peer.m_uid] = peer.m_playerName;
                    Announce(peer.m_playerName, true);
                }
                // A peer that went without a Disconnect call still gets its leave line.
                List<long> gone = null;
                foreach (long uid in Online.Keys) if (!present.Contains(uid)) (gone = gone ?? new List<long>()).Add(uid);
                if (gone != null) foreach (long uid in gone) Leave(uid);
            }
            catch (Exception ex) { RelayDiagnostics.Error("Player notifications update failed.", ex); }
        }

        /// <summary>ZNet.Disconnect on the server: the peer leaves now, while it is still known.</summary>
        internal static void OnPeerDisconnect(ZNet net, ZNetPeer peer)
        {
            if (peer == null || net == null || net != _net || _closing || !net.IsServer()) return;
            Leave(peer.m_uid);
        }

        /// <summary>The world is closing: the players dropped with it get no leave lines.</summary>
        internal static void OnServerShutdown()
        {
            _closing = true;
        }

        /// <summary>The names of the players online now (the host's own player included).</summary>
        internal static List<string> GetOnlineNames()
        {
            var names = new List<string>();
            ZNet net = ZNet.instance;
            if (net == null) return names;
            if (!net.IsDedicated() && Player.m_localPlayer != null)
            {
                string local = Player.m_localPlayer.GetPlayerName();
                if (!string.IsNullOrEmpty(local)) names.Add(local);
            }
            foreach (ZNetPeer peer in net.GetPeers())
                if (peer != null && !string.IsNullOrEmpty(peer.m_playerName)) names.Add(peer.m_playerName);
            return names;
        }

        private static void Leave(long uid)
        {
            string name;
            if (!Online.TryGetValue(uid, out name)) return;
            Online.Remove(uid);
            Announce(name, false);
        }

        private static int Population()
        {
            bool host = _net != null && !_net.IsDedicated() && Player.m_localPlayer != null;
            return Online.Count + (host ? 1 : 0);
        }

        private static void Announce(string playerName, bool joined)
        {
            if (!PlayerNotificationConfig.On) return;
            string url = PlayerNotificationConfig.WebhookUrl.Value;
            if (string.IsNullOrWhiteSpace(url)) return;
            string name = ClientTextUtils.SanitizeUsername(playerName);
            string text = joined
                ? name + " has joined the world. Population: " + Population() + ". Good luck!"
                : name + " had to leave us. Hope they had fun. Population: " + Population() + ".";
            string avatar = (joined ? PlayerNotificationConfig.ArrivalAvatarUrl : PlayerNotificationConfig.LeaveAvatarUrl).Value;
            // Discord refuses the whole post for an avatar that is not a web address.
            avatar = avatar == null ? string.Empty : avatar.Trim();
            bool web = avatar.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || avatar.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
            string json = "{\"username\":\"" + Username + "\""
                + (web ? ",\"avatar_url\":\"" + DiscordFormatting.JsonEscape(avatar) + "\"" : string.Empty)
                + ",\"content\":\"" + DiscordFormatting.JsonEscape(text) + "\",\"allowed_mentions\":{\"parse\":[]}}";
            string label = (joined ? "join" : "leave") + " notification for " + name;
            if (!ServerRelay.EnqueueJson(url, json, label, null, false))
                RelayDiagnostics.Warning("Could not queue the " + label + ".");
        }
    }
}
