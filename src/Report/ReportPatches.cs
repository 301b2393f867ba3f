using HarmonyLib;
using UnityEngine;

namespace ValheimDiscordRelay.Report
{
    // Creature deaths are handed to ReportTracker. The window itself registers its RPCs from
    // Game.Start and, while open, keeps the game from reading input.

    /// <summary>A creature death, passed on to the report tracker.</summary>
    [HarmonyPatch(typeof(Character), "OnDeath")]
    internal static class ReportCharacterDeathPatch
    {
        /// <summary>
        /// A throw from a prefix would stop OnDeath itself, so tracker failures are caught and
        /// logged here.
        /// </summary>
        private static void Prefix(Character __instance)
        {
            try
            {
                ReportTracker.OnNativeDeath(__instance);
            }
            catch (System.Exception ex)
            {
                RelayDiagnostics.Error("[Report] Could not process a creature death.", ex);
            }
        }
    }

    /// <summary>Registers the weekly-report RPCs when the game starts.</summary>
    [HarmonyPatch(typeof(Game), "Start")]
    internal static class ReportWindowRpcRegistrationPatch
    {
        private static void Postfix()
        {
            try
            {
                // Game.Start can run more than once, and Register skips an RPC instance it has
                // already used.
                ReportWindowRpc.Register();
            }
            catch (System.Exception ex)
            {
                RelayDiagnostics.Error("[Report] Could not register the report window RPC.", ex);
            }
        }
    }

    /// <summary>
    /// Stops the player controller from reading keys or mouse buttons while the window is open.
    /// </summary>
    [HarmonyPatch(typeof(PlayerController), "TakeInput")]
    internal static class ReportWindowBlockControllerPatch
    {
        /// <summary>
        /// The original method still runs, and only its result is overridden while the window is
        /// open.
        /// </summary>
        private static void Postfix(ref bool __result)
        {
            if (ReportWindow.IsOpen)
            {
                __result = false;
            }
        }
    }

    /// <summary>Stops the player from reading keys or mouse buttons while the window is open.</summary>
    [HarmonyPatch(typeof(Player), "TakeInput")]
    internal static class ReportWindowBlockPlayerPatch
    {
        private static void Postfix(ref bool __result)
        {
            if (ReportWindow.IsOpen)
            {
                __result = false;
            }
        }
    }

    /// <summary>
    /// Keeps the cursor free while the window is open. GameCamera decides the cursor lock every
    /// Update, so that is skipped while the window is open.
    /// </summary>
    [HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
    internal static class ReportWindowCursorPatch
    {
        private static bool Prefix()
        {
            if (!ReportWindow.IsOpen) return true;

            // This is reapplied each frame while the window is open, because the skipped method is
            // what would otherwise set the lock.
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            return false;
        }
    }

    /// <summary>Lets Escape close the report window instead of reaching the menu.</summary>
    [HarmonyPatch(typeof(Menu), "Update")]
    internal static class ReportWindowEscapePatch
    {
        private static bool Prefix()
        {
            if (!ReportWindow.IsOpen) return true;

            // Menu.Update is skipped only on the frame Escape closes the window, so the same key
            // press does not also open the menu.
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                ReportWindow.Close();
                return false;
            }
            return true;
        }
    }

    /// <summary>Stops the mouse wheel from zooming the world through the window.</summary>
    [HarmonyPatch(typeof(ZInput), nameof(ZInput.GetMouseScrollWheel))]
    internal static class ReportWindowScrollPatch
    {
        private static void Postfix(ref float __result)
        {
            if (ReportWindow.IsOpen)
            {
                // Every caller of GetMouseScrollWheel reads zero while the window is open, not
                // only the camera.
                __result = 0f;
            }
        }
    }
}
