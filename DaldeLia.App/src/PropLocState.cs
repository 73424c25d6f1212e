namespace DaldeLia.App;

/// <summary>
/// Only Found carries places. None is finished but has nothing to map.
/// </summary>
public enum PropLocState
{
    Pending, // not evaluated yet
    Found,   // ready with places
    None     // ready, but no mappable place
}
