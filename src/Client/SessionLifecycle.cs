using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace ValheimDiscordRelay.Client
{
    /// <summary>
    /// Whether the game session is being torn down (logout or shutdown). While it is, a local
    /// player that disappears was removed by the game, not killed, so no death is reported.
    /// </summary>
    internal static class SessionLifecycle
    {
        private static volatile bool _tearingDown;

        internal static bool IsTearingDown
        {
            get { return _tearingDown; }
        }

        internal static void MarkTearingDown(string reason)
        {
            if (_tearingDown)
            {
                return;
            }
            _tearingDown = true;
            RelayDiagnostics.Debug("[Session] Session teardown (" + reason + "); players removed from now on are not reported dead.");
        }

        /// <summary>Called when a new local player appears after a teardown.</summary>
        internal static void ResetForNewSession()
        {
            if (!_tearingDown)
            {
                return;
            }
            _tearingDown = false;
            RelayDiagnostics.Debug("[Session] A new session started.");
        }
    }

    /// <summary>
    /// Marks the teardown as soon as the game starts to log out or shut down, before the local
    /// player object is destroyed.
    /// </summary>
    [HarmonyPatch]
    internal static class GameSessionShutdownPatch
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (string name in new[] { "Logout", "Shutdown" })
            {
                MethodBase method = AccessTools.Method(typeof(Game), name);
                if (method != null)
                {
                    yield return method;
                }
            }
        }

        private static void Prefix(MethodBase __originalMethod)
        {
            SessionLifecycle.MarkTearingDown("Game." + __originalMethod.Name);
        }
    }
}
