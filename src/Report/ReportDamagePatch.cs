using HarmonyLib;

namespace ValheimDiscordRelay.Report
{
    /// <summary>
    /// Wraps the damage the owner of a creature applies, so ReportTracker reads its health before
    /// and after each hit.
    /// </summary>
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class ReportDamagePatch
    {
        private static void Prefix(Character __instance, HitData hit)
        {
            try
            {
                ReportTracker.BeginDamage(__instance, hit);
            }
            catch (System.Exception ex)
            {
                RelayDiagnostics.Error("[Report] Could not start tracking a hit.", ex);
            }
        }

        private static void Postfix(Character __instance)
        {
            try
            {
                ReportTracker.EndDamage(__instance);
            }
            catch (System.Exception ex)
            {
                RelayDiagnostics.Error("[Report] Could not track a hit.", ex);
            }
        }
    }
}
