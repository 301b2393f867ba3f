/*
 * Receives the weekly report RPCs on the server, turns activity and event packages into
 * ReportStats calls, and answers snapshot requests. Register hooks three handlers onto the current
 * ZRoutedRpc and remembers that instance, so a later instance is registered again. Every package
 * starts with the int 3. Activity and event packages are also dropped while ReportConfig.On is
 * false, but snapshot requests are answered either way. Each handler catches its own exceptions,
 * so a malformed package only logs an error.
 */
using System;
using ValheimDiscordRelay.Core;

namespace ValheimDiscordRelay.Report
{
    /// <summary>
    /// The server side of the weekly report RPCs: the statistics the players' games send
    /// (ReportTracker) and the report window's snapshot request (ReportWindowRpc).
    /// </summary>
    internal static class ReportServerRpc
    {
        private const string EventRpc = "ValheimDiscordRelay.ReportEvent.v1";
        private static ZRoutedRpc _registeredOn;

        /// <summary>Registers the handlers on the server, once per ZRoutedRpc instance.</summary>
        internal static void Register()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            // The IsServer check keeps these handlers off clients, and the reference comparison
            // stops a second registration on the same instance.
            if (rpc == null || ReferenceEquals(rpc, _registeredOn) || ZNet.instance == null || !ZNet.instance.IsServer()) return;
            rpc.Register<ZPackage>("ValheimDiscordRelay.ReportActivity.v1", OnActivity);
            rpc.Register<ZPackage>(EventRpc, OnEvent);
            rpc.Register<ZPackage>("ValheimDiscordRelay.ReportSnapshotRequest.v1", OnSnapshotRequest);
            _registeredOn = rpc;
            RelayDiagnostics.Debug("[Report] Registered the server's report RPCs.");
        }

        /// <summary>Collecting is on and the package has this protocol's leading int.</summary>
        private static bool Accept(ZPackage package)
        {
            // ReadInt consumes the leading int, so each handler must call Accept before it reads
            // anything else from the package.
            return ReportConfig.On && ZNet.instance != null && ZNet.instance.IsServer() && package.ReadInt() == 3;
        }

        private static void OnActivity(long sender, ZPackage package)
        {
            try
            {
                if (!Accept(package)) return;
                int count = package.ReadInt();
                // The count is bounded before looping, so a negative or huge value drops the whole
                // batch instead of driving the loop.
                if (count < 0 || count > 256) return;
                for (int i = 0; i < count; i++)
                {
                    string player = RelayProtocol.ReadSafeString(package, 64);
                    float damage = package.ReadSingle();
                    int kills = package.ReadInt();
                    // NaN damage becomes 0 and kills are clamped to 0..1000 per entry, e.g. -5
                    // becomes 0 and 5000 becomes 1000; ReportStats itself ignores infinite damage.
                    ReportStats.RecordActivity(player, float.IsNaN(damage) ? 0f : damage, Math.Max(0, Math.Min(kills, 1000)));
                }
            }
            catch (Exception ex) { RelayDiagnostics.Error("[Report] Could not read an activity batch from peer " + sender + ".", ex); }
        }

        /// <summary>Each kind makes the ReportStats calls ReportTracker makes for it in the server process.</summary>
        private static void OnEvent(long sender, ZPackage package)
        {
            try
            {
                if (!Accept(package)) return;
                int kind = package.ReadInt();
                string a = RelayProtocol.ReadSafeString(package, 128);
                string b = RelayProtocol.ReadSafeString(package, 128);
                string c = RelayProtocol.ReadSafeString(package, 128);
                // Only kinds 4 and up carry a trailing float, so this read order must match the
                // sender's layout exactly.
                float damage = kind >= 4 ? package.ReadSingle() : 0f;
                if (float.IsNaN(damage)) damage = 0f;
                switch (kind)
                {
                    case 1: // a's player died: killer prefab, cause, killer's object key
                        // The dying player comes from the sending peer, not from the package.
                        string player = SenderName(sender);
                        string killer = string.IsNullOrWhiteSpace(a) ? string.Empty : EnglishNames.CreatureFromGame(null, a);
                        ReportStats.RecordDeath(player);
                        ReportStats.RecordMobDeath(player, a, killer);
                        ReportStats.RecordDeathCause(player, b, a);
                        // A non-empty c is the killer's object key, counted against that boss's
                        // pending or recorded kill.
                        if (!string.IsNullOrWhiteSpace(c)) ReportStats.RecordBossPlayerKill(a, c);
                        break;
                    // An empty key becomes null, so ReportStats records the kill without checking
                    // for duplicates.
                    case 2: ReportStats.RecordBossKill(string.IsNullOrEmpty(a) ? null : a, b, c); break;
                    case 3: ReportStats.RecordMobKill(c, a, b); break;
                    case 4: ReportStats.RecordHighestHit(c, damage, a, b); break;
                    case 5: ReportStats.RecordBossHit(a, c, damage, b); break;
                    case 6: ReportStats.RecordMobHit(c, a, b, damage); break;
                    case 7: ReportStats.RecordDeathHit(SenderName(sender), b, c, damage, a); break;
                }
            }
            catch (Exception ex) { RelayDiagnostics.Error("[Report] Could not read a report event from peer " + sender + ".", ex); }
        }

        private static void OnSnapshotRequest(long sender, ZPackage package)
        {
            try
            {
                if (ZNet.instance == null || !ZNet.instance.IsServer() || package.ReadInt() != 3) return;
                var reply = new ZPackage();
                // The whole current snapshot is serialized and sent back only to the requesting
                // peer.
                ReportSnapshotCodec.Write(reply, ReportSnapshotCodec.BuildCurrent());
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, "ValheimDiscordRelay.ReportSnapshotReply.v1", reply);
            }
            catch (Exception ex) { RelayDiagnostics.Error("[Report] Could not answer the report window of peer " + sender + ".", ex); }
        }

        /// <summary>Deaths carry no name: the player is the one whose game sent them.</summary>
        private static string SenderName(long sender)
        {
            // Returns null when the sender is no longer a known peer.
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            return peer != null ? peer.m_playerName : null;
        }
    }
}
