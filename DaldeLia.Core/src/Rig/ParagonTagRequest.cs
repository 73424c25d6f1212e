using DaldeLia.Core.Diagnostics;

namespace DaldeLia.Core.Rig;

using System;

/// <summary>
/// The "TAG" action: look up the station on the spot that was clicked. A click
/// queues a request; the keying loop takes it once the rig is aimed at the
/// spot's frequency, so the TAG is pressed only after the rig has been tuned.
///
/// Thread-safe: the UI thread Sets, the keying loop takes.
/// A new Set replaces any earlier unfired request, so at most one is pending.
/// </summary>
public sealed class ParagonTagRequest
{
    private readonly object _lock = new();
    private readonly Func<string, string?> _normalize;
    /// <summary>
    /// Separate from _now: Set and SetNow each replace only their own slot, so one of each can be
    /// pending at once.
    /// </summary>
    private (string Call, long Trx, DateTime T)? _want;
    private (string Call, DateTime T)? _now;
    public event Action<string, bool>? Finished;
    /// <summary>
    /// 15000 ms = 15 s. It is read under the lock but written without it.
    /// </summary>
    public int MaxAgeMs { get; set; } = 15000;

    /// <param name="normalize">Maps the clicked token to a keyable callsign or null.
    /// Null defaults to <see cref="ParagonProtocol.TagCall"/>.</param>
    public ParagonTagRequest(Func<string, string?>? normalize = null) => _normalize = normalize ?? ParagonProtocol.TagCall;

    /// <summary>
    /// Reason (or null = no message) used ONLY to name a DECLINED click, i.e. a token the
    /// normalizer rejected.
    /// </summary>
    public Func<string, string?>? Reject { get; init; }

    /// <summary>Queue a TAG for a station at this raw rig frequency. The frequency is kept
    /// at 100 Hz granularity (<see cref="ParagonProtocol.Round100"/>), and the keying loop
    /// compares at the same granularity. A request older than <see cref="MaxAgeMs"/> is not
    /// fired. Set replaces any earlier unfired request. A token the normalizer rejects clears
    /// the pending request and, if <see cref="Reject"/> names a reason, finishes with it.
    /// Finish is called with the lock released.</summary>
    public void Set(string call, long trxHz)
    {
        var normalized = _normalize(call);
        // The normalizer runs outside the lock. A rejected token clears the pending request
        // instead of leaving an older one to fire.
        lock (_lock) _want = normalized is null ? null : (normalized, ParagonProtocol.Round100(trxHz), DateTime.UtcNow);
        // Blank tokens finish silently. Finish runs after the lock is released, so a Finished
        // handler never runs while the lock is held.
        if (normalized is null && !string.IsNullOrWhiteSpace(call) &&
            Reject?.Invoke(call) is string why)
            Finish(why, false);
    }

    /// <summary>Returns the call to look up if the last <see cref="Set"/> is still
    /// live and the rig is on the same 100 Hz step; clears it either
    /// way. <b>Any</b> poll — match or not — consumes the pending request.</summary>
    internal string? Take(long hz)
    {
        lock (_lock)
        {
            var w = _want;
            // Cleared before any check, so a poll taken while the rig is still tuning drops the
            // request. The click must Set again.
            _want = null;
            // Both sides go through Round100, so they match only on the same 100 Hz step. The age
            // test is inclusive: a request exactly MaxAgeMs old still fires.
            return w is { } s && s.Trx == ParagonProtocol.Round100(hz) && (DateTime.UtcNow - s.T).TotalMilliseconds <= MaxAgeMs
                ? s.Call : null;
        }
    }

    /// <summary>Queue a TAG WITHOUT re-aiming the rig — for when the rig is already pointed at
    /// the station and no frequency check is needed. A token the normalizer rejects clears the
    /// pending request and, if <see cref="Reject"/> names a reason, finishes with it.</summary>
    public void SetNow(string call)
    {
        var normalized = _normalize(call);
        lock (_lock) _now = normalized is null ? null : (normalized, DateTime.UtcNow);
        if (normalized is null && !string.IsNullOrWhiteSpace(call) &&
            Reject?.Invoke(call) is string why)
            Finish(why, false);
    }

    /// <summary>Returns the call to key if a <see cref="SetNow"/> is still live; clears it either
    /// way, so a stale request cannot fire later.</summary>
    internal string? TakeNow()
    {
        lock (_lock)
        {
            var now = _now;
            _now = null;
            // Unlike Take, there is no frequency test here; age alone decides.
            return now is { } s && (DateTime.UtcNow - s.T).TotalMilliseconds <= MaxAgeMs ? s.Call : null;
        }
    }

    /// <summary>Decides whether a corrected spot should send a TAG: only when both frequencies
    /// are valid and the rig's VFO is within 500 Hz of the spot's frequency.</summary>
    public static bool CorrectionSendsTag(double spotTrxHz, long vfoHz) =>
        vfoHz > 0 && spotTrxHz > 0 && !double.IsNaN(spotTrxHz) &&
        Math.Abs(spotTrxHz - vfoHz) <= 500;

    /// <summary>Name the click's real outcome. Called with the lock released (see Set).</summary>
    internal void Finish(string text, bool ok)
    {
        try { Finished?.Invoke(text, ok); }
        catch (Exception ex) { ZbLog.Ignored("ParagonTag.Finished", ex); } // a bad subscriber can't mask the outcome
    }
}
