/*
 * Pairs a captured frame's file path with how long playback shows it. The constructor enforces a
 * non-blank path and a clamped hold time. WithAddedDuration makes a longer copy, and
 * CompareByFilePath orders frames by path.
 */
using System;

using ValheimDiscordRelay.Core;

namespace ValheimDiscordRelay.Client;

/// <summary>
/// One captured frame, as it will be held during playback. The hold time is clamped
/// between <see cref="FrameTiming.MinFrameDurationMs"/> and
/// <see cref="FrameTiming.MaxFrameDurationMs"/>.
/// </summary>
internal readonly struct StagedFrame
{
    internal StagedFrame(string filePath, int durationMs)
    {
        if (RuleLog.IsOn())
        {
            RuleLog.Every("" + nameof(StagedFrame) + "." + nameof(StagedFrame) + "", 2.0,
                "" + nameof(StagedFrame) + "." + nameof(StagedFrame) + "(filePath=" + filePath + ", durationMs=" + durationMs + ")");
        }

        // Null, empty and whitespace-only paths all throw. A default(StagedFrame) skips this
        // constructor, however, and so has a null path and a zero duration.
        if (string.IsNullOrWhiteSpace(filePath))
        {
            throw new ArgumentException("A staged frame needs a file path.", nameof(filePath));
        }

        FilePath = filePath;
        DurationMs = FrameTiming.ClampDurationMs(durationMs);
    }

    internal string FilePath
    {
        get;
    }

    internal int DurationMs
    {
        get;
    }

    /// <summary>
    /// The same capture, displayed for longer.
    /// </summary>
    internal StagedFrame WithAddedDuration(int extraMs)
    {
        if (RuleLog.IsOn())
        {
            RuleLog.Every("" + nameof(StagedFrame) + "." + nameof(WithAddedDuration) + "", 2.0,
                "" + nameof(StagedFrame) + "." + nameof(WithAddedDuration) + "(extraMs=" + extraMs + ")");
        }
        // Negative extra time is ignored, and the sum passes back through the constructor's clamp,
        // so 480 ms plus 50 ms gives 500 ms, not 530.
        var result = new StagedFrame(FilePath, DurationMs + Math.Max(0, extraMs));
        if (RuleLog.IsOn())
        {
            RuleLog.Every("" + nameof(StagedFrame) + "." + nameof(WithAddedDuration) + ":" + 36, 2.0,
                "" + nameof(StagedFrame) + "." + nameof(WithAddedDuration) + ": returns " + result + " (line 36)");
        }
        return result;
    }

    /// <summary>
    /// Orders frames by file path, ordinal and case-insensitive.
    /// </summary>
    internal static int CompareByFilePath(StagedFrame left, StagedFrame right)
    {
        if (RuleLog.IsOn())
        {
            RuleLog.Verbose("" + nameof(StagedFrame) + "." + nameof(CompareByFilePath) + "" + "(left=" + left + ", right=" + right + ")");
        }
        // Compares character by character, so frame10 sorts before frame2, and paths that differ
        // only in case compare equal. Durations play no part in the order.
        var result = string.Compare(left.FilePath, right.FilePath, StringComparison.OrdinalIgnoreCase);
        if (RuleLog.IsOn())
        {
            RuleLog.Verbose("" + nameof(StagedFrame) + "." + nameof(CompareByFilePath) + ": returns " + result + " (line 43)");
        }
        return result;
    }
}
