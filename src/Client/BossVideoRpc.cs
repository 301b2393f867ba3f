using System;
using System.Collections.Generic;
using ValheimDiscordRelay.Core;
using ValheimDiscordRelay.Server;

namespace ValheimDiscordRelay.Client
{
    /// <summary>
    /// The "Last Attacker" hand-off of the boss video, routed through the server: the boss
    /// owner's game asks, the last attacker's game answers and later releases the announcement,
    /// and the owner can cancel a video it no longer needs. The server remembers per boss key
    /// which game is which and passes each message on. Every package is (3, key, boss,
    /// attacker, flag).
    /// </summary>
    internal static class BossVideoRpc
    {
        private const string AskRpc = "ValheimDiscordRelay.BossVideoAsk.v1";
        private const string AnswerRpc = "ValheimDiscordRelay.BossVideoAnswer.v1";
        private const string CancelRpc = "ValheimDiscordRelay.BossVideoCancel.v1";
        private const string ReleaseRpc = "ValheimDiscordRelay.BossVideoRelease.v1";
        private const float RouteSeconds = 600f;

        /// <summary>The two games of one hand-off; 0 is the server process itself.</summary>
        private sealed class Route { public long Owner; public long Attacker; public float Time; }

        private static readonly Dictionary<string, Route> Routes = new Dictionary<string, Route>(StringComparer.Ordinal);
        private static ZRoutedRpc _registeredOn;

        /// <summary>Registers the boss RPCs once per ZRoutedRpc instance (after Game.Start).</summary>
        internal static void Register()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null || ReferenceEquals(rpc, _registeredOn)) return;
            rpc.Register<ZPackage>(BossAnnouncer.DeathRpc, BossAnnouncer.OnDeathRpc);
            rpc.Register<ZPackage>(BossAnnouncer.PostedRpc, BossAnnouncer.OnPostedRpc);
            foreach (string name in new[] { AskRpc, AnswerRpc, CancelRpc, ReleaseRpc })
            {
                rpc.Register<ZPackage>(name, (sender, package) => Receive(name, sender, package));
            }
            _registeredOn = rpc;
            Routes.Clear();
            RelayDiagnostics.Debug("Registered the boss death and boss video RPCs.");
        }

        internal static void Ask(string key, string boss, string attacker) { ToServer(AskRpc, key, boss, attacker, false); }
        internal static void Cancel(string key) { ToServer(CancelRpc, key, string.Empty, string.Empty, false); }
        internal static void Release(string key) { ToServer(ReleaseRpc, key, string.Empty, string.Empty, false); }

        private static bool IsServer { get { return ZNet.instance != null && ZNet.instance.IsServer(); } }

        private static void ToServer(string name, string key, string boss, string attacker, bool flag)
        {
            if (IsServer) { OnServer(name, 0L, key, boss, attacker, flag); return; }
            ZNetPeer server = ZNet.instance != null ? ZNet.instance.GetServerPeer() : null;
            if (server == null || ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, name, Pack(key, boss, attacker, flag));
        }

        /// <summary>On the server: to a player's game, or handled here when that game is this process (0).</summary>
        private static void ToPeer(string name, long peer, long from, string key, string boss, string attacker, bool flag)
        {
            if (peer == 0L) OnGame(name, from, key, boss, attacker, flag);
            else ZRoutedRpc.instance.InvokeRoutedRPC(peer, name, Pack(key, boss, attacker, flag));
        }

        private static ZPackage Pack(string key, string boss, string attacker, bool flag)
        {
            var package = new ZPackage();
            package.Write(3);
            package.Write(key ?? string.Empty);
            package.Write(boss ?? string.Empty);
            package.Write(attacker ?? string.Empty);
            package.Write(flag);
            return package;
        }

        private static void Receive(string name, long sender, ZPackage package)
        {
            try
            {
                if (package.ReadInt() != 3) return;
                string key = RelayProtocol.ReadSafeString(package, 64);
                string boss = RelayProtocol.ReadSafeString(package, 64);
                string attacker = RelayProtocol.ReadSafeString(package, 64);
                bool flag = package.ReadBool();
                if (string.IsNullOrEmpty(key)) return;
                if (IsServer) OnServer(name, sender, key, boss, attacker, flag);
                else
                {
                    // A player's game takes these from the server only.
                    ZNetPeer server = ZNet.instance != null ? ZNet.instance.GetServerPeer() : null;
                    if (server != null && server.m_uid == sender) OnGame(name, sender, key, boss, attacker, flag);
                }
            }
            catch (Exception ex) { RelayDiagnostics.Error("Could not handle the boss video message " + name + ".", ex); }
        }

        /// <summary>The server passes a message on: an ask to the attacker's game, the rest by the boss key.</summary>
        private static void OnServer(string name, long sender, string key, string boss, string attacker, bool flag)
        {
            float now = UnityEngine.Time.unscaledTime;
            if (name == AskRpc)
            {
                long peer;
                if (!FindPlayer(attacker, out peer)) { ToPeer(AnswerRpc, sender, 0L, key, boss, attacker, false); return; }
                lock (Routes)
                {
                    if (Routes.Count > 64) Routes.Clear();
                    Routes[key] = new Route { Owner = sender, Attacker = peer, Time = now };
                }
                ToPeer(AskRpc, peer, sender, key, boss, attacker, false);
                return;
            }
            Route route;
            lock (Routes) Routes.TryGetValue(key, out route);
            if (route == null || now - route.Time > RouteSeconds) return;
            // Only the owner cancels; only the attacker answers and releases.
            bool toAttacker = name == CancelRpc;
            if (sender != (toAttacker ? route.Owner : route.Attacker)) return;
            ToPeer(name, toAttacker ? route.Attacker : route.Owner, sender, key, boss, attacker, flag);
        }

        /// <summary>In a player's game: "from" is the game the request came from (never 0).</summary>
        private static void OnGame(string name, long from, string key, string boss, string attacker, bool flag)
        {
            if (name == AskRpc)
            {
                ClientCaptureService capture = ValheimDiscordRelayPlugin.CaptureService;
                bool accepted = capture != null && capture.BeginBossVideo(boss, null, key, from != 0L ? from : 1L);
                RelayDiagnostics.Debug("The boss owner's game asked this game for the " + boss + " video: " + (accepted ? "recording." : "declined."));
                ToServer(AnswerRpc, key, boss, attacker, accepted);
            }
            else if (name == AnswerRpc) BossKillTracker.OnRemoteAnswer(key, flag);
            else if (name == CancelRpc) BossKillTracker.MarkRemoteCancelled(key);
            else if (name == ReleaseRpc) BossKillTracker.ReleaseDeath(key, 0L);
        }

        /// <summary>The connected game of a player by name; 0 for the server's own player (a hosted world).</summary>
        private static bool FindPlayer(string name, out long peer)
        {
            peer = 0L;
            string wanted = BossIdentity.CleanPlayerName(name);
            if (wanted == null || ZNet.instance == null) return false;
            foreach (ZNetPeer candidate in ZNet.instance.GetPeers())
            {
                if (candidate == null || candidate.m_uid == 0L) continue;
                if (!string.Equals(BossIdentity.CleanPlayerName(candidate.m_playerName), wanted, StringComparison.OrdinalIgnoreCase)) continue;
                peer = candidate.m_uid;
                return true;
            }
            Player local = Player.m_localPlayer;
            return local != null && !ZNet.instance.IsDedicated()
                && string.Equals(BossIdentity.CleanPlayerName(local.GetPlayerName()), wanted, StringComparison.OrdinalIgnoreCase);
        }
    }
}
