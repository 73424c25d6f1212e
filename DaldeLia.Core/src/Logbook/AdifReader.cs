/*
 * Reads an ADIF log from disk and turns it into one case-insensitive field dictionary per record.
 * ReadFile loads the whole file, decodes it as strict UTF-8 with a Latin-1 fallback, and hands the
 * text to Parse. Parse walks the text tag by tag, reading exactly the declared number of
 * characters for each field value. An EOR tag closes a record, and an EOH tag discards any fields
 * gathered before it. Any failure in ReadFile is logged and turned into an empty list.
 */
namespace DaldeLia.Core.Logbook;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

/// <summary>Reads an ADIF file into a list of fields dictionaries (one per record, uppercase keys, trimmed values).</summary>
public static class AdifReader
{
    public static List<Dictionary<string, string>> ReadFile(string path)
    {
        try
        {
            if (!File.Exists(path)) return new List<Dictionary<string, string>>();
            byte[] bytes;
            // Sharing ReadWrite and Delete lets the file be read while another process still has
            // it open for writing or is replacing it.
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var ms = new MemoryStream())
            {
                fs.CopyTo(ms);
                bytes = ms.ToArray();
            }
            string text;
            try
            {
                // The strict decoder throws on invalid byte sequences, and that exception selects
                // Latin-1, which maps every byte and cannot fail.
                text = new UTF8Encoding(false, true).GetString(bytes);
            }
            catch (DecoderFallbackException)
            {
                text = Encoding.Latin1.GetString(bytes);
            }
            return Parse(text);
        }
        catch (Exception ex)
        {
            // A missing, unreadable or unparsable file all give the same empty list, so callers
            // cannot tell them apart.
            Diagnostics.ZbLog.Error("AdifReader.ReadFile", ex);
            return new List<Dictionary<string, string>>();
        }
    }

    public static List<Dictionary<string, string>> Parse(string text)
    {
        var records = new List<Dictionary<string, string>>();
        if (string.IsNullOrEmpty(text)) return records;
        int i = 0;
        // Header (up to <EOH>) belongs to no record; only skip if file doesn't start with '<'
        string trimmed = text.TrimStart();
        // Leading free text such as a program banner is skipped up to just past EOH (5 is the
        // length of "<EOH>"); if no EOH exists, parsing starts at 0.
        if (trimmed.Length > 0 && trimmed[0] != '<')
        {
            int eoh = text.IndexOf("<EOH>", StringComparison.OrdinalIgnoreCase);
            if (eoh >= 0) i = eoh + 5;
        }
        var current = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        while (i < text.Length)
        {
            int lt = text.IndexOf('<', i);
            if (lt < 0) break;
            int gt = text.IndexOf('>', lt + 1);
            if (gt < 0) break;
            string tag = text.Substring(lt + 1, gt - lt - 1).Trim();
            // Advancing only one character past a stray '<' lets the next real tag still be found.
            if (tag.Length == 0 || tag.Length > 80 || tag.Contains('<')) { i = lt + 1; continue; } // " < " in logs / unclosed tags
            string tagUpper = tag.ToUpperInvariant();
            if (tagUpper == "EOR")
            {
                if (current.Count > 0) records.Add(current);
                current = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                i = gt + 1;
                continue;
            }
            if (tagUpper == "EOH") { current.Clear(); i = gt + 1; continue; }
            // Field: NAME:len or NAME:len:type
            var parts = tag.Split(':');
            // Tags without a numeric length after the first colon are skipped as a whole.
            if (parts.Length < 2 || !int.TryParse(parts[1].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out int len) || len < 0)
            {
                i = gt + 1;
                continue;
            }
            string name = parts[0].Trim();
            int start = gt + 1;
            // This clamps to the end of the text: a declared length of 10 with only 3 characters
            // left gives avail 3.
            int avail = Math.Min(len, text.Length - start);
            string value = text.Substring(start, Math.Max(0, avail));
            // A value cut off before its declared length (truncated file): stop at the
            // next '<' so tag fragments never end up concatenated into the value.
            int cut = value.IndexOf('<');
            if (cut >= 0 && avail < len) { value = value.Substring(0, cut); avail = cut; }
            // Names with other characters are dropped, and a repeated name overwrites the earlier
            // value.
            if (name.Length > 0 && name.All(c => char.IsLetterOrDigit(c) || c == '_')) current[name] = value.Trim();
            // Skipping exactly the consumed value keeps a '<' inside a complete value from being
            // read as a tag.
            i = start + Math.Max(0, avail);
        }
        // A final record without EOR is kept only if it has a CALL field.
        if (current.Count > 0 && current.ContainsKey("CALL")) records.Add(current);
        return records;
    }
}
