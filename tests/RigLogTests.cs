using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using DaldeLia.Core.Logbook;
using DaldeLia.Core.Rig;
using Xunit;

namespace DaldeLia.Tests;

public class RigLogTests
{
    private static string TempProfile()
    {
        var dir = Path.Combine(Path.GetTempPath(), "riglog-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    private static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    /// <summary>Sends rigctld commands from a second client (as a rig's own knobs would) and returns the replies.</summary>
    private static string Rigctl(int port, params string[] cmds)
    {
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
            Assert.Equal("RPRT 0\nRPRT 0\nRPRT 0\n", Rigctl(port, "F 7025000", "M USB 2400", "S 1 VFOB"));
            using var rc = new RigController(() => new RigctldConnection("127.0.0.1", port), "rigctld")
            { ReadMode = true, PollMs = 50 };
            bool seen = SpinWait.SpinUntil(() => rc.Mode == RigOpMode.USB && rc.SplitOn && rc.TxFrequencyHz is not null, 8000);
            Assert.True(seen, $"{rc.Status} mode={rc.Mode} split={rc.SplitOn}");
            Assert.Equal(7_025_000, rc.FrequencyHz);
            Assert.Equal("USB", rc.LastModeName);
        }
        finally { rigctld.Kill(); }
    }

    [Fact]
    public void SavedQsoLandsInAdifAndDatabase()
    {
        var profile = TempProfile();
        var adi = Path.Combine(profile, AdifLog.FileName);
        var draft = new QsoDraft();
        var start = new DateTime(2026, 12, 1, 12, 34, 0, DateTimeKind.Utc);
        draft.Begin("dl1abc", QsoSource.Skimmer, start, 14_025_300, QsoSource.Rig, "CW");
        Assert.True(draft.SetByHand(QsoField.Name, "Hans"));
        var rec = draft.CompleteForSave(start.AddMinutes(3));
        Assert.NotNull(rec);
        // As the QSO form's Save does it: the ADIF file first, then the database.
        AdifLog.Append(adi, rec!, start.AddMinutes(3), "test");
        using var db = LogDb.Open(Path.Combine(profile, LogDb.FileName));
        long id = db.Insert(LogQso.FromRecord(rec!), "QSO form");

        var q = db.Get(id)!;
        Assert.Equal(("DL1ABC", "20m", "CW", "Hans"), (q.Call, q.Band, q.Mode, q.F("NAME")));
        Assert.Equal(start, q.StartUtc);
        var onDisk = AdifReader.ReadFile(adi).Single();
        Assert.Equal(("DL1ABC", "20m", "CW", "20261201", "1234", "1237"),
            (onDisk["CALL"], onDisk["BAND"].ToLowerInvariant(), onDisk["MODE"], onDisk["QSO_DATE"],
             onDisk["TIME_ON"].Substring(0, 4), onDisk["TIME_OFF"].Substring(0, 4)));
    }

    [Fact]
    public void AdifExportReimportsOnlyNewQsos()
    {
        var profile = TempProfile();
        using var db = LogDb.Open(Path.Combine(profile, LogDb.FileName));
        db.Insert(LogQso.FromFields(new Dictionary<string, string>
            { ["CALL"] = "K1ABC", ["QSO_DATE"] = "20261201", ["TIME_ON"] = "101500", ["BAND"] = "40m", ["MODE"] = "CW" }), "test");
        db.Insert(LogQso.FromFields(new Dictionary<string, string>
            { ["CALL"] = "OK1XY", ["QSO_DATE"] = "20261202", ["TIME_ON"] = "0800", ["FREQ"] = "3.525", ["MODE"] = "CW" }), "test");
        var file = Path.Combine(profile, "export.adi");
        File.WriteAllText(file, LogDb.ExportAdif(db.Query(), "test"));

        using var other = LogDb.Open(Path.Combine(profile, "other.db"));
        // Same call, minute, band and mode (seconds differ): a duplicate of the first exported QSO.
        other.Insert(LogQso.FromFields(new Dictionary<string, string>
            { ["CALL"] = "K1ABC", ["QSO_DATE"] = "20261201", ["TIME_ON"] = "101542", ["BAND"] = "40M", ["MODE"] = "cw" }), "test");
        var (imported, duplicates, skipped) = other.ImportAdif(file);
        Assert.Equal((1, 1, 0), (imported, duplicates, skipped));
        var ok = other.Query().Single(x => x.Call == "OK1XY");
        Assert.Equal(("80m", new DateTime(2026, 12, 2, 8, 0, 0, DateTimeKind.Utc)), (ok.Band, ok.StartUtc));
        Assert.Equal((0, 2, 0), other.ImportAdif(file));
    }

    private static string Stub(string name)
    {
        for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
            if (File.Exists(Path.Combine(d.FullName, "stubs", name))) return Path.Combine(d.FullName, "stubs", name);
        throw new FileNotFoundException(name);
    }

    [Fact]
    public async Task LotwUploadHandsTheQsoToTqslWithItsStationLocation()
    {
        var profile = TempProfile();
        Environment.SetEnvironmentVariable("TQSL_STUB_LEDGER", Path.Combine(profile, "lotw.txt"));
        using var db = LogDb.Open(Path.Combine(profile, LogDb.FileName));
        long id = db.Insert(LogQso.FromFields(new Dictionary<string, string>
            { ["CALL"] = "JA1XYZ", ["QSO_DATE"] = "20261203", ["TIME_ON"] = "2210", ["BAND"] = "15m", ["MODE"] = "CW" }), "test");
        var access = new QslAccess { LotwOn = true, TqslPath = Stub("tqsl"), LotwLocation = "Home QTH" };
        using var http = new HttpClient();
        var r = await new QslUpload(http).RunAsync(db, id, QslService.Lotw, access);
        Assert.True(r!.Ok, r.Message);
        Assert.Equal(UploadState.Ok, db.GetUpload(id, QslService.Lotw).State);
        Assert.True(File.ReadAllText(Path.Combine(profile, "lotw.txt")).Contains("JA1XYZ|20261203|2210|15M|CW"));
    }
}
