using System;
using System.Globalization;

using ValheimDiscordRelay.Core;

namespace ValheimDiscordRelay.Client;

/// <summary>
/// What a clip actually captured, as opposed to what was asked of the game.
/// </summary>
internal readonly struct CaptureRate
{
    internal CaptureRate(int frameCount, double spanSeconds, int targetFps)
    {
        if (RuleLog.IsOn())
        {
            RuleLog.Every("" + nameof(CaptureRate) + "." + nameof(CaptureRate) + "", 2.0,
                "" + nameof(CaptureRate) + "." + nameof(CaptureRate) + "(frameCount=" + frameCount + ", spanSeconds=" + spanSeconds + ", targetFps=" + targetFps + ")");
        }
        // Negative counts and spans become 0. The target is kept as given and may be 0 or
        // negative.
        FrameCount = Math.Max(0, frameCount);
        SpanSeconds = Math.Max(0.0, spanSeconds);
        TargetFps = targetFps;
    }

    internal int FrameCount
    {
        get;
    }

    internal double SpanSeconds
    {
        get;
    }

    internal int TargetFps
    {
        get;
    }

    /// <summary>
    /// The number of capture intervals (one fewer than the frame count) over the span.
    /// 0 when there is nothing to measure.
    /// </summary>
    internal double EffectiveFps
    {
        get
        {
            // This counts intervals, not frames: 31 captures over 1.0 s give 30 fps.
            return FrameCount > 1 && SpanSeconds > 0.0 ? (FrameCount - 1) / SpanSeconds : 0.0;
        }
    }

    /// <summary>
    /// Effective rate over the target.
    /// </summary>
    internal double ShareOfTarget
    {
        get
        {
            // Example: an effective 24 fps against a target of 30 gives 0.8. A target that is not
            // positive gives 0.
            return TargetFps > 0 ? EffectiveFps / TargetFps : 0.0;
        }
    }

    public override string ToString()
    {
        if (RuleLog.IsOn())
        {
            RuleLog.Every("" + nameof(CaptureRate) + "." + nameof(ToString) + "", 2.0,
                "" + nameof(CaptureRate) + "." + nameof(ToString) + ": " + FrameCount + " frame(s) over " + SpanSeconds + " s");
        }
        // The invariant culture keeps '.' as the decimal point, e.g. "31 frames over 1.00 s = 30.0
        // fps (target 30 fps)".
        return FrameCount.ToString(CultureInfo.InvariantCulture) + " frames over " + SpanSeconds.ToString("0.00", CultureInfo.InvariantCulture) + " s = " + EffectiveFps.ToString("0.0", CultureInfo.InvariantCulture) + " fps (target " + TargetFps.ToString(CultureInfo.InvariantCulture) + " fps)";
    }
}
