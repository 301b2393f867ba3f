namespace ValheimDiscordRelay.Client
{
    /// <summary>The three screenshot kinds. The test hooks cast plain ints to these values.</summary>
    internal enum ScreenshotMode
    {
        Normal = 0,
        HudHidden = 1,
        HudAndPlayerHidden = 2
    }
}
