/*
 * Tracks an audio ducking level in decibels that ramps linearly toward DepthDb when activated and
 * back to 0 when released, all state guarded by one lock, and converts a volume and duck amount
 * into a linear gain.
 */
using System;

namespace DaldeLia.Core.Speech;

public sealed class Ducker
{
    private readonly object _g = new();
    public double DepthDb { get; set; } = 15;
    public int DownMs { get; set; } = 100;
    public int UpMs { get; set; } = 150;

    private bool _active;
    private double _fromDb;
    private long _t0;

    public bool Active { get { lock (_g) return _active; } }

    public void Set(bool active, long nowMs)
    {
        lock (_g)
        {
            if (active == _active) return;
            // The new ramp starts from the level reached at this instant, so switching mid-ramp
            // does not jump.
            _fromDb = DbLocked(nowMs);
            _active = active;
            _t0 = nowMs;
        }
    }

    public double Db(long nowMs) { lock (_g) return DbLocked(nowMs); }

    private double DbLocked(long nowMs)
    {
        double target = _active ? Math.Clamp(DepthDb, 0, 60) : 0;
        int ramp = _active ? DownMs : UpMs;
        // Fraction of the ramp elapsed, with zero or negative ramp time jumping straight to
        // target; e.g. DownMs 100, 50 ms after activation from 0 dB with depth 15 gives 7.5 dB.
        double from = ramp <= 0 ? 1 : Math.Clamp((nowMs - _t0) / (double)ramp, 0, 1);
        return _fromDb + (target - _fromDb) * from;
    }

    public static double Gain(double volumeDb, double duckDb, double minDb, double maxDb, double muteDb)
    {
        // At or below muteDb the gain is 0; otherwise clamp, subtract a non-negative duck, and
        // convert dB to amplitude, e.g. -6 dB gives about 0.5.
        if (volumeDb <= muteDb) return 0;
        double v = Math.Clamp(volumeDb, minDb, maxDb) - Math.Max(0, duckDb);
        return Math.Pow(10, v / 20);
    }
}
