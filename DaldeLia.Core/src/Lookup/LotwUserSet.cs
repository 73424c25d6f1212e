using System.IO.Compression;
using System.Text;

namespace DaldeLia.Core.Lookup;

/// <summary>
/// The callsigns appearing in the LotW activity list as an immutable, cheaply searchable set.  Instead of a hash set
/// of strings we store the callsigns sorted as <b>one</b> ASCII byte array plus start offsets – <b>without</b>
/// per-entry strings.  Lookup is a binary search with <c>ordinal</c> comparison; the callsigns are stored as 7-bit
/// ASCII so that the byte order is identical to the ordinal order (digits &lt; letters, upper case only).  Being
/// immutable, an instance can be replaced as a whole without locking.
/// </summary>
public sealed class LotwUserSet
{
    /// <summary>All callsigns concatenated without separator, sorted ordinally – the actual store.</summary>
    private readonly byte[] _data;

    /// <summary>Start positions; <c>_off[i]</c>..<c>_off[i+1]</c> is entry <c>i</c>; the last <b>sentinel</b> is the total length.</summary>
    private readonly int[] _off;

    /// <summary>Number of (distinct) call signs.</summary>
    public int Count => _off.Length - 1;

    /// <summary>
    /// Both arrays are kept as passed, not copied. off must end with the total-length sentinel, and
    /// data must already be sorted and de-duplicated.
    /// </summary>
    private LotwUserSet(byte[] data, int[] off)
    {
        _data = data;
        _off = off;
    }

    /// <summary>The empty set – <see cref="Contains"/> is always <c>false</c>.</summary>
    public static readonly LotwUserSet Empty = new(Array.Empty<byte>(), new[] { 0 });

    /// <summary>Calling sign standardized: trimmed, upper case; empty or with unallowed characters → null (then no hit).</summary>
    public static string? Norm(string? s)
    {
        // Build and Contains both pass through here, so stored entries and search keys share one
        // form: 3 to 20 ASCII digits, letters or '/'. For example, " dl1abc " becomes "DL1ABC".
        if (s == null)
            return null;
        s = s.Trim().ToUpperInvariant();
        if (s.Length is < 3 or > 20)
            return null;
        foreach (var c in s)
            if (!((c is >= '0' and <= '9') || (c is >= 'A' and <= 'Z') || c == '/'))
                return null;
        return s;
    }

    /// <summary>Baut aus Rufzeichen eine Menge (standardisiert, ASCII).</summary>
    public static LotwUserSet Build(IEnumerable<string> calls)
    {
        var names = new List<string>();
        foreach (var c in calls)
        {
            var n = Norm(c);
            if (n != null)
                names.Add(n);
        }
        // Ordinal sorting puts equal names side by side, so the single prev check removes every
        // duplicate.
        names.Sort(StringComparer.Ordinal);
        var ms = new MemoryStream(names.Count * 8);
        var off = new List<int>(names.Count + 1);
        string? prev = null;
        foreach (var n in names)
        {
            if (n == prev)
                continue; // duplicate
            prev = n;
            off.Add((int)ms.Length);
            // Norm admits only ASCII, so the byte cast loses nothing.
            foreach (var c in n)
                ms.WriteByte((byte)c); // one is an ASCII character
        }
        // This is the closing sentinel. With no valid input, off is just [0], the same shape as
        // Empty, and Count is 0.
        off.Add((int)ms.Length);
        return new LotwUserSet(ms.ToArray(), off.ToArray());
    }

    /// <summary>the LoTW CSV: <c>CALL,Datum…</c> per line – column 0 to the comma; lines without a leading call are left out.</summary>
    public static LotwUserSet ParseCsv(TextReader r)
    {
        IEnumerable<string> Calls()
        {
            for (var l = r.ReadLine(); l != null; l = r.ReadLine())
            {
                var comma = l.IndexOf(',');
                // comma > 0 skips lines with no comma and lines that begin with one. The first
                // column still has to pass Norm.
                if (comma > 0)
                    yield return l[..comma];
            }
        }
        // Calls is lazy and is consumed inside Build, so r must stay readable until Build returns.
        return Build(Calls());
    }

    /// <summary>Is the callsign in the set? Binary search, <c>ordinal</c> against the ASCII array.</summary>
    public bool Contains(string? call)
    {
        var key = Norm(call);
        if (key == null)
            return false;
        int lo = 0, hi = Count - 1;
        while (lo <= hi)
        {
            // The unsigned add keeps lo + hi from overflowing.
            var mi = (int)(((uint)lo + (uint)hi) >> 1);
            var cmp = Compare(mi, key);
            if (cmp == 0)
                return true;
            if (cmp < 0)
                lo = mi + 1;
            else
                hi = mi - 1;
        }
        return false;
    }

    /// <summary>Ordinaler Comparison of Eintrag <paramref name="i"/> mit dem (ASCII-gültigen) Ruf.</summary>
    private int Compare(int i, string c)
    {
        var start = _off[i];
        var len = _off[i + 1] - start;
        var n = Math.Min(len, c.Length);
        for (var k = 0; k < n; k++)
        {
            // Both sides are ASCII, so this difference has the sign of the ordinal comparison.
            var d = _data[start + k] - c[k];
            if (d != 0)
                return d;
        }
        // If the common prefix is equal, the shorter entry sorts first. Stored "K1A" against
        // "K1AB" gives 3 - 4 = -1.
        return len - c.Length;
    }

    /// <summary>All callsigns (for export) – lazily from the array, without an intermediate list.</summary>
    public IEnumerable<string> All()
    {
        for (var i = 0; i < Count; i++)
            yield return Encoding.ASCII.GetString(_data, _off[i], _off[i + 1] - _off[i]);
    }

    /// <summary>Writes as gzipped text (one callsign per line, ordinally sorted) – for the local cache.</summary>
    public void WriteGzip(Stream s)
    {
        // Disposing z at the end of this method writes the gzip trailer. The caller must keep the
        // stream open until this returns.
        using var z = new GZipStream(s, CompressionLevel.SmallestSize, leaveOpen: true);
        for (var i = 0; i < Count; i++)
        {
            z.Write(_data, _off[i], _off[i + 1] - _off[i]);
            z.WriteByte((byte)'\n');
        }
    }

    /// <summary>Reads the gzipped cache file.</summary>
    public static LotwUserSet ReadGzip(Stream s)
    {
        using var z = new GZipStream(s, CompressionMode.Decompress, leaveOpen: true);
        using var r = new StreamReader(z, Encoding.ASCII);
        IEnumerable<string> Lines()
        {
            for (var l = r.ReadLine(); l != null; l = r.ReadLine())
                if (l.Length > 0)
                    yield return l;
        }
        // Going through Build again re-normalizes, sorts and de-duplicates a hand-edited cache
        // file.
        return Build(Lines());
    }
}
