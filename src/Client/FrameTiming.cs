/*
 * Turns capture timestamps, in float seconds, into playback hold times and a measured capture
 * rate. ComputeDurationsMs holds each frame for the measured gap to the next capture, carries
 * rounding error forward and bounds every value with ClampDurationMs. FallbackDurationMs covers a
 * lone frame using the target rate. MeasureRate takes the span between the first and last
 * timestamps and hands the count and span to CaptureRate.
 */
using System;
using System.Collections.Generic;

using ValheimDiscordRelay.Core;

namespace ValheimDiscordRelay.Client;

/// <summary>
/// Measures what a clip actually captured, and how long each frame is held during playback.
/// </summary>
internal static class FrameTiming
{
    /// <summary>
    /// Every hold time produced here lies between MinFrameDurationMs and MaxFrameDurationMs
    /// inclusive, whatever the gap or target rate.
    /// </summary>
    internal const int MinFrameDurationMs = 20;

    internal const int MaxFrameDurationMs = 500;

    /// <summary>
    /// Allowed relative deviation from the configured target.
    /// </summary>
    internal const double CaptureRateTolerance = 0.25;

    private const double MillisecondsPerSecond = 1000.0;

    /// <summary>
    /// The per-frame hold times for a set of captures. Each frame is held until the next one
    /// was taken; the rounding remainder is carried into the next interval and every result
    /// is clamped. The last frame repeats its predecessor's hold time, or the target rate's
    /// interval when there is only one capture.
    /// </summary>
    internal static int[] ComputeDurationsMs(IReadOnlyList<float> captureTimes, int targetFps)
    {
        if (RuleLog.IsOn())
        {
            RuleLog.Every("" + nameof(FrameTiming) + "." + nameof(ComputeDurationsMs) + "", 2.0,
                "" + nameof(FrameTiming) + "." + nameof(ComputeDurationsMs) + "(captureTimes=" + captureTimes + ", targetFps=" + targetFps + ")");
        }

        if (captureTimes == null)
        {
            throw new ArgumentNullException(nameof(captureTimes));
        }

        // An empty list gives an empty array. A single capture skips the loop and gets only the
        // fallback.
        var count = captureTimes.Count;
        var durations = new int[count];
        if (count == 0)
        {
            if (RuleLog.IsOn())
            {
                RuleLog.Every("" + nameof(FrameTiming) + "." + nameof(ComputeDurationsMs) + ":" + 48, 2.0,
                    "" + nameof(FrameTiming) + "." + nameof(ComputeDurationsMs) + ": returns " + durations + " (line 48)");
            }
            return durations;
        }

        var intervalCount = count - 1;
        var carry = 0.0;
        for (var i = 0; i < intervalCount; i++)
        {
            // The gap is capped at the maximum before rounding, so one long stall does not leave a
            // large carry that stretches later frames. With gaps of 33.4 ms: 33.4 rounds to 33
            // with carry 0.4, then 33.8 rounds to 34 with carry -0.2, then 33.2 rounds to 33.
            var ideal = Math.Min(GapMilliseconds(captureTimes[i], captureTimes[i + 1]) + carry, MaxFrameDurationMs);
            var rounded = (int)Math.Round(ideal, MidpointRounding.AwayFromZero);
            // Carry is taken before the lower clamp, so a 10 ms gap is held for 20 ms without
            // shortening later frames; such bursts play longer than they were captured.
            carry = ideal - rounded;
            durations[i] = ClampDurationMs(rounded);
        }

        // The last slot, index count - 1, is never written by the loop. The value copied into it
        // is already clamped.
        durations[intervalCount] = count > 1 ? durations[intervalCount - 1] : FallbackDurationMs(targetFps);
        var result = durations;
        if (RuleLog.IsOn())
        {
            RuleLog.Every("" + nameof(FrameTiming) + "." + nameof(ComputeDurationsMs) + ":" + 66, 2.0,
                "" + nameof(FrameTiming) + "." + nameof(ComputeDurationsMs) + ": returns " + result + " (line 66)");
        }
        return result;
    }

    /// <summary>
    /// The hold time for a frame at the configured rate, used when there is nothing later
    /// to measure against.
    /// </summary>
    internal static int FallbackDurationMs(int targetFps)
    {
        if (RuleLog.IsOn())
        {
            RuleLog.Every("" + nameof(FrameTiming) + "." + nameof(FallbackDurationMs) + "", 2.0,
                "" + nameof(FrameTiming) + "." + nameof(FallbackDurationMs) + "(targetFps=" + targetFps + ")");
        }
        // Zero or negative rates are treated as 1 fps. At 30 fps, 1000 / 30 = 33.33 rounds to 33.
        // At 60 fps, 16.67 rounds to 17 and is raised to 20. At 1 fps, 1000 is cut to 500.
        var fps = Math.Max(1, targetFps);
        var result = ClampDurationMs((int)Math.Round(MillisecondsPerSecond / fps, MidpointRounding.AwayFromZero));
        if (RuleLog.IsOn())
        {
            RuleLog.Every("" + nameof(FrameTiming) + "." + nameof(FallbackDurationMs) + ":" + 74, 2.0,
                "" + nameof(FrameTiming) + "." + nameof(FallbackDurationMs) + ": returns " + result + " (line 74)");
        }
        return result;
    }

    internal static int ClampDurationMs(int durationMs)
    {
        if (RuleLog.IsOn())
        {
            RuleLog.Every("" + nameof(FrameTiming) + "." + nameof(ClampDurationMs) + "", 2.0,
                "" + nameof(FrameTiming) + "." + nameof(ClampDurationMs) + "(durationMs=" + durationMs + ")");
        }
        var result = Math.Min(MaxFrameDurationMs, Math.Max(MinFrameDurationMs, durationMs));
        if (RuleLog.IsOn())
        {
            RuleLog.Every("" + nameof(FrameTiming) + "." + nameof(ClampDurationMs) + ":" + 81, 2.0,
                "" + nameof(FrameTiming) + "." + nameof(ClampDurationMs) + ": returns " + result + " (line 81)");
        }
        return result;
    }

    internal static CaptureRate MeasureRate(IReadOnlyList<float> captureTimes, int targetFps)
    {
        if (RuleLog.IsOn())
        {
            RuleLog.Every("" + nameof(FrameTiming) + "." + nameof(MeasureRate) + "", 2.0,
                "" + nameof(FrameTiming) + "." + nameof(MeasureRate) + "(captureTimes=" + captureTimes + ", targetFps=" + targetFps + ")");
        }

        if (captureTimes == null)
        {
            throw new ArgumentNullException(nameof(captureTimes));
        }

        var count = captureTimes.Count;
        // Fewer than two captures, or a last timestamp not after the first, gives a zero span,
        // which CaptureRate reports as 0 fps. For 31 captures over 1.0 s, CaptureRate yields 30
        // fps because it counts intervals rather than frames.
        var spanSeconds = count > 1 ? GapMilliseconds(captureTimes[0], captureTimes[count - 1]) / MillisecondsPerSecond : 0.0;
        var result = new CaptureRate(count, spanSeconds, targetFps);
        if (RuleLog.IsOn())
        {
            RuleLog.Every("" + nameof(FrameTiming) + "." + nameof(MeasureRate) + ":" + 98, 2.0,
                "" + nameof(FrameTiming) + "." + nameof(MeasureRate) + ": returns " + result + " (line 98)");
        }
        return result;
    }

    private static double GapMilliseconds(float earlier, float later)
    {
        if (RuleLog.IsOn())
        {
            RuleLog.Every("" + nameof(FrameTiming) + "." + nameof(GapMilliseconds) + "", 2.0,
                "" + nameof(FrameTiming) + "." + nameof(GapMilliseconds) + "(earlier=" + earlier + ", later=" + later + ")");
        }
        // Both floats widen to double before subtracting, so the difference and its scaling to
        // milliseconds happen at double precision.
        var gap = ((double)later - (double)earlier) * MillisecondsPerSecond;
        // A clock that stepped backwards would otherwise produce a negative hold time.
        var result = gap > 0.0 ? gap : 0.0;
        if (RuleLog.IsOn())
        {
            RuleLog.Every("" + nameof(FrameTiming) + "." + nameof(GapMilliseconds) + ":" + 106, 2.0,
                "" + nameof(FrameTiming) + "." + nameof(GapMilliseconds) + ": returns " + result + " (line 106)");
        }
        return result;
    }
}
