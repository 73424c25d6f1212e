using DaldeLia.Core.Logbook;
using Xunit;

namespace DaldeLia.Tests;

public class RigLogQslTests
{
    [Fact]
    public async Task LotwUploadHandsTheQsoToTqslWithItsStationLocation()
    {
        var profile = RigLogTests.TempProfile();
        Environment.SetEnvironmentVariable("TQSL_STUB_LEDGER", Path.Combine(profile, "lotw.txt"));
        using var db = LogDb.Open(Path.Combine(profile, LogDb.FileName));
        long id = db.Insert(LogQso.FromFields(new Dictionary<string, string>
            { ["CALL"] = "JA1XYZ", ["QSO_DATE"] = "20261203", ["TIME_ON"] = "2210", ["BAND"] = "15m", ["MODE"] = "CW" }), "test");
        var access = new QslAccess { LotwOn = true, TqslPath = RigLogTests.Stub("tqsl"), LotwLocation = "Home QTH" };
        using var http = new HttpClient();
        var r = await new QslUpload(http).RunAsync(db, id, QslService.Lotw, access);
        Assert.True(r!.Ok, r.Message);
        Assert.Equal(UploadState.Ok, db.GetUpload(id, QslService.Lotw).State);
        Assert.True(File.ReadAllText(Path.Combine(profile, "lotw.txt")).Contains("JA1XYZ|20261203|2210|15M|CW"));
    }
}
