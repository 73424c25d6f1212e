/*
 * Talks to the HamQTH XML interface. Login exchanges the stored user and password for a session
 * id. Query sends that id with one callsign and maps the search element into a LookupResult. Both
 * build their requests from the settable BaseUrl and read replies with the base class helpers
 * GetXml, Node and El.
 */
namespace DaldeLia.Core.Lookup;

/// <summary>HamQTH XML lookup.</summary>
public sealed class HamQthLookup : XmlCallLookup
{
    private readonly string _user;
    private readonly string _pass;

    public static string BaseUrl { get; set; } = "https://www.hamqth.com/xml.php";

    public override string Source => "HamQTH";

    public HamQthLookup(string user, string password, HttpMessageHandler? handler = null)
        : base(handler)
    { _user = user; _pass = password; }

    protected override async Task<string> Login(CancellationToken ct)
    {
        var xml = await GetXml(
            $"{BaseUrl}?u={Uri.EscapeDataString(_user)}&p={Uri.EscapeDataString(_pass)}", ct).ConfigureAwait(false);
        var s = Node(xml, "session");
        var id = El(s, "session_id");
        if (id != null) return id;
        // A reply without session_id counts as rejected, and the service's error text, or "no
        // session", becomes the exception message.
        throw new LookupException("Login rejected: " + (El(s, "error") ?? "no session"));
    }

    protected override async Task<LookupResult?> Query(string key, string call, CancellationToken ct)
    {
        var xml = await GetXml(
            $"{BaseUrl}?id={Uri.EscapeDataString(key)}&callsign={Uri.EscapeDataString(call)}&prg=DaldeLia", ct)
            .ConfigureAwait(false);
        var r = Node(xml, "search");
        if (r == null)
        {
            var err = El(Node(xml, "session"), "error");
            // With no search element, a missing error or one mentioning Session gives null instead
            // of a result, which keeps session trouble apart from a real answer. Error text
            // containing "not found" is turned into the shared NotFound token, so
            // CallLookupFallback can retry with the base call.
            if (err == null || err.Contains("Session", StringComparison.OrdinalIgnoreCase)) return null;
            return new LookupResult(call, Source, null, null, null, null,
                   err.Contains("not found", StringComparison.OrdinalIgnoreCase) ? LookupTokens.NotFound : err);
        }
        // The display name prefers nick over adr_name, while FullName keeps adr_name. Out-of-range
        // numbers become null: an adif of 0 or a cq of 41 are both dropped.
        return new LookupResult(El(r, "callsign")?.ToUpperInvariant() ?? call, Source,
            El(r, "nick") ?? El(r, "adr_name"), El(r, "qth"), El(r, "country"), El(r, "grid"), null)
        {
            FirstName  = El(r, "nick"),
            FullName   = El(r, "adr_name") ?? "",
            City       = El(r, "qth") ?? El(r, "adr_city"),
            State      = El(r, "us_state"),
            DxccNumber = int.TryParse(El(r, "adif"), out var n) && n > 0 ? n : null,
            DxccName   = El(r, "country"),
            QslManager = El(r, "qsl"), LotwQsl = El(r, "lotw"),
            EqslQsl    = El(r, "eqsl"), MailQsl = El(r, "qsldirect"),
            CqZone     = int.TryParse(El(r, "cq"), out var cq) && cq is > 0 and <= 40 ? cq : null,
            Dok        = El(r, "dok"),
        };
    }
}
