/*
 * Buffers 16-bit mono tone samples between a writer and a fixed-size reader. Read outputs silence
 * until a prefill level is reached. Every 1.5 s it checks the lowest fill level and sets a pending
 * correction, which QuietEdit then applies by dropping or duplicating samples inside a quiet
 * passage, up to 20 ms per read. Write cuts a backlog above 400 ms with a short crossfade. An
 * underrun fades out, unprimes the buffer and fades in once it refills.
 */
using System;

namespace DaldeLia.Core.Audio;

/// <summary>Jitter buffer for 16-bit tone audio: prefill, stretch/drop inside quiet passages,
/// hard cut of a large backlog and fade-in recovery after underruns.</summary>
public sealed class ToneJitterBuffer
{
    public const int HardCapMs = 400;
    private const double WindowSec = 1.5;
    private readonly short[] _ring;
    private readonly object _lock = new();
    private int _r, _n, _winMin = int.MaxValue;
    private bool _primed, _fadeIn, _started;
    private readonly int _rate, _prefill, _hi, _lo, _fade, _hardCap, _minRun, _margin, _maxStep;
    private long _winRead;
    private int _pending;
    /// <summary>
    /// At 48 kHz with the defaults: prefill is 2400, high mark 4320 (maxLeadMs is halved with
    /// integer division), low mark 720, fade 96, hard cap 19200, minimum quiet run 288, margin 96,
    /// maximum edit step 960, and the ring holds 48000 samples.
    /// </summary>
    public ToneJitterBuffer(int sampleRate, int prefillMs = 50, int maxLeadMs = 80, int capacityMs = 1000)
    {
        _rate = sampleRate;
        _prefill = sampleRate * prefillMs / 1000;
        _hi = _prefill + sampleRate * (maxLeadMs / 2) / 1000;
        _lo = sampleRate * 15 / 1000;
        _fade = Math.Max(1, sampleRate * 2 / 1000);
        _hardCap = sampleRate * HardCapMs / 1000;
        _minRun = sampleRate * 6 / 1000;
        _margin = sampleRate * 2 / 1000;
        _maxStep = sampleRate * 20 / 1000;
        _ring = new short[sampleRate * capacityMs / 1000];
        PrefillMs = prefillMs;
    }

    public int PrefillMs { get; }
    public int Underruns { get; private set; }
    public long Dropped { get; private set; }
    public long Stretched { get; private set; }
    public int QuietEdits { get; private set; }
    public int HardCuts { get; private set; }
    public long GapSamples { get; private set; }
    public double LevelMs { get { lock (_lock) return _n * 1000.0 / _rate; } }
    public bool Primed { get { lock (_lock) return _primed; } }

    /// <summary>Newest data on overflow; large backlog snapped by fade.</summary>
    public void Write(ReadOnlySpan<short> v)
    {
        lock (_lock)
        {
            foreach (var s in v)
            {
                // When full, the oldest sample is overwritten, so the newest audio is kept.
                if (_n == _ring.Length) { _r = (_r + 1) % _ring.Length; _n--; Dropped++; }
                _ring[(_r + _n) % _ring.Length] = s; _n++;
            }
            if (_primed && _n > _hardCap) HardCut();
        }
    }

    private short At(int i) => _ring[(_r + i) % _ring.Length];
    private void Set(int i, short v) => _ring[(_r + i) % _ring.Length] = v;

    private void HardCut()
    {
        // Keeps prefill + 20 ms. The first fade samples of the kept part are blended from the
        // oldest samples into the kept ones, which smooths the jump.
        int target = _prefill + _rate / 50;
        int start = _n - target;
        // Nothing happens if there is no excess or the fade would run past the buffered data.
        if (start <= 0 || start + _fade > _n) return;
        for (int i = 0; i < _fade; i++)
        {
            double w = (i + 0.5) / _fade;
            Set(start + i, (short)Math.Round(At(i) * (1 - w) + At(start + i) * w));
        }
        _r = (_r + start) % _ring.Length; _n -= start; Dropped += start; HardCuts++;
        _pending = 0; _winMin = int.MaxValue; _winRead = 0;
    }

    private bool FindQuiet(int need, out int start)
    {
        start = -1;
        int peak = 0;
        for (int i = 0; i < _n; i++) { int s = Math.Abs(At(i)); if (s > peak) peak = s; }
        // The quiet threshold is relative to the buffered peak, but at least 64. The run must hold
        // the edit plus a margin on each side. For example, at 48 kHz with need 960 the run is
        // max(288, 960 + 192) = 1152.
        int thresh = Math.Max(64, peak / 8), run = 0;
        int minRun = Math.Max(_minRun, need + 2 * _margin);
        for (int i = 0; i < _n; i++)
        {
            if (Math.Abs(At(i)) <= thresh) { if (++run >= minRun) { start = i - run + 1; return true; } }
            else run = 0;
        }
        return false;
    }

    private void QuietEdit()
    {
        int step = Math.Min(Math.Abs(_pending), _maxStep);
        if (step <= 0 || !FindQuiet(step, out int at)) return;
        // Editing starts a margin inside the quiet run, so the splice never touches its loud
        // edges.
        int cut = at + _margin;
        if (_pending > 0)
        {
            // Dropping shifts the samples before the cut forward by step from the back, because
            // the ranges overlap. Advancing the read index then discards step samples at the
            // splice point.
            for (int i = cut - 1; i >= 0; i--) Set(i + step, At(i));
            _r = (_r + step) % _ring.Length; _n -= step; Dropped += step; _pending -= step;
        }
        else
        {
            // Stretching duplicates step quiet samples after the cut, shifting the tail up from
            // the end. It is skipped if the ring lacks room.
            if (_n + step > _ring.Length) return;
            for (int i = _n - 1; i >= cut + step; i--) Set(i + step, At(i));
            for (int i = 0; i < step; i++) Set(cut + step + i, At(cut + i));
            _n += step; Stretched += step; _pending += step;
        }
        QuietEdits++;
    }

    public void Read(Span<short> dst)
    {
        lock (_lock)
        {
            int need = dst.Length;
            if (!_primed)
            {
                // Outputs silence until one read plus the prefill is buffered. Gaps are counted
                // only after playback has started once.
                if (_n < need + _prefill) { dst.Clear(); if (_started) GapSamples += need; return; }
                _primed = true; _winMin = int.MaxValue; _winRead = 0; _pending = 0;
                int keep = need + _prefill;
                // If priming finds more than 20 ms beyond what is needed, the oldest excess is
                // dropped and the next output fades in.
                if (_n > keep + _rate / 50) { int drop = _n - keep; _r = (_r + drop) % _ring.Length; _n = keep; Dropped += drop; _fadeIn = true; }
            }
            // A positive pending value is excess to remove and a negative one is a shortfall to
            // stretch. Each edit moves it toward zero.
            if (_pending != 0) QuietEdit();
            int got = Math.Min(need, _n);
            for (int i = 0; i < got; i++) { dst[i] = _ring[_r]; _r = (_r + 1) % _ring.Length; }
            _n -= got;
            if (_fadeIn) { for (int i = 0; i < Math.Min(_fade, got); i++) dst[i] = (short)(dst[i] * (i + 0.5) / _fade); _fadeIn = false; }
            _started = true;
            if (got < need)
            {
                int f = Math.Min(_fade, got);
                // On underrun the last samples actually read fade to zero, the rest is silence,
                // and the buffer re-primes with a fade-in.
                for (int i = 0; i < f; i++) dst[got - f + i] = (short)(dst[got - f + i] * (f - i - 0.5) / f);
                dst.Slice(got).Clear(); GapSamples += need - got; Underruns++;
                _primed = false; _fadeIn = true;
                return;
            }
            if (_n < _winMin) _winMin = _n;
            _winRead += need;
            if (_winRead >= (long)(WindowSec * _rate))
            {
                if (_pending == 0)
                {
                    // Uses the window minimum, not the current level. For example, at 48 kHz a
                    // minimum of 6000 gives 6000 - 3360 = 2640 samples to drop. A minimum of 500
                    // gives -1900, to be stretched back to the prefill.
                    if (_winMin > _hi) _pending = _winMin - (_prefill + _rate / 50);
                    else if (_winMin < _lo) _pending = -(_prefill - _winMin);
                }
                _winMin = int.MaxValue; _winRead = 0;
            }
        }
    }

    /// <summary>
    /// Resets the buffer and its control state. The statistics and the started flag remain, so
    /// later silence still counts as gaps.
    /// </summary>
    public void Clear() { lock (_lock) { _n = 0; _r = 0; _primed = false; _fadeIn = false; _pending = 0; _winMin = int.MaxValue; _winRead = 0; } }
}
