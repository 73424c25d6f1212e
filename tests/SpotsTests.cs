/*
 * Tests cover several features: spots built from decoded channel text, call blocking, country
 * lookup, the telnet spot server, correction of calls with "UP" glued on, and a propagation
 * filter. Several tests change process-wide static state (ScpDatabase.Current, the user block
 * list, UnlikelyPath.MyLocator) and reset it afterwards. The telnet tests start a server on port
 * 0, connect to its BoundPort, and use Send and ReadUntil to step through the login dialogue.
 */
using System.Net.Sockets;
using System.Text;
using DaldeLia.Core.Decoding;
using DaldeLia.Core.Spots;
using Xunit;

namespace DaldeLia.Tests;

public class SpotsTests
{
    [Fact]
    public void ACallReadAfterCqDeIsSpottedOnceAndABlockedOneNever()
    {
        // The shared database is saved here so the finally block can restore it for other tests.
        var old = ScpDatabase.Current;
        ScpDatabase.Current = ScpDatabase.FromCalls(new[] { "DL1ABC", "ZZ8BLK" });
        try
        {
            // A null return means success. DL1ABC and ZZ8BLK are both in the database, so only the
            // user block keeps ZZ8BLK from being spotted.
            Assert.Null(CallFilter.AddToUserList("ZZ8BLK"));
            var engine = new SpotEngine { OwnCall = "DL0TST" };
            var utc = new DateTime(2026, 12, 1, 12, 0, 0, DateTimeKind.Utc);
            string text = "CQ CQ DE DL1ABC DL1ABC K CQ DE ZZ8BLK ZZ8BLK K ";
            var snap = new ChannelSnapshot(1, 700, 28, 17, false, text, text.Length, 0.9, true, Mode: "CW");
            // The lambda maps the channel's audio offset to RF: 14,025,000 + 700 − 700 =
            // 14,025,000 Hz, read back below as 14025.0 kHz.
            var spots = engine.Process(new[] { snap }, c => 14_025_000 + c.FrequencyHz - 700, utc);
            // The same decode is processed again five seconds later, and it must not yield a
            // second DL1ABC spot, so the combined list holds exactly one.
            spots.AddRange(engine.Process(new[] { snap }, c => 14_025_000.0, utc.AddSeconds(5)));
            var s = Assert.Single(spots);
            Assert.Equal("DL1ABC", s.Call);
            Assert.Equal(14025.0, s.FrequencyKHz);
        }
        finally { ScpDatabase.Current = old; CallFilter.RemoveFromUserList("ZZ8BLK"); }
    }

    [Fact]
    public void UserBlockListBlocksWithReasonListUntilRemoved()
    {
        const string call = "ZZ9TST";
        Assert.Null(CallFilter.AddToUserList(call));
        Assert.True(CallFilter.IsBlocked(call));
        Assert.Equal("List", CallFilter.BlockReason(call));
        Assert.Null(CallFilter.RemoveFromUserList(call));
        Assert.False(CallFilter.IsBlocked(call));
    }

    [Fact]
    public void CtyFindsTheEntityOfACallAndOfAPortablePrefix()
    {
        var e = Cty.Lookup("DL1ABC");
        Assert.Equal("Germany", e!.Name);
        Assert.Equal(14, e.CqZone);
        Assert.Equal((230, "Germany"), Cty.Dxcc("DL1ABC"));
        // A portable prefix before the slash selects the entity, not the home call's country.
        Assert.Equal("France", Cty.Lookup("F/DL1ABC")!.Name);
    }

    [Fact]
    public void TelnetClientLogsInAndReceivesAPublishedSpot()
    {
        // Port 0 lets the operating system choose a free port, which is read back through
        // BoundPort.
        using var server = new TelnetSpotServer(0, true, "DL0TST-#");
        server.Start();
        using var tcp = new TcpClient("127.0.0.1", server.BoundPort) { ReceiveTimeout = 5000 };
        var s = tcp.GetStream();
        ReadUntil(s, "callsign: ");
        // The lowercase login is expected back in upper case in the greeting awaited next.
        var login = Encoding.ASCII.GetBytes("k1tst\r\n");
        s.Write(login, 0, login.Length);
        ReadUntil(s, "K1TST de SKIMMER");
        server.Publish(new Spot("OH2XYZ", 14025.3, 17, 28, "CQ", new DateTime(2026, 12, 1, 12, 34, 0, DateTimeKind.Utc)));
        // The spot time 12:34 UTC is rendered as "1234Z", so waiting for it ensures the whole spot
        // line has arrived.
        var text = ReadUntil(s, "1234Z");
        Assert.True(text.Contains("DX de DL0TST-#:  14025.3  OH2XYZ"), text);
        Assert.True(text.Contains("17 dB  28 WPM  CQ"), text);
    }

    [Fact]
    public void UpGluedToAnAnnouncedDxpeditionCallIsCorrectedFromTheCalendar()
    {
        // The synchronous mode, fixed clock and stubbed fetches make resolution deterministic
        // without network access. The calendar entry's date range covers UtcNow.
        var r = new UpCallResolver(null)
        {
            Synchronous = true,
            UtcNow = () => new DateTime(2026, 12, 5, 10, 0, 0, DateTimeKind.Utc),
            FetchAdxo = _ => Task.FromResult("<table><tr class=\"adxoitem\"><td class=\"date\">2026 Dec01</td><td class=\"date\">2026 Dec15</td>"
                + "<td class=\"cty\">Austral Is</td><td class=\"call\"><span class=\"call\">TX5EU</span></td><td class=\"qsl\">M0OXO</td></tr></table>"),
            FetchCluster = _ => Task.FromResult(""),
        };
        Assert.Equal("TX5EU", r.Resolve("TX5EUUP", 14025000));
        // VK9XY appears neither in the calendar nor on the cluster, so no correction is offered.
        Assert.Null(r.Resolve("VK9XYUP", 14025000));
    }

    [Fact]
    public void UpGluedToACallSpottedNearbyOnTheClusterIsCorrected()
    {
        var r = new UpCallResolver(null)
        {
            Synchronous = true,
            UtcNow = () => new DateTime(2026, 12, 1, 12, 40, 0, DateTimeKind.Utc),
            FetchAdxo = _ => Task.FromResult(""),
            FetchCluster = _ => Task.FromResult("DL1ABC^14024.0^3Y0K^up 2^1230 2026-12-01^^^AF^20M^Bouvet^24\n"
                + "G3XYZ^7010.0^VP8PJ^^1235 2026-12-01^^^SA^40M^Falkland Is^141\n"),
        };
        Assert.Equal("3Y0K", r.Resolve("3Y0KUP", 14024200));
        // Spotted, but on another band: no correction.
        Assert.Null(r.Resolve("VP8PJUP", 14024200));
    }

    [Fact]
    public void EightyMetreDxOverAnAllDaylightPathIsHeldBack()
    {
        UnlikelyPath.MyLocator = "JO31";
        // At this hour in June the path is in daylight at both ends, so only 80 m is held back.
        // The December 04:00 case allows 80 m.
        var noonPath = new DateTime(2026, 6, 21, 16, 0, 0, DateTimeKind.Utc);
        Assert.False(UnlikelyPath.Allow("W1ABC", noonPath, "80 m"));
        Assert.True(UnlikelyPath.Allow("W1ABC", noonPath, "20 m"));
        Assert.True(UnlikelyPath.Allow("W1ABC", new DateTime(2026, 12, 21, 4, 0, 0, DateTimeKind.Utc), "80 m"));
        UnlikelyPath.MyLocator = null;
    }

    [Fact]
    public void TelnetWrongPasswordEndsTheSessionAndALocalQsyCommandIsPassedOn()
    {
        // Setting a password makes the server ask for one after the callsign.
        using var server = new TelnetSpotServer(0, true, "DL0TST-#") { Password = "geheim" };
        double qsy = 0;
        server.QsyRequested += khz => qsy = khz;
        server.Start();
        using (var bad = new TcpClient("127.0.0.1", server.BoundPort) { ReceiveTimeout = 5000 })
        {
            var s = bad.GetStream();
            ReadUntil(s, "callsign: ");
            Send(s, "K1TST\r\n");
            ReadUntil(s, "password: ");
            Send(s, "falsch\r\n");
            // The NUL marker never appears in normal text, so ReadUntil keeps reading until the
            // server closes the connection and returns everything it sent.
            Assert.True(ReadUntil(s, "\u0000").Contains("Login failed: wrong password."));
        }
        using var ok = new TcpClient("127.0.0.1", server.BoundPort) { ReceiveTimeout = 5000 };
        var t = ok.GetStream();
        ReadUntil(t, "callsign: ");
        Send(t, "K1TST\r\n");
        ReadUntil(t, "password: ");
        Send(t, "geheim\r\n");
        ReadUntil(t, "DaldeLia >");
        // The comma decimal separator is accepted and parsed as 14025.5 kHz.
        Send(t, "skimmer/qsy 14025,5\r\n");
        // Waiting for the next prompt ensures the command was handled before the event value is
        // checked.
        ReadUntil(t, "DaldeLia >");
        Assert.Equal(14025.5, qsy);
    }

    internal static void Send(NetworkStream s, string text)
    {
        var b = Encoding.ASCII.GetBytes(text);
        s.Write(b, 0, b.Length);
    }

    /// <summary>
    /// Reads accumulate until the marker appears anywhere in the text, even across chunks. It
    /// returns early when the stream ends, and ReceiveTimeout makes a stalled Read throw instead of
    /// hanging.
    /// </summary>
    internal static string ReadUntil(NetworkStream s, string marker)
    {
        var sb = new StringBuilder();
        var buf = new byte[1024];
        while (!sb.ToString().Contains(marker))
        {
            int n = s.Read(buf, 0, buf.Length);
            if (n <= 0) break;
            sb.Append(Encoding.ASCII.GetString(buf, 0, n));
        }
        return sb.ToString();
    }
}
