/*
 * Tests QSL uploads and LoTW confirmation fetches against a log database in a temporary profile.
 * Local Python scripts receive the uploads and serve the confirmations, and each test kills its
 * script in finally. For each upload, the test checks the result and the upload state stored in
 * LogDb. Repeated uploads of the same QSO fields are expected to be reported as duplicates, and
 * fetched confirmations are expected to be matched to logged QSOs.
 */
using System.Diagnostics;
using DaldeLia.Core.Logbook;
using Xunit;

namespace DaldeLia.Tests;

public class RigLogQslTests
{
    [Fact]
    public async Task LotwUploadHandsTheQsoToTqslWithItsStationLocation()
    {
        var profile = RigLogTests.TempProfile();
        // The environment variable applies to the whole test process. It tells the tqsl script
        // where to write the lines it receives, and the test reads that file afterwards.
        Environment.SetEnvironmentVariable("TQSL_STUB_LEDGER", Path.Combine(profile, "lotw.txt"));
        using var db = LogDb.Open(Path.Combine(profile, LogDb.FileName));
        long id = db.Insert(LogQso.FromFields(new Dictionary<string, string>
            { ["CALL"] = "JA1XYZ", ["QSO_DATE"] = "20261203", ["TIME_ON"] = "2210", ["BAND"] = "15m", ["MODE"] = "CW" }), "test");
        var access = new QslAccess { LotwOn = true, TqslPath = RigLogTests.Stub("tqsl"), LotwLocation = "Home QTH" };
        using var http = new HttpClient();
        var r = await new QslUpload(http).RunAsync(db, id, QslService.Lotw, access);
        Assert.True(r!.Ok, r.Message);
        Assert.Equal(UploadState.Ok, db.GetUpload(id, QslService.Lotw).State);
        // The band was logged as "15m" and reaches the ledger as "15M".
        Assert.True(File.ReadAllText(Path.Combine(profile, "lotw.txt")).Contains("JA1XYZ|20261203|2210|15M|CW"));
    }

    [Fact]
    public async Task LotwFetchConfirmsTheMatchingQsoAndKeepsItsMark()
    {
        var profile = RigLogTests.TempProfile();
        int port = RigLogTests.FreePort();
        var confirmed = Path.Combine(profile, "confirmed.adi");
        // ADIF fields are written as <NAME:length>value. The first record differs from the logged
        // QSO only in time (22:15:00 against 22:10) and is expected to match it. The second record
        // matches no logged QSO.
        File.WriteAllText(confirmed, "<eoh>\n"
            + "<CALL:6>JA1XYZ<QSO_DATE:8>20261203<TIME_ON:6>221500<BAND:3>15M<MODE:2>CW<QSL_RCVD:1>Y<QSLRDATE:8>20261205<APP_LoTW_RXQSL:19>2026-12-05 10:00:00<eor>\n"
            + "<CALL:5>K2XXX<QSO_DATE:8>20261203<TIME_ON:4>2300<BAND:3>20M<MODE:2>CW<QSL_RCVD:1>Y<APP_LoTW_RXQSL:19>2026-12-05 11:00:00<eor>\n");
        using var lotw = Process.Start(new ProcessStartInfo("python3",
            $"\"{RigLogTests.Stub("lotw-report.py")}\" {port} dl9xx \"pass word\" \"{confirmed}\"") { UseShellExecute = false })!;
        try
        {
            RigLogTests.Rigctl(port); // waits until the port answers
            using var db = LogDb.Open(Path.Combine(profile, LogDb.FileName));
            long id = db.Insert(LogQso.FromFields(new Dictionary<string, string>
                { ["CALL"] = "JA1XYZ", ["QSO_DATE"] = "20261203", ["TIME_ON"] = "2210", ["BAND"] = "15m", ["MODE"] = "CW" }), "test");
            using var http = new HttpClient();
            using var dl = new LotwDownload(http) { Url = $"http://127.0.0.1:{port}/lotwuser/lotwreport.adi" };
            var access = new QslAccess { LotwUser = "dl9xx", LotwPassword = "pass word" };
            var now = new DateTime(2026, 12, 6, 8, 0, 0, DateTimeKind.Utc);
            var o = await dl.RunAsync(db, access, now);
            // Two records are received: one confirms the logged QSO and one is unmatched.
            Assert.Equal((true, 2, 1, 1), (o.Ok, o.Received, o.NewConfirmed, o.Unmatched));
            Assert.Equal(UploadState.Confirmed, db.GetUpload(id, QslService.Lotw).State);
            // Due returns false right after a fetch at the same time, so no new fetch is called
            // for yet.
            Assert.False(LotwDownload.Due(db, now));
            // The next fetch asks only for confirmations after the stored mark.
            var again = await dl.RunAsync(db, access, now.AddDays(1));
            // A day later, the fetch sends the stored mark and gets no records back, so no
            // confirmation is counted twice.
            Assert.Equal((true, 0, 0), (again.Ok, again.Received, again.NewConfirmed));
        }
        finally { lotw.Kill(); }
    }

    [Fact]
    public async Task UploadsReachEachServiceAndRepeatsCountAsDuplicates()
    {
        var profile = RigLogTests.TempProfile();
        int port = RigLogTests.FreePort();
        using var services = Process.Start(new ProcessStartInfo("python3",
            $"\"{RigLogTests.Stub("qsl-services.py")}\" {port} dl9xx \"pass&word\"") { UseShellExecute = false })!;
        try
        {
            RigLogTests.Rigctl(port); // waits until the port answers
            using var db = LogDb.Open(Path.Combine(profile, LogDb.FileName));
            var fields = new Dictionary<string, string>
                { ["CALL"] = "VK2ABC", ["QSO_DATE"] = "20261204", ["TIME_ON"] = "0730", ["BAND"] = "20m", ["MODE"] = "CW" };
            // Both QSOs are inserted with the same fields, so the second upload to each service is
            // expected to come back as a duplicate.
            long first = db.Insert(LogQso.FromFields(fields), "test"), again = db.Insert(LogQso.FromFields(fields), "test");
            var access = new QslAccess
            {
                ClubLogOn = true, EqslOn = true, QrzOn = true, HamQthOn = true,
                ClubLogEmail = "dl9xx", ClubLogPassword = "pass&word", ClubLogApiKey = "pass&word", ClubLogCall = "DL9XX",
                QrzApiKey = "pass&word", EqslUser = "dl9xx", EqslPassword = "pass&word",
                HamQthUser = "dl9xx", HamQthPassword = "pass&word", HamQthCall = "DL9XX",
            };
            using var http = new HttpClient();
            string local = $"http://127.0.0.1:{port}";
            var up = new QslUpload(http)
            {
                ClubLogUrl = local + "/realtime.php", QrzUrl = local + "/api",
                EqslUrl = local + "/qslcard/ImportADIF.cfm", HamQthUrl = local + "/qso_realtime.php",
            };
            // For each service, the first QSO must upload as new and set the stored state to Ok.
            // The identical second QSO must be answered as a duplicate.
            foreach (var s in new[] { QslService.ClubLog, QslService.Qrz, QslService.Eqsl, QslService.HamQth })
            {
                var r = await up.RunAsync(db, first, s, access);
                Assert.True(r!.Ok && !r.Duplicate, $"{s}: {r.Message}");
                Assert.Equal(UploadState.Ok, db.GetUpload(first, s).State);
                var d = await up.RunAsync(db, again, s, access);
                Assert.True(d!.Ok && d.Duplicate, $"{s}: {d.Message}");
            }
        }
        finally { services.Kill(); }
    }

    [Fact]
    public async Task ClubLogRestUploadsWithTheTokenAndRefusesAWrongOne()
    {
        var profile = RigLogTests.TempProfile();
        int port = RigLogTests.FreePort();
        using var services = Process.Start(new ProcessStartInfo("python3",
            $"\"{RigLogTests.Stub("qsl-services.py")}\" {port} dl9xx cl_secret42") { UseShellExecute = false })!;
        try
        {
            RigLogTests.Rigctl(port); // waits until the port answers
            using var db = LogDb.Open(Path.Combine(profile, LogDb.FileName));
            var fields = new Dictionary<string, string>
                { ["CALL"] = "ZL1AB", ["QSO_DATE"] = "20261205", ["TIME_ON"] = "0915", ["BAND"] = "40m", ["MODE"] = "RTTY" };
            long first = db.Insert(LogQso.FromFields(fields), "test"), again = db.Insert(LogQso.FromFields(fields), "test");
            // The token has spaces around it and must still be accepted, so they are removed
            // before it is sent.
            var access = new QslAccess { ClubLogOn = true, ClubLogToken = " cl_secret42 ", ClubLogCall = "DL9XX" };
            using var http = new HttpClient();
            var up = new QslUpload(http);
            up.ClubLogRest.BaseUrl = $"http://127.0.0.1:{port}/api/v1/";
            var r = await up.RunAsync(db, first, QslService.ClubLog, access);
            Assert.True(r!.Ok && !r.Duplicate, r.Message);
            Assert.Equal(UploadState.Ok, db.GetUpload(first, QslService.ClubLog).State);
            var d = await up.RunAsync(db, again, QslService.ClubLog, access);
            Assert.True(d!.Ok && d.Duplicate, d.Message);
            // A changed time makes a new QSO, so the refused upload below is not reported as a
            // duplicate.
            fields["TIME_ON"] = "0920";
            long other = db.Insert(LogQso.FromFields(fields), "test");
            access.ClubLogToken = "cl_wrong";
            var bad = await up.RunAsync(db, other, QslService.ClubLog, access);
            Assert.False(bad!.Ok);
            Assert.True(bad.Message.Contains("token invalid"), bad.Message);
            // A refused token stores the Error state for that QSO and service.
            Assert.Equal(UploadState.Error, db.GetUpload(other, QslService.ClubLog).State);
        }
        finally { services.Kill(); }
    }
}
