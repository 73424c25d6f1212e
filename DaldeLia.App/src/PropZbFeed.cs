/*
 * Turns the latest snapshot of marks into plottable spots, resolving each call through the
 * locator. SetSnapshot stores the snapshot under a lock and rebuilds. The locator's Located event
 * also triggers a rebuild, so calls that were Pending get their position once the lookup finishes.
 * Each rebuild publishes the spot list and its counts together, then raises Changed.
 */
using System;
using System.Collections.Generic;
using DaldeLia.Core.Diagnostics;

namespace DaldeLia.App;

// The current marks as plottable spots: each snapshot is resolved through
// the locator, and every located answer rebuilds the list.
public sealed class PropZbFeed
{
    readonly PropQrzLocator _loc;
    readonly Action<string> _onLocated;
    readonly object _lk = new();
    IReadOnlyList<(string, double, DateTime, bool, bool)> _snap = Array.Empty<(string, double, DateTime, bool, bool)>();
    double _expiry = 10;
    HashSet<string>? _rtty;

    public int NoLocation { get; private set; }
    public int Pending { get; private set; }
    public int Unsecured { get; private set; }

    public List<PropSpot> Spots { get; private set; } = new();

    public Func<DateTime> UtcNow { get; set; } = () => DateTime.UtcNow;

    public event Action? Changed;

    public PropZbFeed(PropQrzLocator loc)
    {
        _loc = loc;
        // Kept in a field so Detach removes this same delegate; a new lambda would not match, and
        // the handler would stay subscribed.
        _onLocated = _ => Rebuild();
        _loc.Located += _onLocated;
    }

    public void Detach() => _loc.Located -= _onLocated;

    public void SetSnapshot(IReadOnlyList<(string, double, DateTime, bool, bool)> snap, double expiryMin, HashSet<string>? rttyCalls = null)
    {
        lock (_lk)
        {
            _snap = snap;
            _expiry = expiryMin;
            _rtty = rttyCalls;
        }
        Rebuild();
    }

    /// <summary>
    /// Moves the call ahead of the locator's queue; its Located event then rebuilds the list.
    /// </summary>
    public void Marked(string call) => _loc.Prioritize(call);

    public void Rebuild()
    {
        IReadOnlyList<(string, double, DateTime, bool, bool)> snap;
        double expiry;
        HashSet<string>? rtty;
        lock (_lk)
        {
            snap = _snap;
            expiry = _expiry;
            rtty = _rtty;
        }
        int none = 0, pend = 0, unsecured = 0;
        var marks = new List<(string, double, DateTime, bool)>(snap.Count);
        foreach (var m in snap)
        {
            // Marks whose fifth field is false only raise Unsecured and never reach
            // PropSpots.Build.
            if (!m.Item5) unsecured++;
            else marks.Add((m.Item1, m.Item2, m.Item3, m.Item4));
        }
        var spots = PropSpots.Build(marks, expiry, UtcNow(), c =>
        {
            // Get queues an unknown call and answers Pending; the lookup's Located event later
            // reruns Rebuild.
            var state = _loc.Get(c, out var lat, out var lon);
            if (state == PropLocState.Found) return (lat, lon);
            if (state == PropLocState.Pending) pend++;
            else none++;
            return null;
        });
        if (rtty != null && rtty.Count > 0)
        {
            for (int i = 0; i < spots.Count; i++)
            {
                if (rtty.Contains(spots[i].Call))
                {
                    spots[i] = spots[i] with { Rtty = true };
                }
            }
        }
        // All four values are set in one lock, so readers see Spots and its counts from the same
        // rebuild.
        lock (_lk)
        {
            Spots = spots;
            NoLocation = none;
            Pending = pend;
            Unsecured = unsecured;
        }
        try { Changed?.Invoke(); } catch (Exception ex) { ZbLog.Ignored("Propagation.Spots", ex); }
    }
}
