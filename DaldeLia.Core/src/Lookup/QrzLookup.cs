/*
 * Talks to the QRZ.com XML interface. Login trades the stored user and password for a session key
 * and records the subscription text. Query sends that key with one callsign and maps the Callsign
 * element into a LookupResult. Coord turns latitude and longitude text into range-checked numbers.
 */
namespace DaldeLia.Core.Lookup;

/// <summary>
/// QRZ.com XML lookup. The key arrives in the response to a username/password request
/// (<c>Session/Key</c>) and is then passed as the <c>s</c> parameter.
/// </summary>
public sealed class QrzLookup : XmlCallLookup
{
    private readonly string _user;
    private readonly string _pass;

    public static string BaseUrl { get; set; } = "https://xmldata.qrz.com/xml/current/";

    public override string Source => "QRZ.com";

    public QrzLookup(string user, string password, HttpMessageHandler? handler = null)
        : base(handler)
    { _user = user; _pass = password; }

    protected override async Task<string> Login(CancellationToken ct)
    {
        var xml = await GetXml(
            $"{BaseUrl}?username={Uri.EscapeDataString(_user)}&password={Uri.EscapeDataString(_pass)}&agent=DaldeLia",
            ct).ConfigureAwait(false);
        var s = Node(xml, "Session");
        // SubExp is set before the key check, so it reflects the latest login reply even when that
        // login is rejected.
        SubExp = El(s, "SubExp");
        var key = El(s, "Key");
        if (key != null) return key;
        throw new LookupException("Login rejected: " + (El(s, "Error") ?? "no session"));
    }

    /// <summary>The <c>SubExp</c> value reported at the last login.</summary>
    public string? SubExp { get; private set; }

    /// <summary>True if the account has an active subscription (SubExp is "non-subscriber" or empty otherwise).</summary>
    public static bool IsSubscriber(string? subExp) =>
        !string.IsNullOrWhiteSpace(subExp) &&
        !subExp.Contains("non-subscriber", StringComparison.OrdinalIgnoreCase);

    protected override async Task<LookupResult?> Query(string key, string call, CancellationToken ct)
    {
        var xml = await GetXml(
            $"{BaseUrl}?s={Uri.EscapeDataString(key)}&callsign={Uri.EscapeDataString(call)}", ct).ConfigureAwait(false);
        var c = Node(xml, "Callsign");
        // The error is read before the Callsign check, so a reply that has a Callsign element is
        // mapped even if it also carries an error.
        var err = El(Node(xml, "Session"), "Error");
        if (c == null)
        {
            // No error, or one mentioning Session or key, gives null instead of a result. Text
            // starting with "Not found" becomes the shared NotFound token, and any other text is
            // kept as the error.
            if (err == null || err.Contains("Session", StringComparison.OrdinalIgnoreCase)
                || err.Contains("key", StringComparison.OrdinalIgnoreCase))
                return null; // session lost or expired
            return new LookupResult(call, Source, null, null, null, null,
                   err.StartsWith("Not found", StringComparison.OrdinalIgnoreCase) ? LookupTokens.NotFound : err);
        }
        // Joins fname and name with a space and skips missing parts, so fname "Ann" alone gives
        // "Ann". When both are missing, the empty join becomes null.
        string? name = string.Join(" ",
                       new[] { El(c, "fname"), El(c, "name") }.Where(x => x != null)) is { Length: > 0 } n ? n : null;
        return new LookupResult(El(c, "call") ?? call, Source, name, El(c, "addr2"), El(c, "country"), El(c, "grid"), null)
        {
            FirstName  = El(c, "fname") ?? "",
            City       = El(c, "addr2"),
            State      = El(c, "state"),
            DxccNumber = int.TryParse(El(c, "dxcc"), out var d) && d > 0 ? d : null,
            DxccName   = El(c, "land"),
            Lat        = Coord(El(c, "lat"), 90), Lon = Coord(El(c, "lon"), 180),
            QslManager = El(c, "qslmgr"),
            LotwQsl    = El(c, "lotw"), EqslQsl = El(c, "eqsl"), MailQsl = El(c, "mqsl"),
            CqZone     = int.TryParse(El(c, "cqzone"), out var cz) && cz is > 0 and <= 40 ? cz : null,
            Dok        = El(c, "dok"),
        };
    }

    /// <summary>
    /// Parses with the invariant culture so "52.5" reads the same under any locale. NaN and values
    /// beyond ±max become null, for example "95" as a latitude against max 90.
    /// </summary>
    internal static double? Coord(string? s, double max) =>
        double.TryParse(s, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var v) &&
        !double.IsNaN(v) && Math.Abs(v) <= max ? v : null;
}
