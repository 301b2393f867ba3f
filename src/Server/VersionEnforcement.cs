using System;
using ValheimDiscordRelay.Core;
using KydlCore.Common;

namespace ValheimDiscordRelay.Server
{
    /// <summary>
    /// Applies 'Server - Require Same Version'. The version gate is only switched on when
    /// this instance hosts the world.
    /// </summary>
    internal static class VersionEnforcement
    {
        /// <summary>
        /// Set once the "ON" message has been logged, so repeated Apply calls while the gate stays
        /// on log it only once. Cleared when the gate is off, so switching it back on logs again.
        /// </summary>
        private static bool _reported;

        /// <summary>
        /// Subscribes to the admin setting so a change to the toggle is applied again
        /// without a game restart.
        /// </summary>
        internal static void Initialize()
        {
            if (RuleLog.IsOn()) { ModLog.Verbose($"VersionEnforcement.Initialize: Require Same Version={AdminConfig.RequireSameVersion.Value}"); }
            // Re-applies only when a network instance exists. Before one exists, a change here
            // applies nothing.
            AdminConfig.RequireSameVersion.SettingChanged += delegate
            {
                // Errors are logged as a warning and not thrown out of the setting-change event.
                try
                {
                    ZNet net = ZNet.instance;
                    if (net != null) { Apply(net.IsServer()); }
                }
                catch (Exception e)
                {
                    if (RuleLog.IsOn()) { RuleLog.Verbose("VersionEnforcement.36: caught " + e.GetType().FullName + ": " + e.Message); }
                    RelayDiagnostics.Warning("Could not apply 'Server - Require Same Version': " + e.Message);
                }
            };
        }

        /// <summary>
        /// The gate is only enabled on the host, and only when the relay is switched on and
        /// the setting is true. On the host the log says whether the check is on or off.
        /// </summary>
        internal static void Apply(bool isServer)
        {
            if (RuleLog.IsOn()) { ModLog.Every("VersionEnforcement.Apply", 2.0, $"VersionEnforcement.Apply(isServer={isServer})"); }
            bool wanted = isServer && ModSettings.On && AdminConfig.RequireSameVersion.Value;
            // Written before the host check, so on a client the flag is always cleared, since
            // wanted is false there.
            SyncedConfig.Sync.RequireExactVersion = wanted;
            if (!isServer) { if (RuleLog.IsOn()) { ModLog.Every("VersionEnforcement.Apply:54", 2.0, $"VersionEnforcement.Apply: returns (line 54) - inputs (isServer={isServer})"); } return; }
            if (!wanted)
            {
                RelayDiagnostics.Info("Version check is OFF ('Server - Require Same Version' is false): players without this mod, or with another version of it, can join.");
                _reported = false;
                if (RuleLog.IsOn()) { ModLog.Every("VersionEnforcement.Apply:60", 2.0, $"VersionEnforcement.Apply: returns (line 60) - inputs (isServer={isServer})"); }
                return;
            }
            // Only the first Apply in an "ON" period reaches this message.
            if (!_reported)
            {
                _reported = true;
                RelayDiagnostics.Info("Version check is ON: only players with " + SyncedConfig.Sync.DisplayName + " 2.1.2 can join. Players without the mod, or with another version, are refused (see 'Server - Require Same Version').");
            }
        }
    }
}
