using System.Globalization;
using System.IO;
using System.Text;

namespace DaldeLia.Core.Display;

/// <summary>
/// Session-replay export: one frame as PGM spectrogram slice + label/density data the browser
/// viewer (tools/label_viewer.html) lays out with the SAME label algorithm.
/// <para>
/// Offline-only — nothing here runs during live RX. The viewer's
/// labels come from driving the REAL <see cref="CallLabelLayout"/> via <see cref="Export"/>, so a
/// fix validated in the viewer is validated against the shipped algorithm, not a port.
/// </para>
/// </summary>
public static class PreviewExport
{
    /// <summary>
    /// Bin b of Rel maps to FirstHz + b × BinHz. Rel must not be empty, or the bin clamps below
    /// throw.
    /// </summary>
    public sealed record Frame(float[] Rel, double FirstHz, double BinHz);

    /// <summary>
    /// Run the real label layout over the current display model and write
    /// {name}.json, {name}.pgm (spectrogram slice), {name}-scope.pgm + .txt (scope row).
    /// Tools_Export only: copies every row's liveness out of <paramref name="store"/>.
    /// Returns the placements it computed so the DLL-path test can gate against the SAME run the
    /// viewer was graded on (one export = one model = one set of placements).
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<LabelPlacement> Export(
        string dir, string name, string title, FrequencyWindow win, DisplayTextStore store,
        CallLabelLayout labels, System.Collections.Generic.IReadOnlyList<Frame> frames,
        CallList calls, double centerHz, double trxHz, double nowSec, double minHz, double maxHz,
        int wfWidth = 560, float lineH = 19f)
    {
        System.IO.Directory.CreateDirectory(dir);
        var inv = CultureInfo.InvariantCulture;
        var de = CultureInfo.GetCultureInfo("en-US");
        int H = win.Height;
        // Keeps shown rows up to one line height past either edge, so rows just off-screen still
        // reach the layout. Blank rows with no call are dropped.
        var rows = store.Rows.Where(r => { float y = win.YOf(r.FrequencyHz); return r.Shown && y >= -lineH && y <= H + lineH && (r.Line.Trim().Length > 0 || r.Call is not null); }).ToList();
        var placements = rows.Select(r => (r.Key, Y: win.YOf(r.FrequencyHz))).ToList();
        var layout = labels.Layout(placements, lineH, H);
        // Row keys must be unique here, because ToDictionary throws on a duplicate.
        var byKey = rows.ToDictionary(r => r.Key);

        // Lets text sit inside a JSON string literal with no escapes: backslash becomes '/', a
        // double quote becomes a single quote, and control characters become '#'.
        static string J(string s) => new string(s.Replace("\\", "/").Replace("\"", "'").Select(c => c < ' ' ? '#' : c).ToArray());
        // Gives the absolute frequency in kHz with fixed en-US grouping. For example, center
        // 7,000,000 plus 25,500 Hz gives "7,025.50".
        string FreqLabel(double hz) => ((centerHz + hz) / 1000.0).ToString("#,##0.00", de);
        var sb = new StringBuilder();
        // Only the nearest row within 100 Hz of trxHz gets the trx flag. If no row is in range, no
        // row gets it.
        var trx = rows.Where(r => Math.Abs(r.FrequencyHz - trxHz) <= 100).OrderBy(r => Math.Abs(r.FrequencyHz - trxHz)).FirstOrDefault();
        sb.Append("{\"name\":\"").Append(name).Append("\",\"title\":\"").Append(J(title))
          .Append("\",\"H\":").Append(H).Append(",\"W\":").Append(wfWidth).Append(",\"lineH\":").Append(lineH.ToString(inv))
          .Append(",\"spanKHz\":").Append((win.SpanHz / 1000.0).ToString("F2", inv))
          .Append(",\"presetKHz\":").Append((win.SpanPresetHz / 1000.0).ToString("F1", inv))
          .Append(",\"hzpp\":").Append(win.HzPerPixel.ToString("F3", inv))
          .Append(",\"trxY\":").Append(win.YOf(trxHz).ToString("F2", inv))
          .Append(",\"trxLabel\":\"").Append(FreqLabel(trxHz)).Append('"')
          .Append(",\"rows\":[");
        bool first = true;
        foreach (var p in layout)
        {
            var r = byKey[p.Key];
            if (!first) sb.Append(',');
            first = false;
            // A row is held when it is not active and has had no activity for over 8 s.
            bool held = !r.Active && nowSec - r.LastActivitySec > 8;
            sb.Append("{\"y\":").Append(p.SignalY.ToString("F2", inv))
              .Append(",\"top\":").Append(p.Top.ToString("F2", inv))
              .Append(",\"off\":").Append(p.Offset.ToString("F2", inv))
              .Append(",\"placed\":").Append(p.Placed ? "true" : "false")
              .Append(",\"call\":").Append(r.Call is null ? "null" : "\"" + J(r.Call) + "\"")
              .Append(",\"cq\":").Append(r.Cq ? "true" : "false")
              .Append(",\"trx\":").Append(ReferenceEquals(r, trx) ? "true" : "false")
              .Append(",\"key\":").Append(r.KeyDown ? "true" : "false")
              .Append(",\"held\":").Append(held ? "true" : "false")
              .Append(",\"q\":").Append((int)DisplayTextStore.Quality(r, DaldeLia.Core.Spots.ScpDatabase.Current))
              .Append(",\"freq\":\"").Append(FreqLabel(r.FrequencyHz))
              .Append("\",\"wpm\":").Append(Math.Round(r.Wpm).ToString(inv))
              .Append(",\"committed\":").Append(r.Committed.Length)
              .Append(",\"pending\":").Append(r.Pending.Length)
              .Append(",\"line\":\"").Append(J(r.Line)).Append("\"}");
        }
        sb.Append("],\"ticks\":[");
        // Spans over 8 kHz get a major tick every 1 kHz, otherwise every 500 Hz. Minor ticks come
        // at a fifth of that, e.g. every 100 Hz.
        double step = win.SpanHz > 8000 ? 1000 : 500, small = step / 5;
        bool first2 = true;
        // Starts at the first minor multiple at or above the window bottom, in absolute Hz.
        for (double f = Math.Ceiling((centerHz + win.BottomHz) / small) * small; f <= centerHz + win.TopHz; f += small)
        {
            float y = win.YOf(f - centerHz);
            // The 1 Hz tolerance absorbs the drift from adding small over and over.
            bool maj = Math.Abs(Math.IEEERemainder(f, step)) < 1;
            if (!first2) sb.Append(',');
            first2 = false;
            // Each tick is written as [y, major, label]. 500 Hz steps need one decimal, e.g.
            // "7,025.5".
            sb.Append('[').Append(y.ToString("F2", inv)).Append(',').Append(maj ? 1 : 0).Append(',').Append(maj ? "\"" + (f / 1000).ToString(step >= 1000 ? "#,##0" : "#,##0.0", de) + "\"" : "null").Append(']');
        }
        sb.Append("],\"scope\":{\"min\":").Append(minHz.ToString("F1", inv))
          .Append(",\"max\":").Append(maxHz.ToString("F1", inv))
          .Append(",\"center\":").Append(centerHz.ToString("F1", inv))
          .Append(",\"winLo\":").Append(win.BottomHz.ToString("F1", inv))
          .Append(",\"winHi\":").Append(win.TopHz.ToString("F1", inv))
          .Append(",\"trx\":").Append(trxHz.ToString("F1", inv))
          .Append(",\"markers\":[");
        bool first3 = true;
        // A null call list exports empty markers and an empty calls array.
        if (calls is not null) foreach (var m in calls.Entries)
        {
            if (!first3) sb.Append(',');
            first3 = false;
            sb.Append("{\"hz\":").Append(m.FrequencyHz.ToString("F1", inv)).Append(",\"call\":\"").Append(J(m.Call)).Append("\",\"cq\":").Append(m.Cq ? "true" : "false").Append(",\"q\":").Append((int)m.Quality).Append('}');
        }
        sb.Append("]},\"calls\":[");
        bool first4 = true;
        if (calls is not null) foreach (var e in calls.Sorted("Freq", true))
        {
            if (!first4) sb.Append(',');
            first4 = false;
            sb.Append("{\"freq\":\"").Append(FreqLabel(e.FrequencyHz))
              .Append("\",\"utc\":\"").Append(e.LastUtc.ToString("HHmm", inv))
              .Append("\",\"call\":\"").Append(J(e.Call)).Append("\",\"cq\":").Append(e.Cq ? "true" : "false")
              .Append(",\"vis\":").Append(e.FromVisible ? "true" : "false")
              .Append(",\"q\":").Append((int)e.Quality).Append('}');
        }
        // Writes 0 when ScpDatabase.Current is null.
        sb.Append("],\"scp\":").Append(DaldeLia.Core.Spots.ScpDatabase.Current?.Count ?? 0).Append('}');
        File.WriteAllText(System.IO.Path.Combine(dir, name + ".json"), sb.ToString(), Encoding.UTF8);

        /// <summary>1-px-per-screen-row spectrogram band: each row is the MAX bin over that row's
        /// hz range (not a center sample). This preserves narrow ridges (CW) that center sampling
        /// hides between rows in a zoomed pitch window. O(H × frames); reads no mutable state.</summary>
        var img = new byte[H * wfWidth];
        // Column x reads frames[fn - 1 - x], so column 0 is the last list element. Columns past
        // the frame count stay 0 (black).
        int fn = frames.Count; // newest first
        for (int py = 0; py < H; py++)
        {
            double hzB = win.HzOfY(py), hzT = win.HzOfY(py + 1);
            // Only rows wholly inside minHz..maxHz show data. All other rows paint 255 (white).
            bool inRange = hzT <= maxHz && hzB >= minHz; // top edge under cutoff, bottom edge not above it
            for (int x = 0; x < wfWidth; x++)
            {
                int idx = fn - 1 - x;
                if (idx < 0) break;
                if (!inRange) { img[py * wfWidth + x] = 255; continue; }
                var f = frames[idx];
                int lo = (int)Math.Floor((hzT - f.FirstHz) / f.BinHz);
                int hi = (int)Math.Ceiling((hzB - f.FirstHz) / f.BinHz);
                lo = Math.Clamp(lo, 0, f.Rel.Length - 1);
                // Max(hi, lo) keeps at least one bin when a row is narrower than a bin.
                hi = Math.Clamp(Math.Max(hi, lo), 0, f.Rel.Length - 1);
                // In the grey mapping below, -2 dB maps to 0 and 28 dB to 254, so 13 dB gives 127.
                // Capping at 254 means 255 appears only on out-of-range rows.
                float m = float.MinValue;
                for (int b = lo; b <= hi; b++) m = Math.Max(m, f.Rel[b]);
                // dB above the adaptive floor onto grey.
                img[py * wfWidth + x] = (byte)Math.Clamp((m + 2f) / 30f * 254f, 0, 254);
            }
        }
        WritePgm(System.IO.Path.Combine(dir, name + ".pgm"), wfWidth, H, img);

        // Scope row: 3:1 decimation.
        const int sw = 1200, scopeRows = 34;
        // Scope row r shows frame fn - 1 - 3r, so 34 rows reach back 99 frames. The 1200 columns
        // split minHz..maxHz evenly, so 0–3000 Hz gives 2.5 Hz per column.
        var scopeImg = new byte[sw * scopeRows];
        var temporal = new float[sw];
        for (int r = 0; r < scopeRows; r++)
        {
            int idx = fn - 1 - r * 3;
            if (idx < 0) break;
            var f = frames[idx];
            for (int x = 0; x < sw; x++)
            {
                double hz0 = minHz + x * (maxHz - minHz) / sw, hz1 = minHz + (x + 1) * (maxHz - minHz) / sw;
                int lo = Math.Clamp((int)Math.Floor((hz0 - f.FirstHz) / f.BinHz), 0, f.Rel.Length - 1);
                int hi = Math.Clamp((int)Math.Ceiling((hz1 - f.FirstHz) / f.BinHz), lo, f.Rel.Length - 1);
                float m = float.MinValue;
                for (int b = lo; b <= hi; b++) m = Math.Max(m, f.Rel[b]);
                // dB above the adaptive floor onto grey.
                scopeImg[r * sw + x] = (byte)Math.Clamp((m + 2f) / 30f * 254f, 0, 254);
                // Blends the first 8 scope rows (every third frame), seeded by row 0, with weight
                // 0.3 on each older row. With no frames it stays all zero.
                if (r < 8) temporal[x] = r == 0 ? m : 0.7f * temporal[x] + 0.3f * m; // newest 8 frames
            }
        }
        WritePgm(System.IO.Path.Combine(dir, name + "-scope.pgm"), sw, scopeRows, scopeImg);
        // Negative values clamp to 0 in the text export.
        File.WriteAllText(System.IO.Path.Combine(dir, name + "-scope.txt"),
            string.Join(",", temporal.Select(v => Math.Max(0, v).ToString("F1", inv))));
        // Returns the same placements the JSON rows were written from.
        return layout;
    }

    private static void WritePgm(string path, int w, int h, byte[] img)
    {
        using var s = File.Create(path);
        // Binary PGM: the header, then w × h bytes row by row, one byte per pixel, maxval 255.
        s.Write(Encoding.ASCII.GetBytes($"P5\n{w} {h}\n255\n"));
        s.Write(img);
    }
}
