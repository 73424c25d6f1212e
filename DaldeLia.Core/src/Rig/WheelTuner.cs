namespace DaldeLia.Core.Rig;

/// <summary>
/// Mouse-wheel frequency steps: 10 Hz without Shift (fine tuning inside the CW segments),
/// 500 Hz with Shift.
/// </summary>
public sealed class WheelTuner
{
    public const int FixedStepHz = 10;
    public const int ShiftStepHz = 500;

    public double MinIntervalMs { get; set; } = 50;

    /// <summary>How long after the last wheel notch the pending target counts as "still being turned" and further notches stack on it.</summary>
    public double HoldMs { get; set; } = 1500;

    /// <summary>
    /// NegativeInfinity makes the first Poll unthrottled and Active false until the first notch.
    /// </summary>
    private double _lastSentMs = double.NegativeInfinity;
    private double _lastWheelMs = double.NegativeInfinity;
    private long? _target;
    private bool _pending;

    /// <summary>
    /// Ctrl overrides Shift, so Ctrl+Shift steps by 10 Hz.
    /// </summary>
    public static int StepHz(bool ctrl, bool shift) => shift && !ctrl ? ShiftStepHz : FixedStepHz;

    /// <summary>Overload taking the span; the step does not depend on it.</summary>
    public static int StepHz(bool ctrl, bool shift, double spanHz) => StepHz(ctrl, shift);

    /// <summary>Next wheel stop. fromHz is the last commanded target (else the TRX); landing is relative to the grid (0 mod step) toward the wheel direction.</summary>
    public static long Step(long fromHz, int notches, int stepHz)
    {
        if (stepHz <= 0 || notches == 0) return fromHz;
        // For example, with fromHz 14025037 and step 10, down is 14025030 and up is 14025040. +1
        // notch gives 14025040 and −1 gives 14025030, so an off-grid start snaps onto the grid in
        // the wheel direction.
        var down = (long)Math.Floor((double)fromHz / stepHz) * stepHz;
        var up = (long)Math.Ceiling((double)fromHz / stepHz) * stepHz;
        return notches < 0
            ? up + (long)notches * stepHz
            : down + (long)notches * stepHz;
    }

    /// <summary>Still within the continuous rotation — the next stop then starts from the pending target.</summary>
    public bool Active(double nowMs) => nowMs - _lastWheelMs < HoldMs;

    public long? Target => _target;

    /// <summary>A wheel notch: computes the next target, starting from the pending target while the wheel is still within <see cref="HoldMs"/> of the last notch, else from the TRX frequency.</summary>
    public long Wheel(long trxHz, int notches, int stepHz, double nowMs)
    {
        // Once HoldMs has passed, the stale target is ignored and stepping restarts from the TRX.
        var t = Step(_target is { } pending && Active(nowMs) ? pending : trxHz, notches, stepHz);
        _target = t;
        _pending = true;
        _lastWheelMs = nowMs;
        return t;
    }

    /// <summary>Returns the pending target once, at most every <see cref="MinIntervalMs"/>; null if nothing is pending.</summary>
    public long? Poll(double nowMs)
    {
        // Notches inside MinIntervalMs are not lost: _pending stays set and a later poll returns
        // only the latest target.
        if (!_pending || nowMs - _lastSentMs < MinIntervalMs) return null;
        _pending = false;
        _lastSentMs = nowMs;
        return _target;
    }
}
