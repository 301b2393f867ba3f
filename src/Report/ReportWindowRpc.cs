namespace ValheimDiscordRelay.Report
{
    /// <summary>
    /// The client side of the player-facing weekly report.
    ///
    /// Every figure the report window shows travels from the server to the player as a routed RPC.
    /// This class owns those RPCs. Each RPC carries a single ZPackage.
    /// </summary>
    internal static class ReportWindowRpc
    {
        /// <summary>The ZRoutedRpc instance the handlers were registered on.</summary>
        private static ZRoutedRpc _registeredOn;

        /// <summary>Registers the two weekly-report handlers. Idempotent.</summary>
        internal static void Register()
        {
            ReportServerRpc.Register(); // the server's handlers, on a dedicated server too
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            // Registration repeats for each new ZRoutedRpc instance but never runs twice on the
            // same one.
            if (rpc == null || ReferenceEquals(rpc, _registeredOn)) return;

            // A dedicated server never opens a player window, so it has nothing to handle here.
            ZNet net = ZNet.instance;
            // _registeredOn stays unset here, so a dedicated server repeats this check on every
            // call.
            if (net != null && net.IsDedicated()) return;

            rpc.Register<ZPackage>(
                "ValheimDiscordRelay.ReportSnapshotReply.v1",
                (sender, package) => OnReply(sender, package));

            rpc.Register<ZPackage>(
                "ValheimDiscordRelay.ReportPeriodReset.v1",
                (sender, package) => OnPeriodReset(sender, package));

            _registeredOn = rpc;
            // Best-hit memory is cleared only when the handlers go onto a new instance.
            ReportTracker.ResetBestHitMemory();
            RelayDiagnostics.Debug(
                "[Report] Registered RPCs ValheimDiscordRelay.ReportSnapshotReply.v1 and " +
                "ValheimDiscordRelay.ReportPeriodReset.v1");
        }

        /// <summary>
        /// Asks the server for a snapshot.
        ///
        /// When this process is the server, the snapshot is built locally - no need to round-trip.
        /// </summary>
        internal static bool RequestSnapshot()
        {
            try
            {
                ZNet net = ZNet.instance;
                if (net == null) return false;

                // IsFromServer rejects every sender on the server itself, so a routed reply to
                // this process would be dropped.
                if (net.IsServer())
                {
                    ReportWindow.Receive(ReportSnapshotCodec.BuildCurrent());
                    return true;
                }

                // A false return means no request went out and no reply will follow.
                if (ZRoutedRpc.instance == null) return false;

                ZNetPeer server = net.GetServerPeer();
                if (server == null) return false;

                ZPackage request = new ZPackage();
                // OnPeriodReset drops any package whose leading int is not 3.
                request.Write(3);
                ZRoutedRpc.instance.InvokeRoutedRPC(
                    server.m_uid, "ValheimDiscordRelay.ReportSnapshotRequest.v1", request);
                return true;
            }
            catch (System.Exception ex)
            {
                RelayDiagnostics.Error("[Report] Could not ask the server for the weekly report.", ex);
                return false;
            }
        }

        /// <summary>
        /// Routed RPCs are delivered to any connected peer, so the sender must be checked against
        /// the server peer before a package is allowed to overwrite what the window displays.
        /// </summary>
        private static bool IsFromServer(long sender)
        {
            ZNet net = ZNet.instance;
            // On the server there is no remote server peer, so no routed package is accepted.
            if (net == null || net.IsServer()) return false;

            ZNetPeer server = net.GetServerPeer();
            return server != null && server.m_uid == sender;
        }

        private static void OnPeriodReset(long sender, ZPackage package)
        {
            try
            {
                if (!IsFromServer(sender)) return;
                // A package with a mismatched leading int is dropped without a log entry.
                if (package.ReadInt() != 3) return;

                ReportTracker.OnPeriodReset();
            }
            catch (System.Exception ex)
            {
                RelayDiagnostics.Error("[Report] Failed to read the new-period message from the server.", ex);
            }
        }

        private static void OnReply(long sender, ZPackage package)
        {
            try
            {
                if (!IsFromServer(sender))
                {
                    RelayDiagnostics.Debug("[Report] Ignored a report reply that did not come from the server (sender " +
                        sender + ").");
                    return;
                }
                ReportWindow.Receive(ReportSnapshotCodec.Read(package));
            }
            catch (System.Exception ex)
            {
                RelayDiagnostics.Error("[Report] Failed to read the weekly report from the server.", ex);
                // The window still gets a call, with null, when the package cannot be read.
                ReportWindow.Receive(null);
            }
        }
    }
}
