using DaldeLia.Core.Diagnostics;

namespace DaldeLia.Core.Rig;

/// <summary>
/// CI-V frames for the Paragon TAG display, sent through rigctld's send_raw:
///   FE FE addr E0 | 7E sub | data | FD ; sub 0x01 = set/clear TAG, 0x00 = status/LED.
/// The display answers FB (ack), FA (rejected) or a 7E data frame.
/// </summary>
public static class CivTagProtocol
{
    public const byte Address = 94;
    public const byte Controller = 0xE0;
    public const byte Command = 0x7E;
    /// <summary>Default TAG length.</summary>
    public const int MaxLen = 6;
    public const byte SubLed = 0x00;
    public const byte SubTag = 0x01;

    public const byte Ok = 0xFB, Ng = 0xFA;
    public const int RetryMs = 300, Attempts = 3;
    public const int HamlibModel = 3013;

    /// <summary>A requested TAG length of 7 or more gives 7, everything else 6.</summary>
    public static int ClampLen(int len) => len >= MaxLen7 ? MaxLen7 : MaxLen;
    public const int MaxLen7 = 7;

    /// <summary>Added to the log when a 7-character TAG is rejected although the TAG is active.</summary>
    public const string Firmware6Text = "Firmware can only take 6 characters – set TAG length to 6";

    /// <summary>Characters the TAG accepts: A–Z, 0–9, space and '/'.</summary>
    public static bool Allowed(char c) => c is >= 'A' and <= 'Z' || c is >= '0' and <= '9' or ' ' or '/';

    /// <summary>Text to be sent for the default TAG length, or null.</summary>
    public static string? TagText(string? call) => TagText(call, MaxLen);

    /// <summary>
    /// Text to be sent, or null when neither the call nor its base call fits into
    /// maxLen (clamped to 6 or 7) characters.
    /// </summary>
    public static string? TagText(string? call, int maxLen)
    {
        if (string.IsNullOrWhiteSpace(call)) return null;
        var max = ClampLen(maxLen);
        var s = call.Trim().ToUpperInvariant();
        if (Fits(s, max)) return s;
        if (s.Contains('/'))
        {
            // Fall back to the base call when the full call does not fit.
            var b = ParagonProtocol.BaseCall(s);
            if (b != null && Fits(b, max)) return b;
        }
        return null;
    }
    /// <summary>
    /// Needs 3 to max characters, all allowed, with no '/' at either end.
    /// </summary>
    static bool Fits(string s, int max) => s.Length >= 3 && s.Length <= max
        && s.All(Allowed) && s[0] != '/' && s[^1] != '/';

    /// <summary>Log text explaining why a call is not sent, or null when it can be sent.</summary>
    public static string? TagReject(string? call, int maxLen)
    {
        // Blank input also gives null, so null does not mean "sendable" here.
        if (string.IsNullOrWhiteSpace(call) || TagText(call, maxLen) != null) return null;
        var s = call.Trim().ToUpperInvariant();
        var max = ClampLen(maxLen);
        // The character check comes first, so the length message only appears when every character
        // is allowed.
        if (s.Any(c => !Allowed(c))) return $"Paragon TAG: {s} not sent – only A–Z, 0–9, '/' and spaces are allowed";
        return $"Paragon TAG: {s} not sent – does not fit in {max} characters (not even the base callsign)"
            + (max == MaxLen ? "; TAG length 7 only with matching Paragon firmware" : "");
    }

    internal static byte[] Frame(params byte[] body)
    {
        var l = new List<byte> { 0xFE, 0xFE, Address, Controller };
        l.AddRange(body); l.Add(0xFD);
        return l.ToArray();
    }
    /// <summary>write call sign to TAG.</summary>
    public static byte[]? SetFrame(string text, int maxLen = MaxLen)
        => text.Length == 0 || text.Length > ClampLen(maxLen) || text.Any(c => !Allowed(c)) ? null
            : Frame([Command, SubTag, .. System.Text.Encoding.ASCII.GetBytes(text)]);

    /// <summary>clear TAG again.</summary>
    public static byte[] ClearFrame() => Frame(Command, SubTag);

    /// <summary>query TAG status (LED).</summary>
    public static byte[] LedFrame() => Frame(Command, SubLed);

    /// <summary>send_raw line to rigctld (bytes as 0x.. joined by ':').</summary>
    public static string SendRaw(byte[] frame) => "\\send_raw icom " + string.Join(":", frame.Select(b => "0x" + b.ToString("X2", System.Globalization.CultureInfo.InvariantCulture))) + "\n";

    public enum Kind { NoAnswer, Ok, Rejected, Data, Error }

    /// <summary>
    /// Parses the line rigctld prints for send_raw: a hex CI-V frame (optionally after a
    /// "label:" prefix), an RPRT report (RPRT -5 counts as no answer) or nothing.
    /// FA from the display means rejected, FB acknowledged, 7E data.
    /// </summary>
    public static (Kind Kind, byte[] Frame, int Rprt) Parse(string? line)
    {
        if (line is null) return (Kind.NoAnswer, Array.Empty<byte>(), 0);
        var s = line.Trim();
        var i = s.IndexOf(':');
        // A line starting with hex is kept whole. Otherwise everything up to the first ':' is
        // dropped, e.g. "Frame: FE FE ..." becomes "FE FE ...".
        if (i >= 0 && !s.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) s = s[(i + 1)..].Trim();
        if (s.Length == 0 || s.StartsWith("No answer", StringComparison.OrdinalIgnoreCase)) return (Kind.NoAnswer, Array.Empty<byte>(), 0);
        if (RigctldProtocol.TryParseReport(s, out var rprt))
            return (rprt == -5 ? Kind.NoAnswer : Kind.Error, Array.Empty<byte>(), rprt);
        var b = new List<byte>();
        foreach (var tok in s.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            // Tokens are accepted with or without a 0x prefix.
            var t = tok.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? tok[2..] : tok;
            if (!byte.TryParse(t, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out var v))
                return (Kind.Error, b.ToArray(), 0);
            b.Add(v);
        }
        var f = b.ToArray();
        // Replies come back addressed to the controller, so bytes 2 and 3 are swapped compared
        // with sent frames. Six bytes is the shortest reply, e.g. FE FE E0 addr FB FD.
        if (f.Length < 6 || f[0] != 0xFE || f[1] != 0xFE || f[2] != Controller || f[3] != Address || f[^1] != 0xFD)
            return (Kind.Error, f, 0);
        return f[4] switch { Ng => (Kind.Rejected, f, 0), Command => (Kind.Data, f, 0), Ok => (Kind.Ok, f, 0), _ => (Kind.Error, f, 0) };
    }

    /// <summary>TAG LED state from a status frame, or null.</summary>
    public static bool? Led(byte[] f) => IsStatus(f) ? (f[6] & 1) != 0 : null;

    /// <summary>True for the 8-byte status reply to the LED query.</summary>
    public static bool IsStatus(byte[] f) => f.Length == 8 && f[0] == 0xFE && f[1] == 0xFE && f[2] == Controller && f[3] == Address
        && f[4] == Command && f[5] == SubLed && f[7] == 0xFD;

    /// <summary>
    /// Status byte of the LED reply: bit 0 = TAG, bit 1 = split, bit 3 set = VFO A.
    /// </summary>
    public readonly record struct Civ3cStatus(byte Raw)
    {
        public bool Tag => (Raw & 0x01) != 0;
        public bool Split => (Raw & 0x02) != 0;
        public char Vfo => (Raw & 0x08) != 0 ? 'A' : 'B';
        public override string ToString() => $"{Raw:X2} (VFO {Vfo}{(Split ? ", Split" : "")}{(Tag ? ", TAG" : "")})";
    }
    public static Civ3cStatus? Status(byte[] f) => IsStatus(f) ? new Civ3cStatus(f[6]) : null;

    public static string Hex(byte[] f) => string.Join(" ", f.Select(b => b.ToString("X2", System.Globalization.CultureInfo.InvariantCulture)));
}

/// <summary>
/// Writes the Paragon TAG for one radio through rigctld send_raw and clears it again
/// once the VFO leaves the spot frequency.
/// </summary>
public sealed class CivTag
{
    public ParagonTagRequest Request { get; }
    /// <summary>Sends a line to rigctld and returns the answer line (or null on connection loss).</summary>
    public Func<string, string?>? Raw { get; set; }
    /// <summary>Protocol line.</summary>
    public Action<string>? Log { get; set; }
    public Action<int> Sleep { get; set; } = Thread.Sleep;
    public int RetryMs { get; set; } = CivTagProtocol.RetryMs;

    /// <summary>TAG length of the connected display (6 or 7).</summary>
    public int MaxLen { get; set; } = CivTagProtocol.MaxLen;

    /// <summary>Counts the acknowledged TAG writes.</summary>
    public int Sets { get; private set; }
    /// <summary>Counts the TAGs sent from AfterPoll.</summary>
    public int NowSends { get; private set; }
    public int Sends { get; private set; }
    public int Clears { get; private set; }

    public CivTag(ParagonTagRequest request) => Request = request;

    void L(string s) { try { Log?.Invoke(s); } catch (Exception ex) { ZbLog.Ignored("CivTag.Log", ex); } }

    /// <summary>
    /// Sends the frame (up to Attempts tries while there is no answer) and parses the reply.
    /// RPRT -11, -4 or -1 from rigctld is logged once as missing send_raw support.
    /// </summary>
    public (CivTagProtocol.Kind Kind, byte[] Frame, int Rprt) Exchange(byte[] frame, string what)
    {
        (CivTagProtocol.Kind Kind, byte[] Frame, int Rprt) result = (CivTagProtocol.Kind.NoAnswer, Array.Empty<byte>(), 0);
        var raw = Raw;
        if (raw is null) return result;
        var line = CivTagProtocol.SendRaw(frame);
        // Only NoAnswer is retried. Sends counts every attempt. The sleeps come only before
        // attempts 2 and 3, at most 2 × 300 ms.
        for (int i = 1; i <= CivTagProtocol.Attempts; i++)
        {
            if (i > 1) Sleep(RetryMs);
            Sends++;
            string? reply;
            try { reply = raw(line); }
            catch (IOException e) { L($"CI-V {what}: connection lost ({e.Message})"); return result; }
            result = CivTagProtocol.Parse(reply);
            L($"CI-V {what} [{CivTagProtocol.Hex(frame)}] attempt {i}/{CivTagProtocol.Attempts}: "
              + (reply is null ? "no reply from rigctld" : $"„{reply.Trim()}“ → {result.Kind}"));
            if (result.Kind != CivTagProtocol.Kind.NoAnswer) break;
        }
        // This fires only on RPRT -11, -4 or -1, and _noRaw limits the message to once per
        // instance.
        if ((result.Kind == CivTagProtocol.Kind.Error && result.Rprt != 0 && !_noRaw) && result.Rprt is -11 or -4 or -1)
        {
            _noRaw = true;
            L($"rigctld reports RPRT {result.Rprt} on send_raw – Hamlib ≥ 4.7 required (rigctld-wsjtx 4.7.2)");
        }
        return result;
    }
    bool _noRaw;

    long? _spotHz;       // The frequency on which our own TAG was last set.
    long? _beforeHz;     // The VFO before the tune that set the TAG.
    bool _spotSeen;      // The VFO has been on the spot frequency since the TAG was set.

    /// <summary>
    /// Called after a tune: sends the TAG requested for hz, or, when nothing is requested,
    /// checks whether the current TAG must be cleared.
    /// </summary>
    public void AfterTune(long hz, bool tuned, long? beforeHz)
    {
        var call = Request.Take(hz);
        // No request: a completed tune only checks the clear against the frequency rounded by
        // Round100. A failed tune does nothing.
        if (call is null) { if (tuned) CheckClear(ParagonProtocol.Round100(hz), own: true); return; }
        // The request is finished as failed without sending anything.
        if (!tuned) { Request.Finish("Paragon TAG: " + call + " not set – tuning failed", false); return; }
        SendTag(call, ParagonProtocol.Round100(hz), beforeHz);
    }

    /// <summary>
    /// Sends the TAG and reports the outcome to the request; on rejection the status
    /// is read to explain why.
    /// </summary>
    void SendTag(string call, long target, long? beforeHz)
    {
        var frame = CivTagProtocol.SetFrame(call, MaxLen);
        if (frame is null) { Request.Finish($"Paragon TAG: {call} not sent – does not fit in {CivTagProtocol.ClampLen(MaxLen)} characters", false); return; }
        var (kind, _, rprt) = Exchange(frame, "TAG " + call);
        switch (kind)
        {
            case CivTagProtocol.Kind.Ok:
                // Only an acknowledged write records the spot. _spotSeen restarts false so the
                // pre-tune frequency is ignored again.
                Sets++; _spotHz = target; _beforeHz = beforeHz; _spotSeen = false;
                Request.Finish("Paragon TAG: " + call, true);
                return;
            case CivTagProtocol.Kind.Rejected:
                // Forgetting the spot means no clear frame is ever sent for this call. The LED
                // query only serves to explain the rejection.
                _spotHz = null;
                var (lkind, lf, _) = Exchange(CivTagProtocol.LedFrame(), "Read TAG LED");
                var led = lkind == CivTagProtocol.Kind.Data ? CivTagProtocol.Led(lf) : null;
                Request.Finish(led == false ? "Paragon TAG: " + call + " rejected – display is not set to TAG"
                    : (led == true && call.Length > 6) ? "Paragon TAG: " + call + " rejected – " + CivTagProtocol.Firmware6Text : "Paragon TAG: " + call + " rejected (FA)", false);
                return;
            // NoAnswer and Error leave any earlier spot in place.
            case CivTagProtocol.Kind.NoAnswer:
                Request.Finish($"Paragon TAG: {call} – no reply after {CivTagProtocol.Attempts} attempts", false);
                return;
            default:
                Request.Finish("Paragon TAG: " + call + " not set – rigctld error"
                    + (rprt != 0 ? $" RPRT {rprt}" : ""), false);
                return;
        }
    }

    /// <summary>Sends a TAG requested for immediate sending, otherwise checks whether the TAG must be cleared.</summary>
    public void AfterPoll(long hz)
    {
        if (Request.TakeNow() is { } call)
        {
            NowSends++;
            // Keeps an existing spot so the clear check still refers to it. Setting _spotSeen
            // turns off the pre-tune exception in CheckClear, even when the send failed.
            SendTag(call, _spotHz ?? ParagonProtocol.Round100(hz), _beforeHz); _spotSeen = true;
        }
        else CheckClear(hz, own: false);
    }

    /// <summary>
    /// Clears our TAG once the VFO is more than 500 Hz from the spot frequency. While polling,
    /// the frequency before the tune is ignored until the VFO has been seen on the spot.
    /// </summary>
    void CheckClear(long f, bool own)
    {
        if (_spotHz is not { } spot) return;
        // Within 500 Hz inclusive counts as on spot. Example: spot 7,030,000 Hz, VFO 7,030,400
        // stays on spot, 7,030,600 clears.
        if (Math.Abs(f - spot) <= 500) { _spotSeen = true; return; }
        // When polling, a reading equal to the pre-tune frequency is not taken as leaving the spot
        // until the VFO has been seen on the spot once. A tune (own) clears regardless.
        if (!own && !_spotSeen && _beforeHz == f) return;
        // The spot is dropped before sending, so the clear is tried only once even when it is not
        // acknowledged.
        _spotHz = null;
        if (Exchange(CivTagProtocol.ClearFrame(), $"Clear TAG (VFO {f/1000.0:0.00} kHz, more than {500} Hz beside spot {spot/1000.0:0.0} kHz)").Kind == CivTagProtocol.Kind.Ok)
            Clears++;
    }
}
