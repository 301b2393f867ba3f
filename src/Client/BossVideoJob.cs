using System.Collections.Generic;

namespace ValheimDiscordRelay.Client
{
    /// <summary>
    /// A boss death video ready for encoding: its staged frames and where it goes. Handed from
    /// the main thread to the worker that encodes and uploads it.
    /// </summary>
    internal sealed class BossVideoJob
    {
        internal string BossName;
        internal string WebhookUrl;
        internal string Username;
        internal string AvatarUrl;
        internal List<StagedFrame> Frames;
        /// <summary>The boss announcement this video belongs to (BossKillTracker).</summary>
        internal string AnnounceKey;
        /// <summary>0 for this game's own boss; otherwise the game that asked for the video.</summary>
        internal long RemoteOwner;
    }
}
