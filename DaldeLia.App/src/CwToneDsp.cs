/*
 * Turns a block of real or interleaved I/Q samples into 16 kHz, 16-bit audio for one tone mode.
 * Each input frame passes through five stages in turn. A rotating oscillator mixes it so the
 * wanted signal sits near zero. A triangular accumulator then decimates it by _d, and a
 * windowed-sinc FIR low-pass filters it at the decimated rate. It is linearly resampled to OutRate
 * and shifted up to _mid by a second oscillator. A peak AGC with hang and release, a look-ahead
 * delay and a soft limiter set the level. While transmitting, the gain is frozen and the audio is
 * faded out. All of this state carries across Process calls, so blocks must arrive in order, and
 * the returned span points into a buffer that the next call reuses.
 */
using System;
using System.Linq;

namespace DaldeLia.App;

internal sealed class CwToneDsp
{
    public const double ToneHz = 600.0, MinLowHz = 200.0;
    public const int OutRate = 16000;
    private readonly double _rate;
    private readonly bool _complex, _mirror;
    private readonly int _d;
    private readonly double _fs1, _mid;
    private readonly double[] _h, _dI, _dQ;
    private int _dp;
    private int _laP;
    private double _os, _rs;
    private int _norm;
    private double _curI, _curQ, _nxtI, _nxtQ;
    private int _pos;
    private double _resT;
    private double _pI, _pQ;
    private double _us, _urc, _urs;
    private int _agcHang;
    private readonly double _agcRelease;
    private readonly int _agcHangN;
    private readonly double _agcAttack, _agcHangLevel;
    /// <summary>
    /// AGC pre-history ring: one gain value is stored every PreStep output samples, so PreN entries
    /// cover 1600 samples, or 100 ms at OutRate.
    /// </summary>
    private const int PreN = 10, PreStep = 160;
    private readonly double[] _agcPre = new double[PreN];
    private int _preP, _preK;
    private double _agcSnap;
    private bool _held;
    private int _hotTail;

    public string AgcProfile { get; }

    public double PitchHz { get; }

    public static readonly int[] Steps = { 50, 100, 200, 300, 500, 800, 1200, 1800, 2400, 3000 };
    /// <summary>
    /// Picks the nearest table entry; OrderBy is stable, so a tie goes to the smaller step, e.g.
    /// 250 → 200.
    /// </summary>
    public static int Snap(int bw) => Steps.OrderBy(s => Math.Abs(s - bw)).First();
    /// <summary>
    /// Moves delta places from the snapped step, clamped at the table ends, e.g. Step(450, +1): 450
    /// snaps to 500 (index 4) → 800.
    /// </summary>
    public static int Step(int bw, int delta)
        => Steps[Math.Clamp(Array.IndexOf(Steps, Snap(bw)) + delta, 0, Steps.Length - 1)];
    public static (double Lo, double Hi) Passband(int bw, double pitch = ToneHz)
    {
        double lo = pitch - bw / 2.0, hi = pitch + bw / 2.0;
        // Keeps the width but lifts the band off the floor, e.g. bw 1200 at pitch 600 gives
        // 0..1200, which becomes 200..1400.
        if (lo < MinLowHz) { lo = MinLowHz; hi = MinLowHz + bw; }
        return (lo, hi);
    }
    public static (double Min, double Max) RfOffsets(int bw, double pitch = ToneHz)
    {
        var (lo, hi) = Passband(bw, pitch);
        return (lo - pitch, hi - pitch);
    }
    public static (double Lo, double Hi) Passband(ToneMode mode, int bw, int ssbLo, int ssbHi, double pitch = ToneHz)
        => mode == ToneMode.USB || mode == ToneMode.LSB ? (ssbLo, ssbHi) : Passband(bw, pitch);
    /// <summary>
    /// CWR reflects the band around the pitch and LSB negates it, so the result is always Min ≤
    /// Max.
    /// </summary>
    public static (double Min, double Max) RfOffsets(ToneMode mode, int bw, int ssbLo, int ssbHi, double pitch = ToneHz)
    {
        var (lo, hi) = Passband(mode, bw, ssbLo, ssbHi, pitch);
        return mode switch
        {
            ToneMode.CWR => (pitch - hi, pitch - lo),
            ToneMode.USB => (lo, hi),
            ToneMode.LSB => (-hi, -lo),
            _ => (lo - pitch, hi - pitch),
        };
    }

    public int BandwidthHz { get; }
    public ToneMode Mode { get; }
    public int SsbLowHz { get; }
    public int SsbHighHz { get; }
    public static (int Lo, int Hi) SsbRange(int lo, int hi)
    {
        lo = Math.Clamp(lo, 0, 3000);
        // Enforces at least 300 Hz width; since lo ≤ 3000 the lower clamp bound never exceeds
        // 3500, e.g. (3000, 3100) → (3000, 3300).
        hi = Math.Clamp(hi, lo + 300, 3500);
        return (lo, hi);
    }
    /// <summary>
    /// Read once in the constructor, so a change affects only instances created afterwards.
    /// </summary>
    internal static double AgcHangLevel { get; set; } = 0.9;

    /// <summary>
    /// Linear up to knee, then a tanh curve that approaches ceil without reaching it, e.g. knee
    /// 0.36, ceil 0.5, v 0.5 → 0.36 + 0.14·tanh(1) ≈ 0.467.
    /// </summary>
    internal static double SoftLimit(double v, double knee, double ceil)
    {
        if (ceil <= 0) return v;
        double amag = Math.Abs(v);
        if (amag <= knee) return v;
        double span = ceil - knee;
        return Math.Sign(v) * (knee + span * Math.Tanh((amag - knee) / span));
    }

    /// <summary>
    /// Look-ahead length and limiter settings are copied from the static properties when the
    /// instance is created.
    /// </summary>
    private readonly int _la = Math.Max(0, LookaheadSamples);
    private readonly double _knee = LimitKnee, _ceil = LimitCeil;

    internal static int LookaheadSamples { get; set; } = 80;
    internal static double LimitKnee { get; set; } = 0.36;
    internal static double LimitCeil { get; set; } = 0.5;
    internal long HeldSamples { get; private set; }
    /// <summary>
    /// Look-ahead rings are sized at least 1 so allocation works when LookaheadSamples is 0; in
    /// that case _la is 0 and they are not touched.
    /// </summary>
    private readonly double[] _laY = new double[Math.Max(1, LookaheadSamples)];
    private readonly bool[] _laHold = new bool[Math.Max(1, LookaheadSamples)];
    /// <summary>
    /// _oc/_os is the input mixer's phasor and _rc/_rs its per-sample rotation.
    /// </summary>
    private double _oc = 1, _rc = 1;
    /// <summary>
    /// NaN never equals any offset, so the first Process call always computes the mixer step.
    /// </summary>
    private double _oscHz = double.NaN;
    private double _uc = 1;
    private double _agc = 1e-6;
    private short[] _out = new short[4096];
    private double _gate = 1;
    /// <summary>
    /// Ring of the most recent upshifted complex output samples, read by AlignPhaseTo; _zn counts
    /// how many have been written.
    /// </summary>
    private const int ZLen = 256;
    private readonly double[] _zRe = new double[ZLen], _zIm = new double[ZLen];
    private int _zp;
    private long _zn;

    public CwToneDsp(double sampleRate, bool complex, int bwHz)
        : this(sampleRate, complex, bwHz, ToneMode.CW, 300, 2700) { }

    public CwToneDsp(double sampleRate, bool complex, int bwHz,
        ToneMode mode, int ssbLo, int ssbHi, int pitchHz = (int)ToneHz, string? agcProfile = null)
    {
        _rate = sampleRate;
        _complex = complex;
        BandwidthHz = Snap(bwHz);
        Mode = mode;
        (SsbLowHz, SsbHighHz) = SsbRange(ssbLo, ssbHi);
        PitchHz = Core.Host.AppSettings.SnapPitch(pitchHz);
        AgcProfile = Core.Dsp.ToneAgc.Normalize(agcProfile);
        var (attack, hang, release) = Core.Dsp.ToneAgc.Params(AgcProfile);
        // Attack is a smoothing coefficient, hang becomes a sample count, and release becomes a
        // per-sample decay factor, e.g. 0.5 s → 1 − 1/8000.
        _agcAttack = Core.Dsp.ToneAgc.AttackCoefficient(attack, OutRate);
        _agcHangN = (int)Math.Round(hang * OutRate);
        _agcRelease = 1.0 - 1.0 / (release * OutRate);
        _agcHangLevel = AgcHangLevel;
        // Seeds the pre-history so the first snapshot has a defined minimum.
        Array.Fill(_agcPre, _agc);
        // Mirrored modes negate Q, flipping the spectrum.
        _mirror = mode == ToneMode.CWR || mode == ToneMode.LSB;

        var (lo, hi) = Passband(mode, BandwidthHz, SsbLowHz, SsbHighHz, PitchHz);
        int w = (int)Math.Round(hi - lo);
        // Intermediate rate grows with passband width, e.g. a 500 Hz band uses 4000 Hz.
        double coutRate = w <= 300 ? 2000 : w <= 800 ? 4000 : w <= 1800 ? 8000 : OutRate;
        // Integer decimation factor, e.g. 48000 / 4000 = 12; it is 1 when the input rate is below
        // the target.
        _d = Math.Max(1, (int)Math.Floor(_rate / coutRate));
        _fs1 = _rate / _d;
        double halfBw = Math.Min((hi - lo) / 2.0, 0.4 * _fs1);
        // Passband centre, capped at 7200 Hz so it stays under the 8 kHz Nyquist limit of OutRate.
        _mid = Math.Min((lo + hi) / 2.0, 7200.0);
        // About 11·fs1/bandwidth taps, clamped to 31..801; "| 1" forces an odd count, e.g. fs1
        // 4000, halfBw 250 → 88 → 89.
        int taps = Math.Clamp((int)Math.Round(11.0 * _fs1 / (2.0 * halfBw)), 31, 801) | 1;

        _h = new double[taps];
        double sum = 0;
        for (int n = 0; n < taps; n++)
        {
            double m = n - (taps - 1) / 2.0;
            double fc = 2.0 * halfBw / _fs1;
            double sinc = m == 0 ? fc : Math.Sin(Math.PI * fc * m) / (Math.PI * m);
            // Blackman window applied to the sinc.
            double win = 0.42 - 0.5 * Math.Cos(2 * Math.PI * n / (taps - 1))
                             + 0.08 * Math.Cos(4 * Math.PI * n / (taps - 1));
            _h[n] = sinc * win;
            sum += _h[n];
        }
        // Normalizing the taps to a sum of 1 gives unity gain at DC.
        for (int n = 0; n < taps; n++) _h[n] /= sum;

        _dI = new double[taps]; _dQ = new double[taps];
        // Per-output-sample rotation that moves the baseband up to _mid.
        _urc = Math.Cos(2 * Math.PI * _mid / OutRate);
        _urs = Math.Sin(2 * Math.PI * _mid / OutRate);
    }

    public int Taps => _h.Length;

    internal bool BypassAgc { get; set; }

    public double DecimatedRate => _fs1;

    internal double Agc { get => _agc; set => _agc = Math.Max(1e-9, value); }

    /// <summary>
    /// Rotates this instance's output oscillator onto other's phase. dot and cross are the real and
    /// imaginary parts of the sum of other·conj(this) over up to 256 recent samples, newest first.
    /// Fewer than 16 samples or a near-zero sum leaves the phase unchanged.
    /// </summary>
    internal void AlignPhaseTo(CwToneDsp other)
    {
        int n = (int)Math.Min(ZLen, Math.Min(_zn, other._zn));
        if (n < 16) return;
        double dot = 0, cross = 0;
        for (int k = 1; k <= n; k++)
        {
            int io = (other._zp - k + ZLen) % ZLen, iu = (_zp - k + ZLen) % ZLen;
            dot += other._zRe[io] * _zRe[iu] + other._zIm[io] * _zIm[iu];
            cross += other._zIm[io] * _zRe[iu] - other._zRe[io] * _zIm[iu];
        }
        double mag = Math.Sqrt(dot * dot + cross * cross);
        if (mag < 1e-30) return;
        double er = dot / mag, ei = cross / mag;
        double nc = _uc * er - _us * ei;
        _us = _uc * ei + _us * er;
        _uc = nc;
    }

    public ReadOnlySpan<short> Process(float[] blk, int count, double signalHz) => Process(blk, count, signalHz, false);

    public ReadOnlySpan<short> Process(float[] blk, int count, double signalHz, bool tx)
    {
        int step = _complex ? 2 : 1;
        int frames = count / step;
        int n = 0;
        bool noSignal = double.IsNaN(signalHz);
        // Mixer offset chosen so that, after the later upshift by _mid, a CW carrier at signalHz
        // is heard at PitchHz. A NaN signalHz means no shift and silent output.
        double tOff = noSignal ? 0.0 : Mode switch
        {
            ToneMode.CWR => -(signalHz + PitchHz) + _mid,
            ToneMode.USB => signalHz + _mid,
            ToneMode.LSB => -signalHz + _mid,
            _ => signalHz - (PitchHz - _mid),
        };
        double tuneOff = tOff;
        double f = _mirror ? -1 : 1;
        // The step is rebuilt only when tuning changes; the phasor keeps its phase, so there is no
        // click.
        if (tuneOff != _oscHz)
        {
            _oscHz = tuneOff;
            double omega0 = -2 * Math.PI * tuneOff / _rate;
            _rc = Math.Cos(omega0); _rs = Math.Sin(omega0);
        }
        // Output-size estimate with slack; the loop still grows _out if the estimate is exceeded.
        int max = (int)(frames / (_rate / OutRate)) + 8;
        if (_out.Length < max) _out = new short[max * 2];
        // Triangle weights add up to d² per decimated sample, so this restores unity gain.
        double scale = 1.0 / ((double)_d * _d);
        // Resampler advance per output sample in decimated-sample units, e.g. fs1 4000 → 0.25,
        // giving four outputs per decimated sample.
        double dStep = _fs1 / OutRate;

        for (int fi = 0; fi < frames; fi++)
        {
            double I = blk[fi * step];
            double Q = _complex ? f * blk[fi * step + 1] : 0;
            double bI = I * _oc - Q * _os;
            double bQ = I * _os + Q * _oc;
            double nc = _oc * _rc - _os * _rs;
            _os = _oc * _rs + _os * _rc;
            _oc = nc;
            // Periodic renormalization stops rounding from drifting the phasor's magnitude.
            if (++_norm >= 1024)
            {
                _norm = 0;
                double q = 1.0 / Math.Sqrt(_oc * _oc + _os * _os);
                _oc *= q; _os *= q;
            }

            // Each input is added to two overlapping accumulators with falling and rising weights,
            // forming a triangular decimation filter.
            double wc = (_d - 1 - _pos), wn = (_pos + 1);
            _curI += wc * bI; _curQ += wc * bQ;
            _nxtI += wn * bI; _nxtQ += wn * bQ;
            if (++_pos >= _d)
            {
                _pos = 0;
                double bbI = _curI * scale, bbQ = _curQ * scale;
                _curI = _nxtI; _curQ = _nxtQ; _nxtI = _nxtQ = 0;
                _dI[_dp] = bbI; _dQ[_dp] = bbQ;
                // Holds "hot" for taps+2 decimated samples after transmit ends, so transmit audio
                // has flushed from the FIR before the AGC runs again.
                if (tx) _hotTail = _h.Length + 2;
                bool hot = _hotTail > 0;
                if (hot) _hotTail--;
                double fI = 0, fQ = 0;
                for (int t = 0, k = _dp; t < _h.Length; t++)
                {
                    fI += _h[t] * _dI[k]; fQ += _h[t] * _dQ[k];
                    if (--k < 0) k = _h.Length - 1;
                }
                if (++_dp == _h.Length) _dp = 0;

                // Linear interpolation between the previous and current filter outputs; _resT
                // carries the fractional position into the next decimated sample.
                for (; _resT <= 1; _resT += dStep)
                {
                    double I2 = _pI + (fI - _pI) * _resT;
                    double Q2 = _pQ + (fQ - _pQ) * _resT;
                    // Shifts the baseband up to _mid; with no signal, zeros are written.
                    double dI = noSignal ? 0.0 : (I2 * _uc - Q2 * _us);
                    _zRe[_zp] = dI; _zIm[_zp] = noSignal ? 0.0 : (I2 * _us + Q2 * _uc);
                    if (++_zp == ZLen) _zp = 0;
                    _zn++;
                    double nu = _uc * _urc - _us * _urs;
                    _us = _uc * _urs + _us * _urc; _uc = nu;
                    double mag = Math.Abs(dI);
                    // When transmit starts, the gain is snapshotted as the minimum of the last 100
                    // ms of pre-history, so the onset does not pump it. When transmit ends, that
                    // snapshot is restored.
                    if (hot != _held)
                    {
                        if (hot) { double mpre = _agcPre[0]; for (int i = 1; i < PreN; i++) mpre = Math.Min(mpre, _agcPre[i]); _agcSnap = mpre; }
                        else _agc = _agcSnap;
                        _held = hot;
                    }
                    if (++_preK >= PreStep) { _preK = 0; _agcPre[_preP] = hot ? _agcSnap : _agc; if (++_preP == PreN) _preP = 0; }
                    if (!hot)
                    {
                        // Near-peak samples restart the hang counter. Louder samples pull the gain
                        // up by the attack coefficient. Otherwise the gain waits out the hang,
                        // then decays by the release factor.
                        if (mag >= _agcHangLevel * _agc) _agcHang = _agcHangN;
                        if (mag > _agc) _agc += _agcAttack * (mag - _agc);
                        else if (_agcHang > 0) _agcHang--;
                        else _agc *= _agcRelease;
                        if (_agc < 1e-9) _agc = 1e-9;
                    }
                    double out0 = dI;
                    bool outHot = hot;
                    // Output is delayed _la samples (80 = 5 ms at 16 kHz) while the AGC already
                    // sees the newest sample, so the gain rises before a peak is heard.
                    if (_la > 0)
                    {
                        out0 = _laY[_laP]; outHot = _laHold[_laP];
                        _laY[_laP] = dI; _laHold[_laP] = hot;
                        if (++_laP == _la) _laP = 0;
                    }
                    // Scales to a 0.3 target relative to the AGC level before the soft limiter.
                    double y = BypassAgc ? out0 : SoftLimit(out0 / _agc * 0.3, _knee, _ceil);
                    if (outHot || _gate != 1d)
                    {
                        bool drop = outHot || hot;
                        // One-pole fade with a 24-sample time constant toward 0 while held and
                        // back toward 1 afterwards; it snaps to exactly 1 above 0.999 so this
                        // branch stops running.
                        _gate += ((drop ? 0.0 : 1.0) - _gate) * (1.0 / 24.0);
                        if (!drop && _gate > 0.999) _gate = 1d;
                        y = Math.Clamp(y * _gate, -0.3, 0.3);
                        if (drop) HeldSamples++;
                    }
                    if (n >= _out.Length) Array.Resize(ref _out, _out.Length * 2);
                    // Symmetric clamp to ±32767.
                    _out[n++] = (short)Math.Clamp(y * 32767.0, -32767, 32767);
                }
                _resT--;
                _pI = fI; _pQ = fQ;
            }
        }

        // Renormalizes the output phasor once per block.
        double qn = 1.0 / Math.Sqrt(_uc * _uc + _us * _us);
        _uc *= qn; _us *= qn;
        return new ReadOnlySpan<short>(_out, 0, n);
    }
}
