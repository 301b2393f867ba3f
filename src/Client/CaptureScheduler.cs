/*
 * Paces frame captures onto a fixed time grid at the target rate and caps how many captures are
 * pending at once. The caller passes the current time in seconds to TryBegin on each rendered
 * frame. A true result reserves a slot, and End must release it later, because a slot that is
 * never released keeps counting against the cap. Restart drops the grid so that the next accepted
 * capture anchors a new one, while pending slots stay counted.
 */
using System;

using ValheimDiscordRelay.Core;

namespace ValheimDiscordRelay.Client;

/// <summary>
/// Decides, for each rendered frame, whether a capture is due on a fixed grid derived from
/// the target frame rate, and limits how many captures may be in flight at once.
/// </summary>
internal sealed class CaptureScheduler
{
    internal const int DefaultMaxInFlight = 3;

    /// <summary>
    /// Half a millisecond of earliness is forgiven, so a frame at 5.0996 s still counts as due for
    /// a 5.1 s slot.
    /// </summary>
    private const double SlotToleranceSeconds = 0.0005;

    private readonly int _maxInFlight;

    /// <summary>
    /// Time of the next grid slot in seconds; it is only read once _started is set.
    /// </summary>
    private double _nextDueSeconds;

    private bool _started;

    private int _inFlight;

    internal CaptureScheduler(int maxInFlight = DefaultMaxInFlight)
    {
        if (RuleLog.IsOn())
        {
            RuleLog.Verbose("" + nameof(CaptureScheduler) + "." + nameof(CaptureScheduler) + "(maxInFlight=" + maxInFlight + ")");
        }
        // Zero or a negative value would block every capture, since TryBegin refuses whenever the
        // in-flight count reaches the limit.
        if (maxInFlight < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(maxInFlight), maxInFlight, "At least one capture must be allowed.");
        }
        _maxInFlight = maxInFlight;
    }

    internal int InFlight
    {
        get
        {
            return _inFlight;
        }
    }

    /// <summary>
    /// Returns true and reserves a slot when a capture is due at <paramref name="nowSeconds"/>.
    /// </summary>
    internal bool TryBegin(double nowSeconds, int targetFps)
    {
        if (RuleLog.IsOn())
        {
            RuleLog.Every("" + nameof(CaptureScheduler) + "." + nameof(TryBegin) + "", 2.0,
                "" + nameof(CaptureScheduler) + "." + nameof(TryBegin) + "(nowSeconds=" + nowSeconds + ", targetFps=" + targetFps + ")");
        }

        // A full pipeline rejects the frame without moving the grid, so the slot goes to the first
        // frame that arrives after a capture ends.
        if (_inFlight >= _maxInFlight)
        {
            if (RuleLog.IsOn())
            {
                RuleLog.Every("" + nameof(CaptureScheduler) + "." + nameof(TryBegin) + ":" + 60, 2.0,
                    "" + nameof(CaptureScheduler) + "." + nameof(TryBegin) + ": returns false (line 60) - inputs ("
 + $"nowSeconds={nowSeconds}" + ", " + $"targetFps={targetFps}" + ")");
            }
            return false;
        }
        var interval = 1.0 / Math.Max(1, targetFps);
        if (_started && nowSeconds < _nextDueSeconds - SlotToleranceSeconds)
        {
            if (RuleLog.IsOn())
            {
                RuleLog.Every("" + nameof(CaptureScheduler) + "." + nameof(TryBegin) + ":" + 65, 2.0,
                    "" + nameof(CaptureScheduler) + "." + nameof(TryBegin) + ": returns false (line 65) - inputs ("
 + $"nowSeconds={nowSeconds}" + ", " + $"targetFps={targetFps}" + ")");
            }
            return false;
        }

        // The grid is re-anchored only when more than one interval behind. At 10 fps with the slot
        // at 5.2 s, a call at 5.45 s re-anchors and the next slot becomes 5.55 s. A call at 5.28 s
        // keeps the phase, so the next slot is 5.3 s, only 20 ms later.
        if (!_started || nowSeconds - _nextDueSeconds > interval)
        {
            _nextDueSeconds = nowSeconds;
        }
        _started = true;
        _nextDueSeconds += interval;
        _inFlight++;
        if (RuleLog.IsOn())
        {
            RuleLog.Every("" + nameof(CaptureScheduler) + "." + nameof(TryBegin) + ":" + 75, 2.0,
                "" + nameof(CaptureScheduler) + "." + nameof(TryBegin) + ": returns true (line 75) - inputs ("
 + $"nowSeconds={nowSeconds}" + ", " + $"targetFps={targetFps}" + ")");
        }
        return true;
    }

    internal void End()
    {
        if (RuleLog.IsOn())
        {
            RuleLog.Every("" + nameof(CaptureScheduler) + "." + nameof(End) + "", 2.0,
                "" + nameof(CaptureScheduler) + "." + nameof(End) + ": _inFlight" + "=" + $"{_inFlight}");
        }
        // Extra calls to End cannot drive the count below zero.
        if (_inFlight > 0)
        {
            _inFlight--;
        }
    }

    /// <summary>
    /// Starts a fresh grid.
    /// </summary>
    internal void Restart()
    {
        if (RuleLog.IsOn())
        {
            RuleLog.Verbose("" + nameof(CaptureScheduler) + "." + nameof(Restart) + "" + ": _started" + "=" + $"{_started}");
        }
        // Only the flag is cleared; the next accepted TryBegin overwrites _nextDueSeconds with its
        // own time.
        _started = false;
    }
}
