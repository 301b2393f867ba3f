namespace ValheimDiscordRelay.Core
{
    /// <summary>
    /// Wire rules shared by the chat relay and the report packages.
    /// </summary>
    internal static class RelayProtocol
    {
        /// <summary>Normal chat and shouts have webhooks; whispers and pings are never relayed.</summary>
        internal static bool IsRelayedType(Talker.Type type)
        {
            return type == Talker.Type.Normal || type == Talker.Type.Shout;
        }

        /// <summary>
        /// Reads one string and cuts it to maxChars, so a sender cannot make this side keep an
        /// overlong text. Null reads as "". A cut never leaves half of a surrogate pair.
        /// </summary>
        internal static string ReadSafeString(ZPackage package, int maxChars)
        {
            string text = package.ReadString() ?? string.Empty;
            if (maxChars < 0) maxChars = 0;
            if (text.Length <= maxChars) return text;
            int cut = maxChars;
            if (cut > 0 && char.IsHighSurrogate(text[cut - 1])) cut--;
            return text.Substring(0, cut);
        }
    }
}
