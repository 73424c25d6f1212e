/*
 * Exercises the rig, lookup and logbook code against real local processes and temporary files.
 * rigctld and Python scripts are started on ports from FreePort, and Rigctl both drives rigctld
 * and waits for the other processes to accept connections; each test kills its process in a
 * finally block. ToLocal sends the lookup's HTTP requests to the local script instead of the host
 * in their URL. The logbook tests work in directories from TempProfile: a saved draft must reach
 * both the ADIF file and the database, and ADIF import must count duplicates.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using DaldeLia.Core.Host;
using DaldeLia.Core.Logbook;
using DaldeLia.Core.Lookup;
using DaldeLia.Core.Rig;
using Xunit;

namespace DaldeLia.Tests;

public class RigLogTests
{
    /// <summary>
    /// Every call makes a new directory under the temp path with a GUID in its name, so tests never
    /// share files; nothing here deletes it.
    /// </summary>
    internal static string TempProfile()
    {
        var dir = Path.Combine(Path.GetTempPath(), "riglog-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    internal static int FreePort()
    {
        // Port 0 makes the OS pick a free loopback port; the listener is stopped at once so the
        // process under test can bind that port.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    /// <summary>Sends rigctld commands from a second client (as a rig's own knobs would) and returns the replies.</summary>
    internal static string Rigctl(int port, params string[] cmds)
    {
        // Retries every 50 ms while connecting throws, because the server process may still be
        // starting; once the 5 s deadline passes the when filter is false and the SocketException
        // reaches the caller. With no commands it only connects, which callers use to wait for a
        // port.
        for (var until = DateTime.UtcNow.AddSeconds(5); ; Thread.Sleep(50))
        {
            try
            {
                using var c = new TcpClient("127.0.0.1", port) { ReceiveTimeout = 2000 };
                var s = c.GetStream();
                var sb = new StringBuilder();
                var buf = new byte[256];
                foreach (var cmd in cmds)
                {
                    var b = Encoding.ASCII.GetBytes(cmd + "\n");
                    s.Write(b, 0, b.Length);
                    // Whatever one Read returns, at most 256 bytes, is taken as the reply to that
                    // command, so three commands give three replies in order.
                    sb.Append(Encoding.ASCII.GetString(buf, 0, s.Read(buf, 0, buf.Length)));
                }
                return sb.ToString();
            }
            catch (SocketException) when (DateTime.UtcNow < until) { }
        }
    }

    [Fact]
    public void RigControllerReadsModeAndSplitFromRigctld()
    {
        int port = FreePort();
        using var rigctld = Process.Start(new ProcessStartInfo("rigctld", $"-m 1 -T 127.0.0.1 -t {port}") { UseShellExecute = false })!;
        try
        {
            // Frequency, mode with passband, and split on VFOB are set first from a separate
            // client, each answered with RPRT 0, so the controller has known values to read back.
            Assert.Equal("RPRT 0\nRPRT 0\nRPRT 0\n", Rigctl(port, "F 7025000", "M USB 2400", "S 1 VFOB"));
            // The factory lambda returns a new connection on every call; PollMs 50 keeps polling
            // frequent within the 8 s wait.
            using var rc = new RigController(() => new RigctldConnection("127.0.0.1", port), "rigctld")
            { ReadMode = true, PollMs = 50 };
            // All three values are waited for together because they can arrive in different polls;
            // on timeout the message shows what was read.
            bool seen = SpinWait.SpinUntil(() => rc.Mode == RigOpMode.USB && rc.SplitOn && rc.TxFrequencyHz is not null, 8000);
            Assert.True(seen, $"{rc.Status} mode={rc.Mode} split={rc.SplitOn}");
            Assert.Equal(7_025_000, rc.FrequencyHz);
            Assert.Equal("USB", rc.LastModeName);
        }
        finally { rigctld.Kill(); rigctld.WaitForExit(); }
    }

    [Fact]
    public void RigManagerStartsRigctldOnTheConfiguredPort()
    {
        int port = FreePort();
        var s = new AppSettings
        {
            RigBackend = "rigctld", RigctldModel = 1, RigctldPort = port, RigReadMode = true,
            RigctldAutoStart = true, RigctldPath = "/usr/bin/rigctld",
        };
        using var rig = new RigManager();
        rig.Start(s); // another rigctld process on this machine delays our start by the watchdog's 10 s grace
        Assert.True(rig.StartError is null, rig.StartError);
        bool up = SpinWait.SpinUntil(() => rig.Controller!.Connected && rig.Controller.FrequencyHz is not null, 20000);
        Assert.True(up, rig.StatusLine().text);
        // Starts staying at 1 shows the watchdog launched rigctld once and did not restart it
        // during the wait.
        Assert.Equal(1, rig.Watchdog!.Starts);
    }

    internal static string Stub(string name)
    {
        // Walks up from the test binary's directory to the first ancestor with a stubs folder
        // holding the file, so it works at any build output depth; passing the root throws
        // FileNotFoundException.
        for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
            if (File.Exists(Path.Combine(d.FullName, "stubs", name))) return Path.Combine(d.FullName, "stubs", name);
        throw new FileNotFoundException(name);
    }

    [Fact]
    public void RigControllerTunesAndReadsDxLabCommander()
    {
        int port = FreePort();
        using var commander = Process.Start(new ProcessStartInfo("python3", $"\"{Stub("dxlab-commander.py")}\" {port} 14025.000 USB") { UseShellExecute = false })!;
        try
        {
            Rigctl(port); // waits until the port answers
            using var rc = new RigController(() => new DxLabConnection("127.0.0.1", port), "DXLab") { ReadMode = true, PollMs = 50 };
            Assert.True(SpinWait.SpinUntil(() => rc.Connected, 5000), rc.Status);
            // The test waits for the polled frequency and mode to show both requested values, so
            // the tune must go out to the script and come back in a read.
            rc.RequestTune(7_012_500, RigCwMode.CW);
            Assert.True(SpinWait.SpinUntil(() => rc.FrequencyHz == 7_012_500 && rc.Mode == RigOpMode.CW, 5000),
                $"{rc.Status} mode={rc.Mode}");
        }
        finally { commander.Kill(); }
    }

    [Fact]
    public void RigControllerFollowsN1mmRadioInfo()
    {
        int port = FreePort();
        // The listener owns the UDP port and the connection reads from it; using declarations
        // dispose in reverse, so udp, rc and then the listener.
        using var listener = new N1mmRadioListener(port);
        using var rc = new RigController(() => new N1mmRadioConnection(listener), N1mmRadioConnection.BackendName) { ReadMode = true, PollMs = 50 };
        using var udp = new UdpClient();
        // Freq and TXFreq count in tens of hertz: 702550 is expected as 7 025 500 Hz and 702750 as
        // 7 027 500 Hz.
        var xml = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?><RadioInfo><StationName>SHACK2</StationName><RadioNr>1</RadioNr>"
            + "<Freq>702550</Freq><TXFreq>702750</TXFreq><Mode>CW</Mode><IsSplit>True</IsSplit><ActiveRadioNr>1</ActiveRadioNr></RadioInfo>");
        // The datagram is sent again on every spin, since UDP may drop it and the controller may
        // not be listening when the first one goes out.
        bool seen = SpinWait.SpinUntil(() =>
        {
            udp.Send(xml, xml.Length, new IPEndPoint(IPAddress.Loopback, port));
            Thread.Sleep(50);
            return rc.FrequencyHz == 7_025_500 && rc.Mode == RigOpMode.CW && rc.SplitOn && rc.TxFrequencyHz == 7_027_500;
        }, 8000);
        Assert.True(seen, $"{rc.Status} mode={rc.Mode} split={rc.SplitOn} tx={rc.TxFrequencyHz}");
    }

    /// <summary>Sends the service's requests to the stand-in on this machine.</summary>
    private sealed class ToLocal(int port) : DelegatingHandler(new HttpClientHandler())
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage r, CancellationToken ct)
        {
            // Only scheme, host and port change; path and query stay, so the lookup's requests go
            // as plain HTTP to the local script.
            r.RequestUri = new UriBuilder(r.RequestUri!) { Scheme = "http", Host = "127.0.0.1", Port = port }.Uri;
            return base.SendAsync(r, ct);
        }
    }

    [Fact]
    public async Task QrzLookupLogsInAndReadsTheStation()
    {
        int port = FreePort();
        var table = Path.Combine(TempProfile(), "stations.tsv");
        // A header row and one station, tab-separated, which the script answers lookups from.
        File.WriteAllText(table, "call\tfname\tname\taddr2\tgrid\tdxcc\tland\tcqzone\nDL1ABC\tHans\tMeier\tBerlin\tJO62qm\t230\tGermany\t14\n");
        // The password contains a space, so it is quoted to stay one argument.
        using var qrz = Process.Start(new ProcessStartInfo("python3",
            $"\"{Stub("qrz-xml.py")}\" {port} dl9xx \"pass word\" \"{table}\"") { UseShellExecute = false })!;
        try
        {
            Rigctl(port); // waits until the port answers
            using var look = new QrzLookup("dl9xx", "pass word", new ToLocal(port));
            // The call is given in lower case; Name is expected as the table's fname and name
            // joined by a space.
            var r = await look.LookupAsync("dl1abc");
            Assert.Equal(("Hans Meier", "Berlin", "JO62qm", 230, 14, null), (r.Name, r.Qth, r.Grid, r.DxccNumber, r.CqZone, r.Error));
            // A call absent from the table yields LookupTokens.NotFound, and Logins staying 1
            // after two lookups shows the first login's session is used again.
            Assert.Equal(LookupTokens.NotFound, (await look.LookupAsync("K9ZZZ")).Error);
            Assert.Equal(1, look.Logins);
        }
        finally { qrz.Kill(); }
    }

    [Fact]
    public void SavedQsoLandsInAdifAndDatabase()
    {
        var profile = TempProfile();
        var adi = Path.Combine(profile, AdifLog.FileName);
        var draft = new QsoDraft();
        var start = new DateTime(2026, 12, 1, 12, 34, 0, DateTimeKind.Utc);
        // 14 025 300 Hz is expected to come out as band 20m and the lower-case call as upper case,
        // as the assertions below check.
        draft.Begin("dl1abc", QsoSource.Skimmer, start, 14_025_300, QsoSource.Rig, "CW");
        Assert.True(draft.SetByHand(QsoField.Name, "Hans"));
        // The end time is three minutes after the start, which shows in the file as TIME_OFF 1237
        // against TIME_ON 1234.
        var rec = draft.CompleteForSave(start.AddMinutes(3));
        Assert.NotNull(rec);
        // As the QSO form's Save does it: the ADIF file first, then the database.
        AdifLog.Append(adi, rec!, start.AddMinutes(3), "test");
        using var db = LogDb.Open(Path.Combine(profile, LogDb.FileName));
        // Insert returns the row id that Get reads back.
        long id = db.Insert(LogQso.FromRecord(rec!), "QSO form");

        var q = db.Get(id)!;
        Assert.Equal(("DL1ABC", "20m", "CW", "Hans"), (q.Call, q.Band, q.Mode, q.F("NAME")));
        Assert.Equal(start, q.StartUtc);
        var onDisk = AdifReader.ReadFile(adi).Single();
        // Only the first four characters of the times are compared, so the check holds whether or
        // not seconds are written.
        Assert.Equal(("DL1ABC", "20m", "CW", "20261201", "1234", "1237"),
            (onDisk["CALL"], onDisk["BAND"].ToLowerInvariant(), onDisk["MODE"], onDisk["QSO_DATE"],
             onDisk["TIME_ON"].Substring(0, 4), onDisk["TIME_OFF"].Substring(0, 4)));
    }

    /// <summary>A corrected call drops the DOK and CQ zone that a lookup gave the previous call.</summary>
    [Fact]
    public void CorrectedCallDropsTheLookedUpValuesOfThePreviousCall()
    {
        var draft = new QsoDraft();
        var start = new DateTime(2026, 12, 1, 12, 34, 0, DateTimeKind.Utc);
        int gen = draft.Begin("DL1ABC", QsoSource.Skimmer, start, 14_025_300, QsoSource.Rig, "CW");
        // ApplyLookup gets the generation number Begin returned and must report a positive count;
        // ConfirmCall with a different call must then clear the CQ zone and DOK, seen as null and
        // empty text.
        Assert.True(draft.ApplyLookup(gen, "DL1ABC", new LookupResult("DL1ABC", "QRZ.com") { CqZone = 14, Dok = "B01" }) > 0);
        Assert.True(draft.ConfirmCall("DL2XYZ", start));
        var rec = draft.CompleteForSave(start.AddMinutes(3))!;
        Assert.Equal((null, ""), (rec.CqZone, rec[QsoField.Dok].Text));
    }

    [Fact]
    public void AdifExportReimportsOnlyNewQsos()
    {
        var profile = TempProfile();
        using var db = LogDb.Open(Path.Combine(profile, LogDb.FileName));
        db.Insert(LogQso.FromFields(new Dictionary<string, string>
            { ["CALL"] = "K1ABC", ["QSO_DATE"] = "20261201", ["TIME_ON"] = "101500", ["BAND"] = "40m", ["MODE"] = "CW" }), "test");
        // This QSO has no BAND, only FREQ 3.525 in MHz, and a four-digit TIME_ON; the import is
        // expected to derive 80m and 08:00.
        db.Insert(LogQso.FromFields(new Dictionary<string, string>
            { ["CALL"] = "OK1XY", ["QSO_DATE"] = "20261202", ["TIME_ON"] = "0800", ["FREQ"] = "3.525", ["MODE"] = "CW" }), "test");
        var file = Path.Combine(profile, "export.adi");
        File.WriteAllText(file, LogDb.ExportAdif(db.Query(), "test"));

        using var other = LogDb.Open(Path.Combine(profile, "other.db"));
        // Same call, minute, band and mode (seconds differ): a duplicate of the first exported QSO.
        other.Insert(LogQso.FromFields(new Dictionary<string, string>
            { ["CALL"] = "K1ABC", ["QSO_DATE"] = "20261201", ["TIME_ON"] = "101542", ["BAND"] = "40M", ["MODE"] = "cw" }), "test");
        // The file holds two QSOs and the database already has a match for one: one imported, one
        // duplicate, none skipped.
        var (imported, duplicates, skipped) = other.ImportAdif(file);
        Assert.Equal((1, 1, 0), (imported, duplicates, skipped));
        var ok = other.Query().Single(x => x.Call == "OK1XY");
        Assert.Equal(("80m", new DateTime(2026, 12, 2, 8, 0, 0, DateTimeKind.Utc)), (ok.Band, ok.StartUtc));
        // Importing the same file again finds both QSOs present, so nothing more is added.
        Assert.Equal((0, 2, 0), other.ImportAdif(file));
    }
}
