using System;
using System.Globalization;
using System.IO;
using ValheimDiscordRelay.Report;

namespace ValheimDiscordRelay.Server
{
    /// <summary>
    /// [Server Notifications]: Up when the server starts, Down at a clean shutdown, Restart
    /// for a start within the restart window of the last clean shutdown, whose time is kept in
    /// a small file beside the config so it survives the process.
    /// </summary>
    internal static class ServerNotifications
    {
        internal const string Username = "Server notifications";

        /// <summary>The network each notice was sent for, so every moment is handled once per world.</summary>
        private static ZNet _startedFor;
        private static ZNet _stoppedFor;

        internal static string ShutdownFile
        {
            get { return Path.Combine(BepInEx.Paths.ConfigPath, ValheimDiscordRelayPlugin.ModGuid + ".lastshutdown"); }
        }

        /// <summary>The world runs on this process: posts Up, or Restart within the window.</summary>
        internal static void OnServerStarted(ZNet net)
        {
            if (net == null || net == _startedFor || !net.IsServer() || !ModSettings.On) return;
            _startedFor = net;
            _stoppedFor = null;
            bool restart = false;
            try
            {
                DateTime last;
                string path = ShutdownFile;
                if (File.Exists(path))
                {
                    if (DateTime.TryParse(File.ReadAllText(path).Trim(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out last))
                    {
                        double seconds = (DateTime.UtcNow - last.ToUniversalTime()).TotalSeconds;
                        restart = seconds >= 0 && seconds <= ServerConfig.ServerRestartWindowSeconds.Value;
                    }
                    File.Delete(path);
                }
            }
            catch (Exception ex) { RelayDiagnostics.Warning("Could not read the last shutdown time: " + ex.Message); }
            string name = ServerName();
            if (restart) Post(ServerConfig.ServerRestartNotification, name + " has restarted and is back online.", "server restart notification");
            else Post(ServerConfig.ServerUpNotification, name + " is up.", "server up notification");
        }

        /// <summary>
        /// A clean shutdown of the world: posts Down, keeps the time for the restart window,
        /// saves the report statistics and flushes the relay so the posts leave before the
        /// process does.
        /// </summary>
        internal static void OnServerShutdown(ZNet net)
        {
            if (net == null || net == _stoppedFor || !net.IsServer()) return;
            _stoppedFor = net;
            _startedFor = null;
            PlayerNotifications.OnServerShutdown();
            if (ModSettings.On)
            {
                try { File.WriteAllText(ShutdownFile, DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture)); }
                catch (Exception ex) { RelayDiagnostics.Warning("Could not save the shutdown time: " + ex.Message); }
                Post(ServerConfig.ServerDownNotification, ServerName() + " is shutting down.", "server down notification");
            }
            try { ReportScheduler.OnServerShutdown(); }
            catch (Exception ex) { RelayDiagnostics.Error("[Report] Could not save the statistics at shutdown.", ex); }
            ServerRelay.Flush();
        }

        private static string ServerName()
        {
            return "Server \"" + ServerIdentity.GetServerDisplayName() + "\"";
        }

        private static void Post(BepInEx.Configuration.ConfigEntry<bool> kind, string text, string label)
        {
            if (!ModSettings.On || ServerConfig.ServerNotificationsEnabled == null || !ServerConfig.ServerNotificationsEnabled.Value) return;
            if (kind == null || !kind.Value) return;
            string url = ServerConfig.ServerNotificationsWebhookUrl.Value;
            if (string.IsNullOrWhiteSpace(url))
            {
                RelayDiagnostics.Debug("Server notifications: [Server Notifications] Server - Webhook URL is empty; " + label + " not sent.");
                return;
            }
            string username = ServerConfig.UseDiscordWebhookName.Value ? null : Username;
            if (!ServerRelay.EnqueueText(url, username, text, label))
                RelayDiagnostics.Warning("Could not queue the " + label + ".");
        }
    }
}
