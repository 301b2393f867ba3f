/*
 * Builds a boss-kill announcement by taking a template from a five-line pool and putting the boss
 * name in place of its {Boss} token.
 */
using ValheimDiscordRelay.Core;
namespace ValheimDiscordRelay.Server
{
    internal static class BossShoutQuotes
    {
        internal static readonly Client.QuotePool Pool = new Client.QuotePool(new[]
        {
            "{Boss} has fallen!",
            "{Boss} has been slain. The ground is a little quieter now.",
            "{Boss} is dead. Odin nods, slowly.",
            "{Boss} has been defeated! Time for a feast.",
            "The mighty {Boss} has met its end. Skål!",
        });

        internal static string Pick(string boss)
        {
            if (RuleLog.IsOn()) RuleLog.Every("BossShoutQuotes.Pick", 2, "BossShoutQuotes.Pick(boss=" + boss + ")");
            // Every {Boss} occurrence is replaced, so "{Boss} has fallen!" with boss "Moder"
            // becomes "Moder has fallen!".
            string __result = Pool.Pick().Replace("{Boss}", boss);
            // Throttled to one log line per key every 2 seconds, under a key separate from the
            // entry line's.
            if (RuleLog.IsOn()) RuleLog.Every("BossShoutQuotes.Pick:23", 2, "BossShoutQuotes.Pick: returns " + __result + " (line 23)");
            return __result;
        }
    }
}
