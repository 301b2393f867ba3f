/*
 * Hooks Valheim's character damage, character death and game start through Harmony and forwards
 * each event to BossKillTracker or BossVideoRpc. Damage is bracketed: the prefix passes the
 * incoming HitData to BeginDamage before the native method runs, and the postfix calls EndDamage
 * after it, so the tracker sees both sides of one damage call. Every hook catches any exception
 * and reports it through RelayDiagnostics rather than letting it reach the game's own method.
 */
using System;
using HarmonyLib;
using ValheimDiscordRelay.Core;

namespace ValheimDiscordRelay.Client
{
    /// <summary>
    /// Captures every native HitData before Valheim resolves the damage.
    /// </summary>
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class BossDamagePatch
    {
        /// <summary>
        /// The prefix returns void, so native RPC_Damage always runs afterwards, even when starting
        /// the tracking fails.
        /// </summary>
        private static void Prefix(Character __instance, HitData hit)
        {
            if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("BossDamagePatch.Prefix", 2.0, $"BossDamagePatch.Prefix(__instance={__instance}, hit={hit})");
            try
            {
                BossKillTracker.BeginDamage(__instance, hit);
            }
            catch (Exception ex) { if (RuleLog.IsOn()) RuleLog.Verbose("BossKillPatches.26: caught " + ex.GetType().FullName + ": " + ex.Message);
                RelayDiagnostics.Error("Could not start boss damage tracking.", ex);
            }
        }

        /// <summary>
        /// Paired with the prefix above for the same character, this closes the tracking that
        /// BeginDamage opened once the native damage has been applied.
        /// </summary>
        private static void Postfix(Character __instance)
        {
            if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("BossDamagePatch.Postfix", 2.0, $"BossDamagePatch.Postfix(__instance={__instance})");
            try
            {
                BossKillTracker.EndDamage(__instance);
            }
            catch (Exception ex) { if (RuleLog.IsOn()) RuleLog.Verbose("BossKillPatches.40: caught " + ex.GetType().FullName + ": " + ex.Message);
                RelayDiagnostics.Error("Could not track boss damage.", ex);
            }
        }
    }

    [HarmonyPatch(typeof(Character), "OnDeath")]
    internal static class BossOnDeathPatch
    {
        /// <summary>
        /// Runs before native OnDeath, so the tracker sees the character before the game's own
        /// death handling executes.
        /// </summary>
        private static void Prefix(Character __instance)
        {
            if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("BossOnDeathPatch.Prefix", 2.0, $"BossOnDeathPatch.Prefix(__instance={__instance})");
            try
            {
                BossKillTracker.OnNativeDeath(__instance);
            }
            catch (Exception ex) { if (RuleLog.IsOn()) RuleLog.Verbose("BossKillPatches.61: caught " + ex.GetType().FullName + ": " + ex.Message);
                RelayDiagnostics.Error("Could not process boss death.", ex);
            }
        }
    }

    [HarmonyPatch(typeof(Game), "Start")]
    internal static class BossVideoRpcRegistrationPatch
    {
        /// <summary>
        /// Registration happens each time Game.Start completes. The log records whether
        /// ZRoutedRpc.instance existed at that moment.
        /// </summary>
        private static void Postfix()
        {
            if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("BossVideoRpcRegistrationPatch.Postfix", 2.0, $"BossVideoRpcRegistrationPatch.Postfix: ZRoutedRpc present={(ZRoutedRpc.instance != null)}");
            try
            {
                BossVideoRpc.Register();
            }
            catch (Exception ex) { if (RuleLog.IsOn()) RuleLog.Verbose("BossVideoRpcRegistrationPatch.21: caught " + ex.GetType().FullName + ": " + ex.Message);
                RelayDiagnostics.Error("Could not register the boss video RPCs.", ex);
            }
        }
    }
}
