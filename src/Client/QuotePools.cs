using System;
using System.Collections.Generic;
using ValheimDiscordRelay.Core;

namespace ValheimDiscordRelay.Client
{
    // The lists a death-cause message quotes from, and how one is picked.

    /// <summary>
    /// Maps each kind of death to the list its death-cause message quotes from.
    /// </summary>
    internal static class DeathQuoteLists
    {
        /// <summary>
        /// Any kind without a case here throws, so each new DeathQuoteKind member needs a case of
        /// its own.
        /// </summary>
        internal static QuotePool For(DeathQuoteKind kind)
        {
            if (RuleLog.IsOn()) { RuleLog.Every("DeathQuoteLists.For", 2.0, $"DeathQuoteLists.For(kind={kind})"); }
            switch (kind)
            {
                case DeathQuoteKind.Tree:      { var __r = CrushQuotes.Tree; if (RuleLog.IsOn()) { RuleLog.Every("DeathQuoteLists.For:22", 2.0, $"DeathQuoteLists.For: returns {__r} (line 22)"); } return __r; }
                case DeathQuoteKind.Cart:      { var __r = CrushQuotes.Cart; if (RuleLog.IsOn()) { RuleLog.Every("DeathQuoteLists.For:23", 2.0, $"DeathQuoteLists.For: returns {__r} (line 23)"); } return __r; }
                case DeathQuoteKind.Boat:      { var __r = CrushQuotes.Boat; if (RuleLog.IsOn()) { RuleLog.Every("DeathQuoteLists.For:24", 2.0, $"DeathQuoteLists.For: returns {__r} (line 24)"); } return __r; }
                case DeathQuoteKind.Structure: { var __r = CrushQuotes.Structure; if (RuleLog.IsOn()) { RuleLog.Every("DeathQuoteLists.For:25", 2.0, $"DeathQuoteLists.For: returns {__r} (line 25)"); } return __r; }
                case DeathQuoteKind.Stalagmite:{ var __r = CrushQuotes.Stalagmite; if (RuleLog.IsOn()) { RuleLog.Every("DeathQuoteLists.For:26", 2.0, $"DeathQuoteLists.For: returns {__r} (line 26)"); } return __r; }
                case DeathQuoteKind.DrawBridge:{ var __r = CrushQuotes.DrawBridge; if (RuleLog.IsOn()) { RuleLog.Every("DeathQuoteLists.For:27", 2.0, $"DeathQuoteLists.For: returns {__r} (line 27)"); } return __r; }
                case DeathQuoteKind.Turret:    { var __r = CrushQuotes.Turret; if (RuleLog.IsOn()) { RuleLog.Every("DeathQuoteLists.For:28", 2.0, $"DeathQuoteLists.For: returns {__r} (line 28)"); } return __r; }
                case DeathQuoteKind.Catapult:  { var __r = CrushQuotes.Catapult; if (RuleLog.IsOn()) { RuleLog.Every("DeathQuoteLists.For:29", 2.0, $"DeathQuoteLists.For: returns {__r} (line 29)"); } return __r; }
                case DeathQuoteKind.Impact:    { var __r = CrushQuotes.Impact; if (RuleLog.IsOn()) { RuleLog.Every("DeathQuoteLists.For:30", 2.0, $"DeathQuoteLists.For: returns {__r} (line 30)"); } return __r; }
                // The water lists are static readonly fields, so every caller gets the same pool
                // and shares its memory of recent picks.
                case DeathQuoteKind.Swimming:  { var __r = WaterQuotes.Swimming; if (RuleLog.IsOn()) { RuleLog.Every("DeathQuoteLists.For:31", 2.0, $"DeathQuoteLists.For: returns {__r} (line 31)"); } return __r; }
                case DeathQuoteKind.AshlandsSea:{ var __r = WaterQuotes.AshlandsSea; if (RuleLog.IsOn()) { RuleLog.Every("DeathQuoteLists.For:32", 2.0, $"DeathQuoteLists.For: returns {__r} (line 32)"); } return __r; }
                default: throw new ArgumentOutOfRangeException(nameof(kind), kind, "No quote list for this kind of death.");
            }
        }
    }

    /// <summary>
    /// One list of quotes, picked from so that the same one does not come up over
    /// and over. Picks share one random source under a lock.
    /// </summary>
    internal sealed class QuotePool
    {
        /// <summary>
        /// The seed comes from a fresh Guid rather than the clock, so this source does not share a
        /// seed with a Random created at about the same moment.
        /// </summary>
        private static readonly Random Rng = new Random(Guid.NewGuid().GetHashCode());
        private static readonly object RngLock = new object();

        private readonly string[] _quotes;
        private readonly RecentPicker _recent = new RecentPicker();

        internal QuotePool(params string[] quotes)
        {
            if (RuleLog.IsOn()) { RuleLog.Verbose($"QuotePool.QuotePool: _quotes={_quotes}"); }
            if (quotes == null || quotes.Length == 0)
            {
                throw new ArgumentException("A quote pool needs at least one quote.", nameof(quotes));
            }
            // The array is kept as passed, not copied, so changing the caller's array changes the
            // pool.
            _quotes = quotes;
        }

        /// <summary>Every quote in the pool, in order, untemplated.</summary>
        internal IReadOnlyList<string> Quotes { get { return _quotes; } }

        /// <summary>Picks one quote, avoiding the most recent few.</summary>
        internal string Pick()
        {
            if (RuleLog.IsOn()) { RuleLog.Every("QuotePool.Pick", 2.0, $"QuotePool.Pick: _quotes={_quotes}, _recent={_recent}"); }
            // System.Random and this pool's queue are not thread-safe. One lock covers both the
            // shared source and the recent-pick update.
            lock (RngLock)
            {
                { var __r = _quotes[_recent.Next(_quotes.Length, Rng)]; if (RuleLog.IsOn()) { RuleLog.Every("QuotePool.Pick:40", 2.0, $"QuotePool.Pick: returns {__r} (line 40)"); } return __r; }
            }
        }
    }

    /// <summary>
    /// Picks indexes into a list while keeping the most recent picks from
    /// repeating.
    /// </summary>
    internal sealed class RecentPicker
    {
        /// <summary>
        /// How many of the most recent picks a fresh one is kept out of. Capped at
        /// one below the pool size, so a small pool cannot starve.
        /// </summary>
        internal const int Window = 7;

        private readonly Queue<int> _recent = new Queue<int>();

        /// <summary>Picks an index from 0 (inclusive) to count (exclusive).</summary>
        internal int Next(int count, Random random)
        {
            if (RuleLog.IsOn()) { RuleLog.Every("RecentPicker.Next", 2.0, $"RecentPicker.Next(count={count}, random={random})"); }
            // Zero or fewer entries would leave nothing to index.
            if (count <= 0) { throw new ArgumentOutOfRangeException(nameof(count), "A list needs at least one entry."); }
            // A single entry is always index 0. This path leaves the queue and the random source
            // untouched.
            if (count == 1)
            {
                if (RuleLog.IsOn()) { RuleLog.Every("RecentPicker.Next:30", 2.0, $"RecentPicker.Next: returns 0 (line 30) - inputs (count={count}, random={random})"); }
                return 0;
            }

            // Keeping at most count - 1 indexes out leaves at least one candidate. With 15 entries
            // the window is 7 and 8 remain; with 3 entries it is 2 and 1 remains.
            var window = Math.Min(Window, count - 1);
            // Trimming before the scan keeps the excluded set within the window even if count is
            // smaller than on an earlier call.
            while (_recent.Count > window) { _recent.Dequeue(); }

            var candidates = new List<int>(count);
            for (var i = 0; i < count; i++)
            {
                if (!_recent.Contains(i)) { candidates.Add(i); }
            }

            // candidates is never empty here, because the window is at most count - 1.
            var pick = candidates[random.Next(candidates.Count)];
            _recent.Enqueue(pick);
            // Only the newest picks stay; the oldest drops out first.
            while (_recent.Count > window) { _recent.Dequeue(); }
            { var __r = pick; if (RuleLog.IsOn()) { RuleLog.Every("RecentPicker.Next:48", 2.0, $"RecentPicker.Next: returns {__r} (line 48)"); } return __r; }
        }
    }
}
