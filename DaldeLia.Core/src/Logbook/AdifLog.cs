using System.Globalization;
using System.IO;
using System.Text;

namespace DaldeLia.Core.Logbook;

/// <summary>ADIF 3.1.4 local log. Each saved contact is appended as a pure ASCII record of
/// <c>&lt;field:length&gt;value</c> segments, ending in <c>&lt;EOR&gt;</c>; a new file first gets
/// a header ending in <c>&lt;EOH&gt;</c>. The QSO data are exported as standard ADIF, and the
/// source of each filled field in own APP_DALDELIA_* fields.</summary>
public static class AdifLog
{
    public const string FileName = "logbuch.adi";
    public const string AdifVersion = "3.1.4";
    public const string AppPrefix = "APP_DALDELIA_";

    /// <summary>A field segment: <c>&lt;Name:Length&gt;value</c> - Length are the ASCII bytes
    /// of the value (ADIF). Empty value → no segment.</summary>
    public static string Field(string name, string value)
    {
        var v = ToAscii(value ?? "").Trim();
        // Empty or whitespace-only values produce no segment at all.
        if (v.Length == 0) return "";
        // The length counts the bytes after conversion and trim. Example: "Müller" becomes
        // "<NAME:7>Mueller ". The trailing space separates segments.
        return $"<{name}:{Encoding.ASCII.GetByteCount(v)}>{v} ";
    }

    /// <summary>All symbols in ASCII: umlauts and ß spelled out, accented letters reduced
    /// to their base letters, whitespace and control symbols as space,
    /// non-convertible characters as "?" - independent of the local code page.</summary>
    public static string ToAscii(string s)
    {
        var sb = new StringBuilder(s.Length + 8);
        foreach (var ch in s)
        {
            switch (ch)
            {
                case 'ä': sb.Append("ae"); continue;  case 'ö': sb.Append("oe"); continue;
                case 'ü': sb.Append("ue"); continue;  case 'Ä': sb.Append("Ae"); continue;
                case 'Ö': sb.Append("Oe"); continue;  case 'Ü': sb.Append("Ue"); continue;
                case 'ß': sb.Append("ss"); continue;
                case '<': sb.Append('('); continue;   // '<' and '>' in the field value
                case '>': sb.Append(')'); continue;   // would confuse the segment parsing
            }
            // Printable ASCII 32–126, checked after the special cases so '<' and '>' are already
            // replaced.
            if (ch >= 32 && ch < 127) { sb.Append(ch); continue; }   // plain ASCII
            if (char.IsWhiteSpace(ch) || char.IsControl(ch)) { sb.Append(' '); continue; }
            // FormD splits é into e plus a combining accent. Only the ASCII parts are kept, and a
            // character with none becomes '?'.
            if (char.IsLowSurrogate(ch)) continue;   // second half of a pair already written as '?'
            if (char.IsHighSurrogate(ch)) { sb.Append('?'); continue; }
            var decomposed = ch.ToString().Normalize(NormalizationForm.FormD);   // é→e
            bool hit = false;
            foreach (var ch2 in decomposed)
                if (ch2 >= 32 && ch2 < 127) { sb.Append(ch2); hit = true; }
            if (!hit) sb.Append('?');
        }
        return sb.ToString();
    }

    /// <summary>ADIF header for a new file.</summary>
    public static string Header(DateTime nowUtc, string programVersion) =>
        "DaldeLia logbook (ADIF 3.1.4)\r\n"
        + Field("ADIF_VER", AdifVersion)
        + Field("PROGRAMID", "DaldeLia")
        + Field("PROGRAMVERSION", programVersion)
        + Field("CREATED_TIMESTAMP", nowUtc.ToString("yyyyMMdd HHmmss", CultureInfo.InvariantCulture))
        + "<EOH>\r\n";

    private static string SrcName(QsoSource s) => s switch
    {
        QsoSource.Qrz => "QRZ", QsoSource.HamQth => "HAMQTH", QsoSource.Suggestion => "VORSCHLAG",
        QsoSource.Hand => "HAND", QsoSource.Rig => "RIGCTLD", QsoSource.Channel => "KANAL",
        QsoSource.Frequency => "FREQUENZ", QsoSource.List => "RUFZEICHENLISTE", QsoSource.Skimmer => "SKIMMER",
        QsoSource.Click => "DOPPELKLICK", QsoSource.Save => "SPEICHERN", QsoSource.Fixed => "FEST",
        QsoSource.TrxTarget => "TRXZIEL", QsoSource.Now => "RECHTSKLICK", QsoSource.Input => "EINGABE",
        QsoSource.Cty => "LISTE", _ => "",   // others: no source field
    };

    /// <summary>ADIF MODE value: empty → "CW", otherwise normalized by QsoDraft.NormMode
    /// (values it does not know stay unchanged).</summary>
    public static string AdifMode(string? mode)
    {
        var m = (mode ?? "").Trim().ToUpperInvariant();
        // An empty mode is logged as CW.
        if (m.Length == 0) return "CW";
        return QsoDraft.NormMode(m) ?? m;
    }

    /// <summary>QSO record → standard ADIF record + own provenance fields.</summary>
    public static string Record(QsoRecord q)
    {
        var inv = CultureInfo.InvariantCulture;
        var sb = new StringBuilder();
        sb.Append(Field("CALL", q[QsoField.Call].Text));
        sb.Append(Field("QSO_DATE", q.StartUtc.ToString("yyyyMMdd", inv)));
        sb.Append(Field("TIME_ON", q.StartUtc.ToString("HHmmss", inv)));
        sb.Append(Field("QSO_DATE_OFF", q.EndUtc.ToString("yyyyMMdd", inv)));
        sb.Append(Field("TIME_OFF", q.EndUtc.ToString("HHmmss", inv)));
        if (q.FreqHz is double hz)
            sb.Append(Field("FREQ", (hz / 1e6).ToString("0.000000", inv)));   // ADIF FREQ = MHz
        sb.Append(Field("BAND", q[QsoField.Band].Text));
        sb.Append(Field("MODE", AdifMode(q[QsoField.Mode].Text)));
        sb.Append(Field("RST_SENT", q[QsoField.RstSent].Text));
        sb.Append(Field("RST_RCVD", q[QsoField.RstRcvd].Text));
        sb.Append(Field("NAME", q[QsoField.Name].Text));
        sb.Append(Field("QTH", q[QsoField.Qth].Text));
        sb.Append(Field("GRIDSQUARE", q[QsoField.Locator].Text));
        sb.Append(Field("DARC_DOK", q[QsoField.Dok].Text));
        sb.Append(Field("STATE", q[QsoField.State].Text));
        if (q.DxccNumber is int dx) sb.Append(Field("DXCC", dx.ToString(inv)));
        sb.Append(Field("COUNTRY", q.Country));
        if (q.CqZone is int z) sb.Append(Field("CQZ", z.ToString(inv)));
        sb.Append(Field("COMMENT", q[QsoField.Comment].Text));
        // The line break separates the standard fields from the provenance fields of the same
        // record.
        sb.Append("\r\n");
        // Own provenance fields: source of each filled field
        foreach (var (f, name) in new[]
        {
            (QsoField.Call, "CALL"), (QsoField.StartUtc, "TIME_ON"), (QsoField.EndUtc, "TIME_OFF"),
            (QsoField.Freq, "FREQ"), (QsoField.Band, "BAND"), (QsoField.RstSent, "RST_SENT"),
            (QsoField.RstRcvd, "RST_RCVD"), (QsoField.Name, "NAME"), (QsoField.Qth, "QTH"),
            (QsoField.Locator, "GRIDSQUARE"), (QsoField.Dok, "DARC_DOK"), (QsoField.State, "STATE"),
            (QsoField.Comment, "COMMENT"),
        })
        {
            var v = q[f];
            // Empty fields and sources without a name get no source field.
            if (v.IsEmpty) continue;
            var src = SrcName(v.Source);
            if (!string.IsNullOrEmpty(src))
                sb.Append(Field(AppPrefix + "SRC_" + name, src));
        }
        // The DXCC source is written only when a DXCC number is present.
        if (q.DxccNumber is not null && q.DxccSource is var ds)
        {
            var src = SrcName(ds);
            if (!string.IsNullOrEmpty(src)) sb.Append(Field(AppPrefix + "SRC_DXCC", src));
        }
        // The mode source is recorded only for manual entries.
        if (q[QsoField.Mode].Source == QsoSource.Hand && !q[QsoField.Mode].IsEmpty)
            sb.Append(Field(AppPrefix + "SRC_MODE", "HAND"));
        sb.Append("<EOR>\r\n");
        return sb.ToString();
    }

    /// <summary>Appends a record to the log (creating file and folder if necessary). A new
    /// file gets the header first; a QSO never overwrites it. Each record is flushed to disk
    /// right away.</summary>
    public static void Append(string path, QsoRecord q, DateTime nowUtc, string programVersion)
    {
        var dir = Path.GetDirectoryName(path);
        // A bare file name has no folder part, and CreateDirectory is skipped.
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        bool newFile = true;
        bool needsBreak = false;   // file does NOT end in a newline: start the record on a new line
        if (File.Exists(path))
        {
            // ReadWrite sharing lets the check run while another program has the log open.
            using var rs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            if (rs.Length > 0)
            {
                newFile = false;
                rs.Seek(-1, SeekOrigin.End);
                // If the last byte is not '\n', the record would run on into the previous line, so
                // it starts with CRLF.
                needsBreak = rs.ReadByte() != (byte)'\n';
            }
        }
        // The header is written only for a missing or empty file.
        var text = (newFile ? Header(nowUtc, programVersion) : "")
                 + (needsBreak ? "\r\n" : "")
                 + Record(q);
        var bytes = Encoding.ASCII.GetBytes(text);
        using var fs = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read);
        fs.Write(bytes, 0, bytes.Length);
        // Flush(true) also flushes the operating system buffers to disk.
        fs.Flush(true);   // straight to disk
    }
}
