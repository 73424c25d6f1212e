namespace DaldeLia.Core.Rig;

/// <summary>Frame building and character set of the scrolling text.</summary>
public static class CivTickerProtocol
{
    /// <summary>Sub-command of the scrolling text frames.</summary>
    public const byte SubText = 0x05;
    /// <summary>Maximum number of characters per frame.</summary>
    public const int MaxChunk = 7;
    /// <summary>Wait time per frame for the rigctld send_raw answer.</summary>
    public const int TimeoutMs = 500;
    /// <summary>Characters per second that may be sent.</summary>
    public const double CharsPerSec = 10.0;
    /// <summary>Frequency change that discards the pending text.</summary>
    public const long ChangeHz = 100;
    /// <summary>Maximum number of pending characters; older ones are dropped.</summary>
    public const int MaxPending = 140;

    public static char Map(char c)
    {
        // Lowercase to uppercase, 'a' - 'A' = 32.
        if (c is >= 'a' and <= 'z') return (char)(c - 32);
        if (c is >= 'A' and <= 'Z' or >= '0' and <= '9' || Extra.IndexOf(c) >= 0) return c;
        // Replacing rather than removing keeps the length, which TextFrame's Filter(chunk) ==
        // chunk check relies on.
        return ' ';
    }
    public static string Filter(string? s) => s is null ? "" : new string(s.Select(Map).ToArray());

    /// <summary>Splits the text into frame-sized pieces of at most MaxChunk characters.</summary>
    public static IEnumerable<string> Chunks(string text)
    {
        for (int i = 0; i < text.Length; i += MaxChunk)
            yield return text.Substring(i, Math.Min(MaxChunk, text.Length - i));
    }

    /// <summary>Text frame (filtered character set, 1 to MaxChunk characters), or null.</summary>
    public static byte[]? TextFrame(string chunk)
        => chunk.Length is < 1 or > MaxChunk || Filter(chunk) != chunk ? null
            : CivTagProtocol.Frame([CivTagProtocol.Command, SubText, .. System.Text.Encoding.ASCII.GetBytes(chunk)]);

    /// <summary>Empty text frame that clears the display.</summary>
    public static byte[] ClearFrame() => CivTagProtocol.Frame(CivTagProtocol.Command, SubText);

    private const string Extra = " ?,./:=()'+-";

    /// <summary>Switches sending of the scrolling text on or off.</summary>
    public static bool SendEnabled { get; set; } = true;
}

/// <summary>
/// Sends decoded text as scrolling text frames, rate-limited by a token bucket.
/// A mode change or a frequency change of ChangeHz or more discards the pending text
/// and clears the display first.
/// </summary>
public sealed class CivTicker
{
    public Action<string>? Log { get; set; }
    /// <summary>While this returns true, Pump sends nothing.</summary>
    public Func<bool>? Hold { get; set; }
    public Func<DateTime> Now { get; set; } = () => DateTime.UtcNow;

    readonly object _lock = new();
    readonly System.Text.StringBuilder _pending = new();
    long? _hz;
    string? _mode;
    /// <summary>
    /// Starts true, so the first Pump sends a clear frame before any text.
    /// </summary>
    bool _clearDue = true;
    double _tokens = CivTickerProtocol.MaxChunk; // Initial send window.
    DateTime _last = DateTime.MinValue;

    /// <summary>Text frames sent.</summary>
    public int Frames { get; private set; }
    public int CharsSent { get; private set; }
    public int Ok { get; private set; }
    public int Rejected { get; private set; }
    public int NoAnswer { get; private set; }
    public int ClearsSent { get; private set; }
    public int Changes { get; private set; }
    /// <summary>Characters dropped (other frequency or buffer overflow).</summary>
    public int DroppedChars { get; private set; }
    /// <summary>Pump calls skipped because Hold returned true.</summary>
    public int HeldPumps { get; private set; }
    public int Pending { get { lock (_lock) return _pending.Length; } }

    void L(string s) { try { Log?.Invoke(s); } catch (Exception ex) { Diagnostics.ZbLog.Ignored("CivTicker.Log", ex); } }

    /// <summary>Queues new text decoded at the given TRX frequency.</summary>
    public void Enqueue(string text, long trxHz)
    {
        if (string.IsNullOrEmpty(text)) return;
        lock (_lock)
        {
            // _hz stays null until the first Pump, so text is accepted before any frequency is
            // known.
            if (_hz is { } was && Math.Abs(was - trxHz) >= CivTickerProtocol.ChangeHz)
            { DroppedChars += text.Length; return; } // Text from another frequency is dropped.
            _pending.Append(CivTickerProtocol.Filter(text));
            var over = _pending.Length - CivTickerProtocol.MaxPending;
            // Keeps the newest 140 characters. Example: 150 pending drops the oldest 10.
            if (over > 0) { _pending.Remove(0, over); DroppedChars += over; }
        }
    }

    /// <summary>
    /// Sets the mode of the radio. A mode change discards the pending text and clears the display.
    /// </summary>
    public void NoteMode(string? mode)
    {
        if (string.IsNullOrEmpty(mode)) return;
        lock (_lock)
        {
            // The first mode is only recorded, with no clear.
            if (_mode is not null && mode != _mode) Change("Mode " + _mode + " → " + mode);
            _mode = mode;
        }
    }
    void Change(string why) { _pending.Clear(); _clearDue = true; Changes++; L("Scrolling text: " + why + " – clear buffer"); }

    /// <summary>Sends a clear frame when due, otherwise the next piece of pending text if the window allows it.</summary>
    public void Pump(long hz, Func<string, int, string?> raw)
    {
        if (!CivTickerProtocol.SendEnabled) return;
        { var h = Hold; if (h is not null) { bool held; try { held = h(); } catch (Exception ex) { Diagnostics.ZbLog.Ignored("CivTicker.Hold", ex); held = false; } if (held) { HeldPumps++; return; } } }
        byte[]? frame; string text = "";
        lock (_lock)
        {
            // A frequency change discards the text decoded on the previous frequency.
            if (_hz is { } prev && Math.Abs(hz - prev) >= CivTickerProtocol.ChangeHz)
                Change($"Frequency {prev/1000.0:0.0} → {hz/1000.0:0.0} kHz");
            _hz = hz;
            var now = Now();
            // The first pump only starts the clock. The bucket starts full at MaxChunk.
            if (_last != DateTime.MinValue)
                _tokens = Math.Min(CivTickerProtocol.MaxChunk, _tokens + (now - _last).TotalSeconds * CivTickerProtocol.CharsPerSec);
            _last = now;
            if (_clearDue)
            {
                _clearDue = false;
                frame = CivTickerProtocol.ClearFrame();
            }
            else
            {
                if (_pending.Length == 0) return;
                var n = Math.Min(CivTickerProtocol.MaxChunk, _pending.Length);
                // A full 7-character chunk needs 7 tokens, 0.7 s of refill at 10 chars/s from
                // empty. Clear frames cost no tokens.
                if (_tokens < n) return; // Not enough tokens yet: wait for a later pump.
                text = _pending.ToString(0, n);
                _pending.Remove(0, n); _tokens -= n;
                // Pending holds only filtered text and n is 1 to MaxChunk, so TextFrame does not
                // return null here.
                frame = CivTickerProtocol.TextFrame(text);
            }
        }
        string? reply;
        // Sent outside the lock, so Enqueue is not blocked during the up-to-500 ms wait. The chunk
        // is already removed, so rejected or unanswered text is not resent.
        try { reply = raw(CivTagProtocol.SendRaw(frame!), CivTickerProtocol.TimeoutMs); }
        catch (IOException e) { L("Scrolling text: connection lost (" + e.Message + ")"); return; }
        var (kind, _, _) = CivTagProtocol.Parse(reply);
        // Text chunks have at least one character, so empty text means a clear frame. Counting
        // does not depend on the reply.
        if (text.Length == 0) ClearsSent++; else { Frames++; CharsSent += text.Length; }
        switch (kind)
        {
            case CivTagProtocol.Kind.Ok: Ok++; break;
            case CivTagProtocol.Kind.Rejected: Rejected++;
                if (Rejected <= 3) L($"Scrolling text [{CivTagProtocol.Hex(frame!)}]: rejected (FA) – discarded");
                break;
            // Error replies are counted as NoAnswer too.
            default: NoAnswer++;
                if (NoAnswer <= 3) L($"Scrolling text [{CivTagProtocol.Hex(frame!)}]: no reply in {CivTickerProtocol.TimeoutMs} ms – discarded");
                break;
        }
    }
}
