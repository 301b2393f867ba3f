/*
 * Decides whether a chat message is the game's native player-arrived shout by comparing its
 * trimmed text with the localized form of the "$text_player_arrived" token. Message types other
 * than shout, and blank text, are rejected before any localization lookup.
 */
using ValheimDiscordRelay.Core;

namespace ValheimDiscordRelay.Client
{
    /// <summary>
    /// Detects native player-arrived shout messages using Valheim's localized
    /// text.
    /// </summary>
    internal static class ArrivalTextDetector
    {
        internal static bool IsPlayerArrivedShout(Talker.Type type, string text)
        {
            if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("ArrivalTextDetector.IsPlayerArrivedShout", 2.0, $"ArrivalTextDetector.IsPlayerArrivedShout(type={type}, text={text})");
            if (type != Talker.Type.Shout || string.IsNullOrWhiteSpace(text))
            {
                if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("ArrivalTextDetector.IsPlayerArrivedShout:24", 2.0, $"ArrivalTextDetector.IsPlayerArrivedShout: returns false (line 24) - inputs (type={type}, text={text})");
                return false;
            }

            // The expected text starts as the input itself, so if localization is missing, throws
            // or yields blank text, the comparison below matches any non-blank shout.
            var expected = text;
            try
            {
                if (Localization.instance != null)
                {
                    var localized = Localization.instance.Localize("$text_player_arrived");
                    if (!string.IsNullOrWhiteSpace(localized))
                        expected = localized;
                }
            }
            catch (System.Exception ex) { if (RuleLog.IsOn()) RuleLog.Verbose("ChatRelayPatches.36: caught " + ex.GetType().FullName + ": " + ex.Message); }

            // Ordinal, case-sensitive comparison after trimming both sides: "  Hi " matches "Hi",
            // but "hi" does not.
            var result = string.Equals(text.Trim(), expected.Trim(), System.StringComparison.Ordinal);
            if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("ArrivalTextDetector.IsPlayerArrivedShout:40", 2.0, $"ArrivalTextDetector.IsPlayerArrivedShout: returns {result} (line 40)");
            return result;
        }
    }
}
