namespace ValheimDiscordRelay.Report
{
    /// <summary>The look of the report window; the names are the values stored in the .cfg.</summary>
    internal enum ReportWindowStyle
    {
        Classic,
        Modern
    }
}
