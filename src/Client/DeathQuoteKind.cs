namespace ValheimDiscordRelay.Client
{
    /// <summary>
    /// The world hazards with their own quote bundle (DeathQuoteLists.For). The test hooks parse
    /// these names from the kind strings, so they are not the game's HitType names.
    /// </summary>
    internal enum DeathQuoteKind
    {
        Tree, Cart, Boat, Structure, Stalagmite, DrawBridge, Turret, Catapult, Impact, Swimming, AshlandsSea
    }
}
