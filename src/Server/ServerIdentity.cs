using System;

namespace ValheimDiscordRelay.Server
{
    /// <summary>The server's name as shown in Discord posts and the report window.</summary>
    internal static class ServerIdentity
    {
        internal const string DefaultName = "Valheim Server";

        /// <summary>The world's name, or "Valheim Server" while there is none.</summary>
        internal static string GetServerDisplayName()
        {
            try
            {
                string name = ZNet.instance != null ? ZNet.instance.GetWorldName() : null;
                if (!string.IsNullOrWhiteSpace(name)) return name.Trim();
            }
            catch (Exception ex) { RelayDiagnostics.Debug("ServerIdentity: world name not readable: " + ex.Message); }
            return DefaultName;
        }
    }
}
