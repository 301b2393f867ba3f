namespace ValheimDiscordRelay.Client
{
    /// <summary>
    /// Death lines for world hazards, with the player's name filled in.
    /// </summary>
    internal static class DeathQuotes
    {
        /// <summary>
        /// Hazards without a list of their own. Every line must read well with each lower-case
        /// phrase of DeathCauseNames.DescribeCause ("falling", "the edge of the world", ...).
        /// </summary>
        private static readonly QuotePool Environmental = new QuotePool(
            "{Player.name} died from {cause}.",
            "Cause of death for {Player.name}: {cause}.",
            "{Player.name} was undone by {cause}. Valhalla will have to wait.",
            "{Player.name} lost a fight with {cause}. There is no rematch, only a corpse run.");

        /// <summary>A line from the kind's own list.</summary>
        internal static string PickKind(string player, DeathQuoteKind kind)
        {
            return DeathQuoteLists.For(kind).Pick().Replace("{Player.name}", player);
        }

        /// <summary>A line naming the cause, for hazards without a list of their own.</summary>
        internal static string PickEnvironmental(string player, string causePhrase)
        {
            return Environmental.Pick().Replace("{Player.name}", player).Replace("{cause}", causePhrase);
        }
    }
}
