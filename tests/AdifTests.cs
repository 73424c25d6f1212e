/*
 * Checks that AdifReader.ReadFile skips everything up to EOH and returns one field map per EOR,
 * looked up by upper-case name even where tags are written in lower case.
 */
using DaldeLia.Core.Logbook;
using Xunit;

namespace DaldeLia.Tests;

public class AdifTests
{
    [Fact]
    public void ReadsFieldsOfEachRecordAfterTheHeader()
    {
        string path = Path.Combine(Path.GetTempPath(), "adif-" + Guid.NewGuid().ToString("N") + ".adi");
        // The second record has no spaces between tags, so each value ends only by its declared
        // length.
        File.WriteAllText(path, "made by hand <ADIF_VER:5>3.1.4 <EOH>\n"
            + "<CALL:5>K1ABC <BAND:3>20m <MODE:2>CW <QSO_DATE:8>20261201 <TIME_ON:4>1234 <COMMENT:8>S/N 5<9 <EOR>\n"
            + "<call:6>DL2XYZ<band:3>40m<mode:2>CW<qso_date:8>20261202<time_on:6>010203<eor>\n");
        var recs = AdifReader.ReadFile(path);
        Assert.Equal(2, recs.Count);
        Assert.Equal("K1ABC", recs[0]["CALL"]);
        Assert.Equal("S/N 5<9", recs[0]["COMMENT"]);   // a "<" inside the declared length stays
        Assert.Equal("40m", recs[1]["BAND"]);
        Assert.Equal("010203", recs[1]["TIME_ON"]);
    }
}
