namespace DaldeLia.App;

/// <summary>
/// Holds a live list still while the pointer is over it, and for a short time after each wheel
/// scroll, so rows do not move under the pointer.
/// </summary>
internal sealed class HoverFreeze
{
    DateTime _scrollUntil = DateTime.MinValue;

    public bool Hover { get; private set; }

    public void Enter() => Hover = true;
    public void Leave() => Hover = false;

    /// <summary>A wheel step: hold for <paramref name="holdSec"/> from now.</summary>
    public void Scrolled(DateTime now, double holdSec)
    {
        var until = now.AddSeconds(holdSec);
        if (until > _scrollUntil) _scrollUntil = until;
    }

    public bool Scrolling(DateTime now) => now < _scrollUntil;

    /// <summary>Pointer inside, or a scroll hold still running.</summary>
    public bool Frozen(DateTime now, bool pointerInside) => pointerInside || Scrolling(now);
}
