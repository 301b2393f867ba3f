namespace ValheimDiscordRelay.Server
{
    /// <summary>
    /// The webhook username for relayed chat ([Chat] Server - Name Display): "Bjorn",
    /// "Bjorn [2]" for the second of two same-named players, or "Bjorn [5678]" from the last
    /// 4 digits of the platform id.
    /// </summary>
    internal enum NameDisplayMode
    {
        NameOnly,
        NameWithNumber,
        NameWithIdSuffix
    }
}
