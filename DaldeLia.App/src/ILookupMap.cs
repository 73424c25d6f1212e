namespace DaldeLia.App;

/// <summary>
/// ``MapForm``'s map surface as the Logger sees it: the call-sign teaser and closing it.
/// </summary>
internal interface ILookupMap
{
    /// <summary>Call-sign teaser. <paramref name="call"/> empty ⇒ neutral header.</summary>
    void ShowLookupRbn(string call, (double La, double Lo)? place);
    /// <summary>
    /// Closes the teaser opened by ShowLookupRbn.
    /// </summary>
    void EndLookupRbn();
}
