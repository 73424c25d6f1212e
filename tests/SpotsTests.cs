using System.Net.Sockets;
using System.Text;
using DaldeLia.Core.Spots;
using Xunit;

namespace DaldeLia.Tests;

public class SpotsTests
{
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
        Assert.Equal("France", Cty.Lookup("F/DL1ABC")!.Name);
    }

    [Fact]
    public void TelnetClientLogsInAndReceivesAPublishedSpot()
    {
        using var server = new TelnetSpotServer(0, true, "DL0TST-#");
        server.Start();
        using var tcp = new TcpClient("127.0.0.1", server.BoundPort) { ReceiveTimeout = 5000 };
        var s = tcp.GetStream();
        ReadUntil(s, "callsign: ");
        var login = Encoding.ASCII.GetBytes("k1tst\r\n");
        s.Write(login, 0, login.Length);
        ReadUntil(s, "K1TST de SKIMMER");
        server.Publish(new Spot("OH2XYZ", 14025.3, 17, 28, "CQ", new DateTime(2026, 12, 1, 12, 34, 0, DateTimeKind.Utc)));
        var text = ReadUntil(s, "1234Z");
        Assert.True(text.Contains("DX de DL0TST-#:  14025.3  OH2XYZ"), text);
        Assert.True(text.Contains("17 dB  28 WPM  CQ"), text);
    }

    private static string ReadUntil(NetworkStream s, string marker)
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
