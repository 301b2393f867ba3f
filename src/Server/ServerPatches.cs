using System;
using HarmonyLib;

namespace ValheimDiscordRelay.Server
{
    // The server-side moments of a world's life. Each patch catches its own failures, so the
    // game's method always runs on.

    /// <summary>The network is up: the relay's and the admin channel's RPCs, the version gate, the start notice.</summary>
    [HarmonyPatch(typeof(ZNet), "Awake")]
    internal static class ZNetAwakePatch
    {
        private static void Postfix(ZNet __instance)
        {
            try { ServerRelay.RegisterRpc(); }
            catch (Exception ex) { RelayDiagnostics.Error("Could not register the chat relay.", ex); }
            try { VersionEnforcement.Apply(__instance.IsServer()); }
            catch (Exception ex) { RelayDiagnostics.Error("Could not apply 'Server - Require Same Version'.", ex); }
            try { ServerNotifications.OnServerStarted(__instance); }
            catch (Exception ex) { RelayDiagnostics.Error("Could not send the server start notification.", ex); }
        }
    }

    /// <summary>
    /// ZNet.Awake makes the game's routed RPC, on the server and in players' games alike;
    /// the admin settings channel is registered on it.
    /// </summary>
    [HarmonyPatch(typeof(ZNet), "Awake")]
    internal static class AdminSettingsRegistrationPatch
    {
        private static void Postfix()
        {
            try { AdminSettingsChannel.Register(); }
            catch (Exception ex) { RelayDiagnostics.Error("Could not register the admin settings channel.", ex); }
        }
    }

    /// <summary>The world has started: the start notice (once per world, whichever of Awake or Start comes first with the server known).</summary>
    [HarmonyPatch(typeof(Game), "Start")]
    internal static class GameStartPatch
    {
        private static void Postfix()
        {
            try
            {
                ServerRelay.RegisterRpc();
                ServerNotifications.OnServerStarted(ZNet.instance);
            }
            catch (Exception ex) { RelayDiagnostics.Error("Could not handle the world start.", ex); }
        }
    }

    /// <summary>The game closes: a clean shutdown of the world when this process runs it.</summary>
    [HarmonyPatch(typeof(Game), "Shutdown")]
    internal static class GameShutdownPatch
    {
        private static void Prefix()
        {
            try { ServerNotifications.OnServerShutdown(ZNet.instance); }
            catch (Exception ex) { RelayDiagnostics.Error("Could not handle the server shutdown.", ex); }
        }
    }

    /// <summary>A host going back to the menu closes its world cleanly.</summary>
    [HarmonyPatch(typeof(Game), "Logout")]
    internal static class GameLogoutPatch
    {
        private static void Prefix()
        {
            try { ServerNotifications.OnServerShutdown(ZNet.instance); }
            catch (Exception ex) { RelayDiagnostics.Error("Could not handle the logout.", ex); }
        }
    }

    /// <summary>The network shuts down: the clean-shutdown work, if Game did not do it already.</summary>
    [HarmonyPatch(typeof(ZNet), "Shutdown")]
    internal static class ZNetShutdownPatch
    {
        private static void Prefix(ZNet __instance)
        {
            try { ServerNotifications.OnServerShutdown(__instance); }
            catch (Exception ex) { RelayDiagnostics.Error("Could not handle the network shutdown.", ex); }
        }
    }

    /// <summary>A peer is dropped: its leave line, while the peer is still known.</summary>
    [HarmonyPatch(typeof(ZNet), "Disconnect")]
    internal static class ZNetDisconnectPatch
    {
        // __0: the peer, by position, so the stand-in's parameter name does not matter.
        private static void Prefix(ZNet __instance, ZNetPeer __0)
        {
            try { PlayerNotifications.OnPeerDisconnect(__instance, __0); }
            catch (Exception ex) { RelayDiagnostics.Error("Could not handle a player's disconnect.", ex); }
        }
    }
}
