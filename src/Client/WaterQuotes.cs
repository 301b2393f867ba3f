/*
 * Holds the two water-death quote pools that DeathQuoteLists.For returns for the Swimming and
 * AshlandsSea kinds. Each pool is built once, when WaterQuotes is first touched, and keeps its own
 * RecentPicker, so repeats are avoided per pool while both share QuotePool's locked random source.
 * The {Player.name} placeholder is left untemplated here. If either list were empty, the QuotePool
 * constructor would throw during static initialisation, and any use of WaterQuotes would then fail
 * with a TypeInitializationException.
 */
namespace ValheimDiscordRelay.Client
{
    // Quotes for drowning while swimming and for being boiled by the Ashlands sea.
    internal static class WaterQuotes
    {
        /// <summary>
        /// With 15 quotes, the avoidance window is Min(7, 15 - 1) = 7, so each Pick chooses among
        /// the 8 quotes not used in the last seven picks from this pool.
        /// </summary>
        internal static readonly QuotePool Swimming = new QuotePool(
            "{Player.name} has drowned. The Viking who conquered kingdoms was beaten by a puddle with ambition.",
            "{Player.name} went for a swim and did not come back up. Reviews were mixed.",
            "{Player.name} ran out of stamina and out of ocean. Mostly out of ocean.",
            "The sea has claimed {Player.name}. Njord accepts the offering, uninvited.",
            "{Player.name} has discovered that armour and swimming are not friends.",
            "{Player.name} has been defeated by water. Plain, ordinary, wet water.",
            "{Player.name} has gone for a long, deep swim. Please send flowers to the nearest shore.",
            "{Player.name} has sunk like a stone. A very heavy, very well-geared stone.",
            "{Player.name} has learned that Vikings are excellent sailors and terrible swimmers.",
            "{Player.name} has drowned. The longship was right there. It was right there.",
            "{Player.name} tried to swim for it. The distance won.",
            "{Player.name} has gone under for the last time. The fish are not sorry.",
            "{Player.name} ran out of breath long before running out of ocean.",
            "{Player.name} has been taken by the deep. It was very polite about it, and very wet.",
            "{Player.name} has proved that water is, in fact, wet and fatal.");

        /// <summary>
        /// Also 15 quotes, so the same seven-pick window applies, tracked separately from the
        /// Swimming pool.
        /// </summary>
        internal static readonly QuotePool AshlandsSea = new QuotePool(
            "{Player.name} has been boiled alive in the Ashlands sea. Nobody ordered soup.",
            "{Player.name} went for a swim in the Ashlands. The water was not at a comfortable temperature.",
            "{Player.name} has been cooked by the Ashlands ocean. Medium rare, then well done.",
            "The Ashlands sea has claimed {Player.name}. It was a warm welcome. Far too warm.",
            "{Player.name} has learned that a hot spring and a boiling ocean are not the same thing.",
            "{Player.name} dipped a toe in the Ashlands water. Then the rest of them.",
            "{Player.name} has been simmered to perfection by the Ashlands sea.",
            "{Player.name} has been defeated by water that should not be this hot.",
            "{Player.name} was boiled in the Ashlands. Surtr's hospitality has no cold side.",
            "{Player.name} jumped into the Ashlands water. The water jumped back, scalding.",
            "{Player.name} has gone from adventurer to stew. The Ashlands sea is very proud of the recipe.",
            "{Player.name} has been poached by the Ashlands ocean. No eggs were involved.",
            "Swimming in the Ashlands is not recommended. {Player.name} has confirmed this the hard way.",
            "{Player.name} has been undone by an ocean that was already on the boil.",
            "The Ashlands sea has taken {Player.name}. It was hot, it was fast, and it was entirely avoidable.");
    }
}
