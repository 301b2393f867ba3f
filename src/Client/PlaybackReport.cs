using System;

using ValheimDiscordRelay.Core;

namespace ValheimDiscordRelay.Client;

/// <summary>
/// What a finished clip will do when it is played, as opposed to what was captured.
/// <see cref="PlaybackToFootageRatio"/> is 1.0 for a clip that plays as it happened.
/// </summary>
internal readonly struct PlaybackReport
{
    internal PlaybackReport(CaptureRate rate, long playbackMs)
    {
        if (RuleLog.IsOn())
        {
            RuleLog.Every("" + nameof(PlaybackReport) + "." + nameof(PlaybackReport) + "", 2.0,
                "" + nameof(PlaybackReport) + "." + nameof(PlaybackReport) + "(rate=" + rate + ", playbackMs=" + playbackMs + ")");
        }

        Rate = rate;
        PlaybackMs = playbackMs;
    }

    internal CaptureRate Rate
    {
        get;
    }

    /// <summary>
    /// The sum of every frame's hold time, i.e. how long the clip runs when played back.
    /// </summary>
    internal long PlaybackMs
    {
        get;
    }

    /// <summary>
    /// Playback duration over captured duration. 1.0 is correct; above that the clip is
    /// slow-motion, below it fast-forward.
    /// </summary>
    internal double PlaybackToFootageRatio
    {
        get
        {
            // A zero span, meaning fewer than two captures or all taken at one instant, yields 0
            // instead of dividing by zero. Example: 2600 ms of playback over a 2.0 s span gives
            // 1.3.
            return Rate.SpanSeconds <= 0.0 ? 0.0 : PlaybackMs / 1000.0 / Rate.SpanSeconds;
        }
    }

    internal bool PlaysInRealTime(double tolerance)
    {
        if (RuleLog.IsOn())
        {
            RuleLog.Verbose("" + nameof(PlaybackReport) + "." + nameof(PlaysInRealTime) + "(tolerance=" + tolerance + ")");
        }
        var ratio = PlaybackToFootageRatio;
        // The ratio > 0 test means a clip with no measurable span never counts as real time,
        // whatever the tolerance. With 0.25, ratios from 0.75 to 1.25 pass.
        var result = ratio > 0.0 && Math.Abs(ratio - 1.0) <= tolerance;
        if (RuleLog.IsOn())
        {
            RuleLog.Verbose("" + nameof(PlaybackReport) + "." + nameof(PlaysInRealTime) + ": returns " + result + " (line 45)");
        }
        return result;
    }

    internal bool CapturedAtLeast(double minimumShare)
    {
        if (RuleLog.IsOn())
        {
            RuleLog.Verbose("" + nameof(PlaybackReport) + "." + nameof(CapturedAtLeast) + "(minimumShare=" + minimumShare + ")");
        }
        // ShareOfTarget is 0 when the target is not positive or nothing could be measured, so any
        // positive minimum then fails.
        var result = Rate.ShareOfTarget >= minimumShare;
        if (RuleLog.IsOn())
        {
            RuleLog.Verbose("" + nameof(PlaybackReport) + "." + nameof(CapturedAtLeast) + ": returns " + result + " (line 56)");
        }
        return result;
    }
}
