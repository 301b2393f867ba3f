/*
 * Feeds the local player's health, damage and death events into the capture service, and hands
 * every camera update to DeathCamera. The SetHealth and Damage patches sit on Character and so
 * fire for every creature. All three player patches drop anything that isn't the local Player,
 * then reach CaptureService through ?. so nothing happens while the service is unset. The
 * SetHealth postfix and the OnDeath prefix both end in CheckLocalPlayerDeath and differ only in
 * the flag they pass. Exceptions in those three patches are reported through RelayDiagnostics
 * rather than thrown into the game's own methods.
 */
using HarmonyLib;
using KydlCore.Common;
using ValheimDiscordRelay.Core;

namespace ValheimDiscordRelay.Client
{
    [HarmonyPatch(typeof(Character), nameof(Character.SetHealth))]
    internal static class PlayerDeathStatePatch
    {
        /// <summary>
        /// As a postfix this runs after the new health is applied. It passes false where the
        /// OnDeath prefix passes true.
        /// </summary>
        private static void Postfix(Character __instance)
        {
            if (RuleLog.IsOn())
            {
                ModLog.Every("PlayerDeathStatePatch.Postfix", 2d, string.Format("PlayerDeathStatePatch.Postfix(__instance={0})", __instance));
            }
            try
            {
                Player player = __instance as Player;
                // The cast fails for non-player characters and the reference check drops other
                // players, leaving only the local character.
                if (player == null || player != Player.m_localPlayer)
                {
                    if (RuleLog.IsOn())
                    {
                        ModLog.Every("PlayerDeathStatePatch.Postfix:86", 2d, string.Format("PlayerDeathStatePatch.Postfix: returns (line 86) - inputs (__instance={0})", __instance));
                    }
                    return;
                }

                ValheimDiscordRelayPlugin.CaptureService?.CheckLocalPlayerDeath(player, false);
            }
            catch (System.Exception ex)
            {
                if (RuleLog.IsOn())
                {
                    RuleLog.Verbose("DeathDetectionPatches.93: caught " + ex.GetType().FullName + ": " + ex.Message);
                }
                RelayDiagnostics.Error("Could not process player death state.", ex);
            }
        }
    }

    [HarmonyPatch(typeof(Player), "OnDeath")]
    internal static class PlayerOnDeathPatch
    {
        /// <summary>
        /// As a prefix, this runs the death check before the body of Player.OnDeath.
        /// </summary>
        private static void Prefix(Player __instance)
        {
            if (RuleLog.IsOn())
            {
                ModLog.Every("PlayerOnDeathPatch.Prefix", 2d, string.Format("PlayerOnDeathPatch.Prefix(__instance={0})", __instance));
            }
            try
            {
                if (__instance == null || __instance != Player.m_localPlayer)
                {
                    if (RuleLog.IsOn())
                    {
                        ModLog.Every("PlayerOnDeathPatch.Prefix:109", 2d, string.Format("PlayerOnDeathPatch.Prefix: returns (line 109) - inputs (__instance={0})", __instance));
                    }
                    return;
                }

                ValheimDiscordRelayPlugin.CaptureService?.CheckLocalPlayerDeath(__instance, true);
            }
            catch (System.Exception ex)
            {
                if (RuleLog.IsOn())
                {
                    RuleLog.Verbose("DeathDetectionPatches.117: caught " + ex.GetType().FullName + ": " + ex.Message);
                }
                RelayDiagnostics.Error("Could not process Player.OnDeath.", ex);
            }
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    internal static class PlayerDamagePatch
    {
        /// <summary>
        /// Runs after Character.Damage has finished and passes the HitData on for the local player
        /// only.
        /// </summary>
        private static void Postfix(Character __instance, HitData hit)
        {
            if (RuleLog.IsOn())
            {
                ModLog.Every("PlayerDamagePatch.Postfix", 2d, string.Format("PlayerDamagePatch.Postfix(__instance={0}, hit={1})", __instance, hit));
            }
            try
            {
                Player player = __instance as Player;
                if (player == null || player != Player.m_localPlayer)
                {
                    if (RuleLog.IsOn())
                    {
                        ModLog.Every("PlayerDamagePatch.Postfix:130", 2d, string.Format("PlayerDamagePatch.Postfix: returns (line 130) - inputs (__instance={0}, hit={1})", __instance, hit));
                    }
                    return;
                }

                ValheimDiscordRelayPlugin.CaptureService?.RecordLocalPlayerHit(hit);
            }
            catch (System.Exception ex)
            {
                if (RuleLog.IsOn())
                {
                    RuleLog.Verbose("DeathDetectionPatches.141: caught " + ex.GetType().FullName + ": " + ex.Message);
                }
                RelayDiagnostics.Error("Could not track local player damage.", ex);
            }
        }
    }

    [HarmonyPatch(typeof(GameCamera), "UpdateCamera")]
    internal static class GameCameraDeathPatch
    {
        /// <summary>
        /// There is no filter or try block here: DeathCamera.Apply receives the camera after every
        /// UpdateCamera call.
        /// </summary>
        private static void Postfix(GameCamera __instance)
        {
            if (RuleLog.IsOn())
            {
                ModLog.Every("GameCameraDeathPatch.Postfix", 2d, string.Format("GameCameraDeathPatch.Postfix(__instance={0})", __instance));
            }
            DeathCamera.Apply(__instance);
        }
    }
}
